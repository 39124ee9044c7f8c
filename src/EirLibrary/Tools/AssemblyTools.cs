/*
 * Resolves assemblies the runtime cannot find by loading them from resources embedded in the
 * assembly holding this code, mapping each requested name to a resource named after it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace EirLibrary.Tools
{
    static class AssemblyTools
    {
        public static Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
        {
            var exeAssembly = Assembly.GetExecutingAssembly();

            var assemblyName = new AssemblyName(args.Name);

            var path = assemblyName.Name + ".dll";
            // Satellite assemblies carry a non-neutral culture, so "Foo.resources, Culture=fr"
            // maps to "fr\Foo.resources.dll"; a neutral or missing culture keeps "Foo.dll".
            if (assemblyName.CultureInfo?.Equals(CultureInfo.InvariantCulture) == false)
            {
                path = string.Format(CultureInfo.InvariantCulture, @"{0}\{1}", assemblyName.CultureInfo, path);
            }

            using (Stream stream = exeAssembly.GetManifestResourceStream(path))
            {
                if(stream == null)
                {
                    return null;
                }
                var assemblyRawBytes = new byte[stream.Length];
                stream.Read(assemblyRawBytes, 0, assemblyRawBytes.Length);
                return Assembly.Load(assemblyRawBytes);
            }
        }
    }
}
