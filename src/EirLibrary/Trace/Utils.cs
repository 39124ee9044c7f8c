using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using Microsoft.Win32;

namespace EirLibrary.Trace
{
    /// <summary>
    /// Contains methods which execute command lines or interact with win32 api.
    /// </summary>
    static class Utils
    {
        /// <summary>
        /// Output redirection with "&gt;" is a shell feature, so ipconfig and route are run through
        /// cmd /C rather than started directly.
        /// </summary>
        const string CmdExe = "cmd.exe";

        /// <summary>
        /// {0} sits inside double quotes, so a path holding a quote would end the quoting early;
        /// callers reject such paths before formatting.
        /// </summary>
        const string IpConfigCmd = "/C ipconfig /all > \"{0}\"";

        const string RoutePrintCmd = "/C route print > \"{0}\"";

        // msinfo32 execution in a API-friendly way throughs a NTE_BAD_ALGORITHM : The requested operation is not supported by the specific cryptographic algorithm
        // See "msinfo32.exe /nfo" prints a NTE_BAD_ALGORITHM error message              http://support.microsoft.com/kb/2568509
        // For now, call it by its path
        const string MSinfo32RegistryKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Shared Tools\MSInfo";

        const string MSinfo32RegistryValue = "Path";


        const string HKCU = "HKEY_CURRENT_USER";

        const string RunOnceRegistryKey = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";


        const string PsrExeName = "psr.exe";

        /// <summary>
        /// gui 0 : no gui
        /// maxsc 50 : 50 screenshots max
        /// </summary>
        const string PsrStartParam = "/start /gui 0 /maxsc 50 /output \"{0}\"";

        const string PsrStopParam = "/stop";


        const string NetshExe = "netsh.exe";

        const string NetshWow64Exe = @"sysnative\netsh.exe";

        /// <summary>
        /// {1} is appended unescaped after the fixed options, so extra netsh options pass straight
        /// through.
        /// </summary>
        const string NetshTraceStartCmd = "trace start capture=yes persistent=yes traceFile=\"{0}\" fileMode=append maxSize=0 {1}";

        const string NetshTraceStopCmd = "trace stop";



        /// <summary>
        /// Blocks until cmd exits and returns its exit code, or -1 when the path is rejected or the
        /// process cannot start. A null path formats as an empty quoted target.
        /// </summary>
        public static int ExecIpConfig(string pathResult)
        {
            // A quote would break out of the quoted redirection target in IpConfigCmd.
            if (pathResult != null && pathResult.IndexOf('"') != -1)
            {
                Tools.Log.Instance.Add("Utils!ExecIpConfig() error : invalid result path", Tools.Log.Level.Error);
                return -1;
            }
            try
            {
                var cmdParam = string.Format(IpConfigCmd, pathResult);
                using (var proc = Process.Start(CmdExe, cmdParam))
                {
                    proc.WaitForExit();
                    return proc.ExitCode;
                }
            }
            catch (Exception ex)
            {
                Tools.Log.Instance.Add("Utils!ExecIpConfig() error", ex);
            }
            return -1;
        }

        public static int ExecMSinfo32(string pathResult)
        {
            try
            {
                var cmdParam = string.Format(@"/nfo ""{0}""", pathResult);
                // If the registry value is missing, null or the empty default reaches
                // Process.Start; either way it throws and -1 is returned.
                using (var proc = Process.Start((string)Registry.GetValue(MSinfo32RegistryKey, MSinfo32RegistryValue, String.Empty), cmdParam))
                {
                    proc.WaitForExit();
                    return proc.ExitCode;
                }
            }
            catch (Exception ex)
            {
                Tools.Log.Instance.Add("Utils!ExecMSinfo32() error", ex);
            }
            return -1;
        }

        /// <summary>
        /// Adds the value "Eir" under HKCU RunOnce so the entry assembly runs once at this user's
        /// next logon. An existing value is left untouched, so the first scheduled parameters win,
        /// and true is still returned. Example entry: "&lt;exe path&gt; start
        /// resultFilePath="D:\out.zip" configFilePath="..."".
        /// </summary>
        public static bool RunOnceAtBoot(string param = null)
        {
            try
            {
                if (!EirRunOnceRegKeyExists())
                {
                    var entry = string.IsNullOrEmpty(param) ? Assembly.GetEntryAssembly().Location : String.Format("{0} {1}", Assembly.GetEntryAssembly().Location, param);
                    Registry.SetValue(String.Format("{0}\\{1}", HKCU, RunOnceRegistryKey), "Eir", entry);
                }
                return true;
            }
            catch (Exception ex)
            {
                Tools.Log.Instance.Add("Utils!RunOnceAtBoot() error", ex);
            }
            return false;
        }

