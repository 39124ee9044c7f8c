/*
 * Builds the diagnostic archive at the end of a trace session. PrepareResultDirectory empties and
 * recreates a temporary folder in the data directory. FinalizeTraceSession then fills its Windows
 * and Product subfolders according to flags in the MainModel given to the constructor: it calls
 * the Utils helpers for ipconfig, route print and MSinfo32, copies product and event logs, and
 * moves network trace files out of the user temp folder. It then copies the modules list and the
 * Eir log, zips the folder to the requested path and deletes the folder. AskForComment,
 * ZipAndSaveResult and ShowNotification are virtual; the base versions do nothing, zip, and only
 * log, respectively.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.IO.Compression;
using System.Diagnostics.Eventing.Reader;
using EirLibrary.Tools;
using EirLibrary.Model;
using EirLibrary.Localization;

namespace EirLibrary.Trace
{
	internal class TraceResultController
	{
		#region Constantes

		/// <summary>
		/// Static readonly initializers run in textual order, so this must stay above
		/// ResultWinDirPath and ResultSesDirPath, which combine it. The constant it uses is
		/// compile-time, so it may sit below.
		/// </summary>
		internal static readonly String ResultDirPath = Path.Combine(EirPath.GetDataDirPath(), ResultTmpDirName);

		/// <summary>
		/// Layout inside the archive: Windows receives command output, event logs and network
		/// traces, and Product receives the modules list and the product logs under log.
		/// </summary>
		internal const String ResultTmpDirName = "Eir_diagnostic_tmp";
		internal const String ResultWindowsDirName = "Windows";
		internal const String ResultSesDirName = "Product";
		internal const String LogSesDirName = "log";
		internal const String EventLogsDirName = "EventLogs";

		internal const String IpConfigResultFileName = "ipconfig.txt";
		internal const String RoutePrintResultFileName = "routes.txt";
		internal const String MSinfo32ResultFileName = "MSinfo32.nfo";
		internal const String ModuleFileName = "modules.txt";
		internal const String ResultFileName = "Eir_diagnostic.zip";
		internal const String CommentFileName = "comment.txt";
		internal const String LogInstallFileName = "install.log";
		internal const String LogSrServiceFileName = "SRService.log";
		internal const String PsrOutputFileName = "psr.zip";
		/// <summary>
		/// These two network file names are also the names RetrieveNetworkTraces looks for in the
		/// user temp folder.
		/// </summary>
		internal const String NetshTraceOutputFileName = "network.etl";
		internal const String CabFileOutputFileName = "network.cab";
		internal const String EventLogExtension = ".evtx";
		internal const String EventLogsListFileName = "EventLogsList.txt";

		#endregion /Constantes

		#region Variables

		/// <summary>
		/// Private: callers go through GetResultWinDirPath and GetResultSesDirPath, which create
		/// the folders on first use.
		/// </summary>
		private static readonly String ResultWinDirPath = Path.Combine(ResultDirPath, ResultWindowsDirName);
		private static readonly String ResultSesDirPath = Path.Combine(ResultDirPath, ResultSesDirName);

		private MainModel _mainModel = null;
		private Log _log = Log.Instance;

		#endregion /Variables

		#region Constructeurs

		/// <summary>
		/// The model is only read, for its flags; this class never changes it.
		/// </summary>
		public TraceResultController(MainModel model)
		{
			_mainModel = model;
		}

		#endregion /Constructeurs

		#region Méthodes

		/// <summary>
		/// Order matters. Every collector writes into the temporary folder before the archive is
		/// made, the Eir log is copied after the collection steps, and the folder is deleted only
		/// after zipping. Any exception is logged and rethrown as TraceManagerException, which
		/// skips the cleanup; the next PrepareResultDirectory deletes the leftover folder.
		/// </summary>
		public void FinalizeTraceSession(String resultFilePath = null)
		{
			try
			{
				//Call functions depending on active network propreties
				if (_mainModel.NetworkProp.IpConfig.IsEnabled)
				{
					ExecIpConfig();
				}
				if (_mainModel.NetworkProp.RoutePrint.IsEnabled)
				{
					ExecRoutePrint(); 
				}

				//Call functions deping on active system propreties 
				if (_mainModel.SystemProp.MSinfo32.IsEnabled)
				{
					ExecMSinfo32();
				}

				//This property hasn't any parent node.
				if (_mainModel.ProductProp.Logs.IsEnabled)
				{
					RetrieveSesLogs();
				}

				if (_mainModel.SystemProp.EventLogs.IsEnabled)
				{
					RetrieveEventLogs();
				}

				if (_mainModel.NetworkProp.NetshTrace.IsEnabled)
				{
					RetrieveNetworkTraces();
				}

				//If there is no cab file, delete the network.etl to avoid useless risky big result files
				if (!_mainModel.NetworkProp.CabFile.IsEnabled && _mainModel.NetworkProp.NetshTrace.IsEnabled)
				{
					// Reached only when netsh tracing is on and the cab is off. The .etl just
					// moved by RetrieveNetworkTraces is removed so it does not go into the
					// archive.
					String networkEtl = Path.Combine(GetResultWinDirPath(), NetshTraceOutputFileName);
					if (File.Exists(networkEtl))
					{
						File.Delete(networkEtl);
					}
				}
				else if (_mainModel.NetworkProp.CabFile.IsEnabled
					&& _mainModel.NetworkProp.NetshTrace.IsEnabled
					&& !File.Exists(Path.Combine(GetResultWinDirPath(), CabFileOutputFileName)))
				{
					// Both options are on but no cab reached the Windows folder, and the archive
					// is still built without it. With netsh tracing off, neither branch runs.
					_log.Add("The cab file is missing, the network trace session handled by netsh trace command may have been stopped abnormally.", Log.Level.Warning);
					ShowNotification("userMsgCabFileMissing", Log.Level.Warning);
				}

				// Not wrapped in its own try, so a copy failure ends the whole finalization
				// through the outer catch.
				CopyModulesList();

				//Ask comments
				if (!_mainModel.SilenceMode)
				{
					// The base AskForComment is empty, so only an override adds anything here.
					AskForComment();
				}

				//zip all files with comment from the user
				RetrieveEirLogFile();
				// The base ZipAndSaveResult always returns a non-empty path, so this notice
				// appears only when an override returns null or empty.
				if (String.IsNullOrEmpty(ZipAndSaveResult(resultFilePath)))
				{
					ShowNotification("userMsgSessionAborted", Log.Level.Warning);
				}
				DeleteResultTmpDirectory();
			}
			catch (Exception ex)
			{
				_log.Add("Error during finalization.", ex);
				throw new TraceManagerException("TraceResultController!FinalizeTraceSession() error.", ex);
			}
		}

		/// <summary>
		/// Each of the two files has its own try, so a failure on the .etl does not stop the cab. A
		/// failed move is retried as a copy only while the destination is still absent and the
		/// source still present, so an existing destination is never overwritten.
		/// </summary>
		private void RetrieveNetworkTraces()
		{
			//Move the netsh trace .etl file
			string networkEtl = null;
			string networkEtlDestPath = null;
			try
			{
				networkEtl = Path.Combine(Path.GetTempPath(), NetshTraceOutputFileName);
				networkEtlDestPath = Path.Combine(GetResultWinDirPath(), NetshTraceOutputFileName);
				if (File.Exists(networkEtl))
				{
					File.Move(networkEtl, networkEtlDestPath);
				}
			}
			catch (Exception ex)
			{
				_log.Add("TraceResultController!RetrieveNetworkTraces() error", ex);
				try
				{
					if (!string.IsNullOrEmpty(networkEtl) && !string.IsNullOrEmpty(networkEtlDestPath) && !File.Exists(networkEtlDestPath) && File.Exists(networkEtl))
					{
						File.Copy(networkEtl, networkEtlDestPath);
					}
				}
				catch (Exception ex2)
				{
					_log.Add("TraceResultController!RetrieveNetworkTraces() error", ex2);
				}
			}


			//Move the cab file		
			string networkCab = null;
			string networkCabDestPath = null;
			try
			{
				networkCab = Path.Combine(Path.GetTempPath(), CabFileOutputFileName);
				networkCabDestPath = Path.Combine(GetResultWinDirPath(), CabFileOutputFileName);
				if (File.Exists(networkCab))
				{
					File.Move(networkCab, networkCabDestPath);
				}
			}
			catch (Exception ex)
			{
				_log.Add("TraceResultController!RetrieveNetworkTraces() error", ex);
				try
				{
					if (!string.IsNullOrEmpty(networkCab) && !string.IsNullOrEmpty(networkCabDestPath) && !File.Exists(networkCabDestPath) && File.Exists(networkCab))
					{
						File.Copy(networkCab, networkCabDestPath);
					}
				}
				catch (Exception ex2)
				{
					_log.Add("TraceResultController!RetrieveNetworkTraces() error", ex2);
				}
			}
		}

		private void ExecIpConfig()
		{
			string resultFileName = Path.Combine(GetResultWinDirPath(), IpConfigResultFileName);

			int exitCode = Utils.ExecIpConfig(resultFileName);
			// -1 is the only value treated as a launch failure. Any other exit code, non-zero
			// included, is logged at Info level.
			if (exitCode != -1)
			{
				_log.Add(String.Format("IpConfig ended with exit code {0}", exitCode), Log.Level.Info);
				_log.Add(String.Format("Result of Ipconfig : {0}", resultFileName), Log.Level.Info);
			}
			else
			{
				_log.Add("Couldn't execute Ipconfig", Log.Level.Error);
			}
		}

		private void ExecRoutePrint()
		{
			string resultFileName = Path.Combine(GetResultWinDirPath(), RoutePrintResultFileName);

			int exitCode = Utils.ExecRoutePrint(resultFileName);
			if (exitCode != -1)
			{
				_log.Add(String.Format("Route print ended with exit code {0}", exitCode), Log.Level.Info);
				_log.Add(String.Format("Result of Route print : {0}", resultFileName), Log.Level.Info);
			}
			else
			{
				_log.Add("Couldn't execute Route print", Log.Level.Error);
			}
		}

		private void ExecMSinfo32()
		{
			string resultFileName = Path.Combine(GetResultWinDirPath(), MSinfo32ResultFileName);

			// Only -1 is checked; unlike the other two helpers, the exit code itself is not
			// logged.
			int exitCode = Utils.ExecMSinfo32(resultFileName);
			if (exitCode != -1)
			{
				_log.Add(String.Format("Result of Msinfo32 : {0}", resultFileName), Log.Level.Info);
			}
			else
			{
				_log.Add("Couldn't execute Msinfo32", Log.Level.Error);
			}
		}

		private void CopyModulesList()
		{
			// The modules list is looked up beside the entry assembly and copied with overwrite
			// into the Product folder. If it is absent, an error is logged rather than thrown.
			FileInfo fileInfo = new FileInfo(Assembly.GetEntryAssembly().Location);

			string modulesPath = Path.Combine(fileInfo.DirectoryName, ModuleFileName);
			string destModulePath = Path.Combine(GetResultSesDirPath(), ModuleFileName);

			if (File.Exists(modulesPath))
			{
				File.Copy(modulesPath, destModulePath, true);
				_log.Add(String.Format("Copied {0} to {1}", modulesPath, destModulePath), Log.Level.Info);
			}
			else
			{
				_log.Add(String.Format("Couldn't copy modules file list, the file doesn't exist ! Path : {0}", modulesPath), Log.Level.Error);
			}
		}

		/// <summary>
		/// Pops up a window to ask for comment and save it in the comment.txt file
		/// </summary>
		protected virtual void AskForComment()
		{
		}

		/// <summary>
		/// Zip all the result files and store them in a single archive located where the user wants to
		/// return the archive path; an existing archive at that path is replaced
		/// </summary>
		protected virtual string ZipAndSaveResult(string zipFilePath)
		{
			//If the file doesn't terminate with '.zip' add this extension to the path
			string ext = Path.GetExtension(zipFilePath);
			// The comparison ignores case, so "out.ZIP" is kept as it is.
			if (string.IsNullOrEmpty(ext) || !string.Equals(ext, ".zip", StringComparison.OrdinalIgnoreCase))
			{
				// For example, "report" becomes "report.zip" and "report.txt" becomes
				// "report.txt.zip".
				zipFilePath += ".zip";
			}

			FileInfo zipFileInfo = new FileInfo(zipFilePath);
			if (File.Exists(zipFilePath))
			{
				// Deleted first because CreateFromDirectory fails when the destination file
				// already exists.
				File.Delete(zipFilePath);
			}

			//Compress folder to archive
			ZipFile.CreateFromDirectory(ResultDirPath, zipFilePath, CompressionLevel.Optimal, false);
			// With includeBaseDirectory false above, archive entries start at the folder's
			// contents, such as Windows\ and Product\, not at the temporary folder's own name.
			return zipFilePath;
		}

		private void RetrieveSesLogs()
		{
			// Sources come from the entry assembly's folder: two named logs plus every file of its
			// log subfolder, all copied into Product\log. Copies do not overwrite, and
			// destinations are normally absent because PrepareResultDirectory starts from an empty
			// folder. A missing named log is only logged.
			FileInfo fileInfo = new FileInfo(Assembly.GetEntryAssembly().Location);

			string logSesDestPath = Path.Combine(GetResultSesDirPath(), LogSesDirName);
			Directory.CreateDirectory(logSesDestPath);

			string logInstallDestPath = Path.Combine(logSesDestPath, LogInstallFileName);
			string logSrServiceDestPath = Path.Combine(logSesDestPath, LogSrServiceFileName);

			string ssslClientLogDirPath = fileInfo.DirectoryName;
			string logInstallPath = Path.Combine(ssslClientLogDirPath, LogInstallFileName);
			string logSrServicePath = Path.Combine(ssslClientLogDirPath, LogSrServiceFileName);

			if (File.Exists(logInstallPath))
			{
				File.Copy(logInstallPath, logInstallDestPath);
			}
			else
			{
				_log.Add(String.Format("Couldn't copy the install log file, the file doesn't exist ! Path : {0}", logInstallPath), Log.Level.Error);
			}

			if (File.Exists(logSrServicePath))
			{
				File.Copy(logSrServicePath, logSrServiceDestPath);
			}
			else
			{
				_log.Add(String.Format("Couldn't copy the SrService log file, the file doesn't exist ! Path : {0}", logSrServicePath), Log.Level.Error);
			}

			// Only files directly in that folder are taken; subfolders are not walked.
			String[] files = Directory.GetFiles(Path.Combine(ssslClientLogDirPath, LogSesDirName));

			foreach (String s in files)
			{
				FileInfo file = new FileInfo(s);
				String destPath = Path.Combine(logSesDestPath, file.Name);

				File.Copy(s, destPath);
			}
		}

		private void RetrieveEirLogFile()
		{
			// Placed at the archive root rather than in Windows or Product. The copy is skipped
			// without any message if the log file is absent.
			if (File.Exists(Log.LogFilePath))
			{
				File.Copy(Log.LogFilePath, Path.Combine(ResultDirPath, Log.LogFileName));
			}
		}

		private void RetrieveEventLogs()
		{
			string eventLogsDestPath = Path.Combine(GetResultWinDirPath(), EventLogsDirName);

			if (!Directory.Exists(eventLogsDestPath))
			{
				Directory.CreateDirectory(eventLogsDestPath);
			}

			// The "*" query exports every event of each log. With RetrieveAllEnabled, each classic
			// log from EventLog.GetEventLogs is exported; otherwise only the names in LogsList, so
			// "Application" becomes EventLogs\Application.evtx.
			using (EventLogSession eventLogSession = new EventLogSession())
			{
				// Export Event Logs
				if (_mainModel.SystemProp.EventLogs.RetrieveAllEnabled)
				{
					foreach (System.Diagnostics.EventLog eventLog in System.Diagnostics.EventLog.GetEventLogs())
					{
						eventLogSession.ExportLog(eventLog.Log, PathType.LogName, "*", Path.Combine(eventLogsDestPath, String.Format("{0}{1}", eventLog.Log, TraceResultController.EventLogExtension)));
					}
				}
				else
				{
					foreach (String eventLogName in _mainModel.SystemProp.EventLogs.LogsList)
					{
						eventLogSession.ExportLog(eventLogName, PathType.LogName, "*", Path.Combine(eventLogsDestPath, String.Format("{0}{1}", eventLogName, TraceResultController.EventLogExtension)));
					}
				}
			}
		}

		/// <summary>
		/// Deletes a folder left from an earlier run, with its contents, and recreates it empty. It
		/// must run before FinalizeTraceSession so the archive holds only this session's files.
		/// Failures are logged and rethrown as TraceManagerException.
		/// </summary>
		public static void PrepareResultDirectory()
		{
			try
			{
				if (Directory.Exists(ResultDirPath))
				{
					Directory.Delete(ResultDirPath, true);
				}

				Directory.CreateDirectory(ResultDirPath);	

				Log.Instance.Add(String.Format("Init tmp directory path : {0}", ResultDirPath), Log.Level.Info);
			}
			catch (Exception ex)
			{
				Log.Instance.Add("Error creating result directory.", ex);
				throw new TraceManagerException("TraceResultController!PrepareResultDirectory() error.", ex);
			}
		}

		/// <summary>
		/// Creates the folder on demand so collectors can write into it directly. The check repeats
		/// on every call because PrepareResultDirectory may have deleted the folder.
		/// </summary>
		public static String GetResultWinDirPath()
		{
			if (!Directory.Exists(TraceResultController.ResultWinDirPath))
			{
				Directory.CreateDirectory(TraceResultController.ResultWinDirPath);
			}

			return TraceResultController.ResultWinDirPath;
		}

		public static String GetResultSesDirPath()
		{
			if (!Directory.Exists(TraceResultController.ResultSesDirPath))
			{
				Directory.CreateDirectory(TraceResultController.ResultSesDirPath);
			}

			return TraceResultController.ResultSesDirPath;
		}

		/// <summary>
		/// Shows a message to the user depending on the silenceMode
		/// In silent mode just add it the log
		/// </summary>
		/// <param name="messageId">Id of the message in translation file</param>
		/// <param name="level">Message's level of importance (Info, Warning, Error)</param>
		protected virtual void ShowNotification(String messageId, Log.Level level)
		{
			// The text is looked up by message id and logged at the given level with a
			// silence-mode prefix. Nothing is shown to the user in the base version.
			_log.Add(String.Format("[SILENCE MODE] {0}", Message.Get(messageId)), level);
		}

		/// <summary>
		/// Errors are only logged, so an archive that was already written is not reported as failed
		/// when the temporary folder cannot be removed.
		/// </summary>
		private void DeleteResultTmpDirectory()
		{
			try
			{
				if (Directory.Exists(ResultDirPath))
				{
					Directory.Delete(ResultDirPath, true);
				}
			}
			catch (Exception ex)
			{
				Log.Instance.Add("Can't delete result tmp directory !", ex);
			}
		}
		#endregion/Méthodes
	}
}
