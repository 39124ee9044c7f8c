// Stand-in for SrTraceSvcControl.dll, the product's trace service library, which can't be had
// here. It drives no service. Start and stop run in two processes, so the start keeps the features
// it was asked for and its time in a file beside the entry assembly; the stop writes the trace of
// that session (which features, from when to when) into SRService.log there and into a file of its
// own in log/, where the product's logs are collected, and fails when nothing was started.
using System;
using System.IO;
using System.Reflection;

namespace SrTraceSvcControl
{
    [Flags]
    public enum TraceFeatures
    {
        None = 0,
        Network = 1,
        System = 2,
        Encryption = 4,
        Device = 8
    }

    public static class TraceServiceControl
    {
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

        private static string ProductDirPath
        {
            get { return Path.GetDirectoryName(Assembly.GetEntryAssembly().Location); }
        }

        private static string StateFilePath
        {
            get { return Path.Combine(ProductDirPath, "SrTraceSvcControl.state"); }
        }

        public static bool StartTrace(TraceFeatures features)
        {
            try
            {
                File.WriteAllLines(StateFilePath, new[] { features.ToString(), DateTime.Now.ToString(TimeFormat) });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool StopTrace()
        {
            try
            {
                if (!File.Exists(StateFilePath))
                {
                    return false;
                }

                var state = File.ReadAllLines(StateFilePath);
                var trace = string.Format("{0} - {1} : trace of {2}{3}", state[1], DateTime.Now.ToString(TimeFormat), state[0], Environment.NewLine);
                File.AppendAllText(Path.Combine(ProductDirPath, "SRService.log"), trace);
                File.AppendAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(ProductDirPath, "log")).FullName, "SrTraceSvcControl.log"), trace);
                File.Delete(StateFilePath);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
