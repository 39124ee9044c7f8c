using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using EirLibrary.Localization;
using Xunit;

// The tests share Eir's data folder, so none runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EirTests
{
    /// <summary>
    /// A clean machine for one test: Eir's data folder emptied, and a HOME (so a registry) and a
    /// temp folder of its own for each run of EirCmd.exe through stubs/eir.
    /// </summary>
    public class EirMachine
    {
        public static readonly string RepoRoot = FindRepoRoot(AppDomain.CurrentDomain.BaseDirectory);
        public static readonly string ExePath = Path.Combine(RepoRoot, "src", "EirCmd", "bin", "Debug", "net48", "EirCmd.exe");
        public static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Eir");
        public static readonly string FlagFile = Path.Combine(DataDir, "TraceRunningFlag.txt");
        public static readonly string SrTraceStateFile = Path.Combine(Path.GetDirectoryName(ExePath), "SrTraceSvcControl.state");

        public readonly string Home = Path.Combine(Path.GetTempPath(), "eir-test-" + Guid.NewGuid().ToString("N"));

        public EirMachine()
        {
            Directory.CreateDirectory(Home);
            if (Directory.Exists(DataDir))
            {
                foreach (var dir in Directory.GetDirectories(DataDir)) Directory.Delete(dir, true);
                foreach (var file in Directory.GetFiles(DataDir)) File.Delete(file);
            }
        }

        public static string Msg(string id)
        {
            return Message.Get(id, CultureInfo.GetCultureInfo("en-US"));
        }

        public string HomeFile(string name)
        {
            return Path.Combine(Home, name);
        }

        public string WriteSettings(string xml)
        {
            var path = HomeFile("settings.econf");
            File.WriteAllText(path, "<MainModel>" + xml + "</MainModel>");
            return path;
        }

        /// <summary>
        /// Runs stubs/eir with the arguments of a command line, split as Windows splits them;
        /// home stands for another user.
        /// </summary>
        public string Run(string arguments, string home = null)
        {
            var start = new ProcessStartInfo(Path.Combine(RepoRoot, "stubs", "eir"), arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["HOME"] = home ?? Home;
            start.EnvironmentVariables["TMPDIR"] = Home;
            using (var process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// The values of a key of this HOME's HKCU, as Mono keeps them.
        /// </summary>
        public Dictionary<string, string> Registry(string key)
        {
            var path = RegistryFile(key);
            return File.Exists(path)
                ? XDocument.Load(path).Root.Elements("value").ToDictionary(v => (string)v.Attribute("name"), v => v.Value)
                : new Dictionary<string, string>();
        }

        public const string RunOnceKey = "software/microsoft/windows/currentversion/runonce";
        public const string EirKey = "software/velrabex/eir";

        /// <summary>
        /// Removes the RunOnce entry, as Windows does before it runs it at logon.
        /// </summary>
        public void RemoveRunOnceEntry()
        {
            var document = XDocument.Load(RegistryFile(RunOnceKey));
            document.Root.Elements("value").Where(v => (string)v.Attribute("name") == "Eir").Remove();
            document.Save(RegistryFile(RunOnceKey));
        }

        public static string[] ZipEntries(string zipPath)
        {
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                return zip.Entries.Select(e => e.FullName).ToArray();
            }
        }

        private string RegistryFile(string key)
        {
            return Path.Combine(Home, ".mono", "registry", "CurrentUser", key, "values.xml");
        }

        private static string FindRepoRoot(string dir)
        {
            while (!File.Exists(Path.Combine(dir, "Eir.sln")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            return dir;
        }
    }
}
