/*
 * File logger reached through a lazily created single instance. Each call opens EirLog.txt in the
 * Eir data folder for append, writes lines of time, Windows account name, level and message, and
 * closes the file again. Write errors are swallowed, so logging never throws to callers.
 */
using System;
using System.IO;
using System.Security.Principal;

namespace EirLibrary.Tools
{
    public class Log
    {
        private Log() { } // singleton

        public enum Level
        {
            Info,
            Warning,
            Error
        };

        private static Log _instance = null;
        public static Log Instance
        {
            get
            {
                if (_instance == null) _instance = new Log();
                return _instance;
            }
        }

        public static readonly string LogFileName = "EirLog.txt";
        /// <summary>
        /// This path is computed when the Log type is initialized, so the first use of Log also
        /// creates the data folder through GetDataDirPath.
        /// </summary>
        public static readonly string LogFilePath = Path.Combine(EirPath.GetDataDirPath(), LogFileName);

        public void Add(string message, Level level)
        {
            try
            {
                using (StreamWriter sw = File.AppendText(LogFilePath))
                {
                    sw.WriteLine("{0:yyyy-MM-dd HH:mm:ss} [{1}] [{2}] : {3}", DateTime.Now, WindowsIdentity.GetCurrent().Name, level, message);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Always logs at Error level: first the caller's message, then the exception lines.
        /// </summary>
        public void Add(string message, Exception exc)
        {
            try
            {
                using (StreamWriter sw = File.AppendText(LogFilePath))
                {
                    sw.WriteLine("{0:yyyy-MM-dd HH:mm:ss} [{1}] [{2}] : {3}", DateTime.Now, WindowsIdentity.GetCurrent().Name, Level.Error, message);
                    Exception curExc = exc;
                    // Writes each exception in the InnerException chain, outermost first, without
                    // its inner ones; exc must not be null.
                    do
                    {
                        sw.WriteLine("{0:yyyy-MM-dd HH:mm:ss} [{1}] [{2}] : {3}", DateTime.Now, WindowsIdentity.GetCurrent().Name, Level.Error, curExc.GetType() + ": " + curExc.Message + Environment.NewLine + curExc.StackTrace);
                        curExc = curExc.InnerException;
                    } while (curExc != null);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// StartTrace calls this unless the session started at boot, so a fresh session begins with
        /// a new log.
        /// </summary>
        public void DeleteLogFile()
        {
            try
            {
                if (File.Exists(LogFilePath))
                {
                    File.Delete(LogFilePath);
                }
            }
            catch (Exception ex)
            {
                // A failed delete is appended to the very file that could not be deleted.
                Add("Log!DeleteLogFile() : can't delete log file.", ex);
            }
        }
    }
}