        /// <summary>
        /// A missing key or an empty value counts as success; only registry errors give false.
        /// </summary>
        public static bool DeleteRunOnceAtBoot()
        {
            try
            {
                using (var eirRegKey = Registry.CurrentUser.OpenSubKey(RunOnceRegistryKey, true))
                {
                    if (eirRegKey != null && !string.IsNullOrEmpty((string)eirRegKey.GetValue("Eir")))
                    {
                        eirRegKey.DeleteValue("Eir");
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Tools.Log.Instance.Add("Utils!DeleteRunOnceAtBoot() error", ex);
            }
            return false;
        }

        /// <summary>
        /// True only when the "Eir" value exists and is non-empty. Windows removes a RunOnce value
        /// when it runs it, so this turns false once the scheduled run has started. Errors count as
        /// false.
        /// </summary>
        public static bool EirRunOnceRegKeyExists()
        {
            try
            {
                using (var eirRegKey = Registry.CurrentUser.OpenSubKey(RunOnceRegistryKey, true))
                {
                    if (eirRegKey != null)
                    {
                        return !string.IsNullOrEmpty((string)eirRegKey.GetValue("Eir"));
                    }
                }
            }
            catch (Exception ex)
            {
                Tools.Log.Instance.Add("Utils!EirRunOnceRegKeyExists() error", ex);
            }
            return false;
        }

        public static int ExecRoutePrint(string pathResult)
        {
            if (pathResult != null && pathResult.IndexOf('"') != -1)
            {
                Tools.Log.Instance.Add("Utils!ExecRoutePrint() error : invalid result path", Tools.Log.Level.Error);
                return -1;
            }
            try
            {
                var cmdParam = string.Format(RoutePrintCmd, pathResult);
                using (var proc = Process.Start(CmdExe, cmdParam))
                {
                    proc.WaitForExit();
                    return proc.ExitCode;
                }
            }
            catch (Exception ex)
            {
                Tools.Log.Instance.Add("Utils!ExecRoutePrint() error", ex);
            }
            return -1;
        }

        /// <summary>
        /// Returns as soon as psr is launched without waiting; true only means the launch
        /// succeeded, not that recording began.
        /// </summary>
        public static bool StartPsr(string outputFilePath)
        {
            // /output can't point to a network folder
            try
            {
                // Disposing releases only the Process handle; psr keeps recording until StopPsr.
                using (Process.Start(Path.Combine(Environment.SystemDirectory, PsrExeName), String.Format(PsrStartParam, outputFilePath))) { }
                return true;
            }
            catch (Exception ex)
            {
                Tools.Log.Instance.Add("Utils!StartPsr() error", ex);
            }
            return false;
        }

        /// <summary>
        /// Waits for "psr /stop" to finish writing its output; any nonzero exit code is logged and
        /// reported as false.
        /// </summary>
        public static bool StopPsr()
        {
            try
            {
                using (Process proc = Process.Start(Path.Combine(Environment.SystemDirectory, PsrExeName), PsrStopParam))
                {
                    proc.WaitForExit();
                    int error = proc.ExitCode;
                    if (error != 0)
                    {
                        Tools.Log.Instance.Add(String.Format("Utils!StopPsr() error, exit code : {0}", error), Tools.Log.Level.Error);
                    }
                    return error == 0;
                }
            }
            catch (Exception ex)
            {
                Tools.Log.Instance.Add("Utils!StopPsr() error", ex);
            }
            return false;
        }

        /// <summary>
        /// Waits for netsh and returns its exit code, or -1 when it cannot be launched.
        /// </summary>
        public static int StartNetshTrace(string outputFilePath, string parameters = null)
        {
            try
            {
                var cmdParam = string.Format(NetshTraceStartCmd, outputFilePath, parameters ?? String.Empty);
                // If we are running on a x64 system, ensure that we call the x64 version of netsh, particularly for Win8+
                // It seems that on Windows 8+ the 64-bit version of netsh honors the maxSize parameter, while the 32-bit version ignores it.
                string systemDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                // In a 32-bit process on 64-bit Windows, System32 is redirected to SysWOW64; the
                // sysnative alias reaches the 64-bit netsh. Otherwise the bare name is found
                // through the normal search path.
                var netshPath = IsWow64Process() ? Path.Combine(systemDir, NetshWow64Exe) : NetshExe;
                var procStartInfo = new ProcessStartInfo(netshPath)
                {
                    Arguments = cmdParam,
                    UseShellExecute = true
                };
                using (var proc = Process.Start(procStartInfo))
                {
                    proc.WaitForExit();
                    return proc.ExitCode;
                }
            }
            catch (Exception ex)
            {
                Tools.Log.Instance.Add("Utils!StartNetshTrace() error", ex);
            }
            return -1;
        }

        public static int StopNetshTrace()
        {
            try
            {
                // If we are running on a x64 system, ensure that we call the x64 version of netsh, particularly for Win8+
                // It seems that on Windows 8+ the 64-bit version of netsh honors the maxSize parameter, while the 32-bit version ignores it.
                string systemDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                var netshPath = IsWow64Process() ? Path.Combine(systemDir, NetshWow64Exe) : NetshExe;
                // Built the same way as in StartNetshTrace so start and stop run the same netsh
                // binary.
                var procStartInfo = new ProcessStartInfo(netshPath)
                {
                    Arguments = NetshTraceStopCmd,
                    UseShellExecute = true
                };
                using (var proc = Process.Start(procStartInfo)) // UseShellExecute MUST be set to true to launch as a different user.
                {
                    proc.WaitForExit();
                    return proc.ExitCode;
                }
            }
            catch (Exception ex)
            {
                Tools.Log.Instance.Add("Utils!StopNetshTrace() error", ex);
            }
            return -1;
        }

        /// <summary>
        /// Craft a unique file path based on the given (non existing) one
        /// </summary>
        /// <returns>A unique file path</returns>
        public static string GetUniqueFileName(string baseFilePath)
        {
            try
            {
                if (!File.Exists(baseFilePath))
                {
                    return baseFilePath; // nothing to do !
                }

                // Candidates always end in ".zip", whatever the base extension: with "D:\out.zip"
                // present, "D:\out_2.zip" is tried, then "D:\out_3.zip", and so on.
                var fileInfo = new FileInfo(baseFilePath);
                // Starts at 2 so the first alternative reads as the second copy.
                int counter = 2;
                string uniqueFileName;
                var fileName = Path.GetFileNameWithoutExtension(baseFilePath);
                do
                {
                    // format file name
                    uniqueFileName = Path.Combine(fileInfo.DirectoryName, String.Format("{0}_{1}.zip", fileName, counter));
                    counter++;
                } while (File.Exists(uniqueFileName)); // do it while the file name is valid

                return uniqueFileName; // we should have crafted an unique file name
            }
            catch (Exception ex)
            {
                Tools.Log.Instance.Add("Utils!GetUniqueFileName() error", ex);
            }
            // Null only when a file system call throws.
            return null;
        }

        /// <summary>
        /// Under UAC, an unelevated token of an administrator reports false. Errors also give
        /// false.
        /// </summary>
        public static bool IsAdmin()
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    return (new WindowsPrincipal(identity)).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch (Exception ex)
            {
                Tools.Log.Instance.Add("Utils!IsAdmin() error", ex);
            }
            return false;
        }

        /// <summary>
        /// True only for a 32-bit process on 64-bit Windows.
        /// </summary>
        public static bool IsWow64Process()
        {
            return Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess;
        }

        /// <summary>
        /// Attempts to export the specified log into a file in the temporary data folder.
        /// System.UnauthorizedAccessException will be thrown if the account executing this
        /// method has an insufficient permission level to read the given log.
        /// 
        /// See https://msdn.microsoft.com/en-us/library/system.diagnostics.eventing.reader.eventlogsession.exportlog.aspx
        /// </summary>
        /// <param name="logName"></param>
        /// <returns></returns>
        public static bool DoesEventLogNeedsPrivilege(string logName)
        {
            // Probes by exporting one event to a random temp file. Only
            // UnauthorizedAccessException means true; any other failure, including an unknown log
            // name, gives false.
            using (var session = new EventLogSession())
            {
                try
                {
                    // A random name keeps concurrent probes from colliding on the same file.
                    var file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                    session.ExportLog(logName, PathType.LogName, "Event[1]", file);

                    // Sometimes ExportLog succeeds when the account has insufficent permissions. Sometimes
                    // the export doesn't happen until later (asynchronously). In the latter case
                    // the call to delete the file might fail, but that is ok.
                    if (File.Exists(file))
                    {
                        File.Delete(file);
                    }
                    return false;
                }
                catch (UnauthorizedAccessException)
                {
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
    }
}
