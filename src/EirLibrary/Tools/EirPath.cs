/*
 * Holds the path of the Eir folder under the machine-wide application data directory and creates
 * that folder on demand.
 */
using System;
using System.IO;

namespace EirLibrary.Tools
{
    public class EirPath
    {
        public const string DataDirName = "Eir";

        public static readonly string DataDirPath = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), DataDirName);

        /// <summary>
        /// Returns the path of Eir data dir, and create it if necessary
        /// </summary>
        /// <returns></returns>
        public static string GetDataDirPath()
        {
            try
            {
                if (!Directory.Exists(DataDirPath))
                {
                    Directory.CreateDirectory(DataDirPath);
                }
                return DataDirPath;
            }
            catch (Exception)
            {
                // Creation failures yield an empty string instead of throwing; Log combines this
                // with its file name, which then resolves against the current directory.
                return String.Empty;
            }
        }
    }
}
