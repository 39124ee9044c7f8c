/*
 * Keeps trace session settings in two places: the MainModel configuration is saved as XML files in
 * the data directory, and run-state flags are DWORD values under a per-user registry key. One
 * shared instance resolves that key once in its constructor and makes sure the key and its default
 * values exist before any flag is read or written. Callers assign MainModel first. They then load
 * properties, from the current-session file when it exists or from built-in defaults, and save
 * them back to a given path or to the current-session path. Boolean flags are stored as 1 or 0,
 * and IsSessionRunning also mirrors its state into a flag file beside the configuration files.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using EirLibrary;
using EirLibrary.Model;
using EirLibrary.Tools;
using System.Globalization;
using Microsoft.Win32;
using System.Security.Principal;

namespace EirLibrary.Trace
{
	public class TracePropertiesController
	{
		#region Constantes

		//Session properties
		private static readonly string EirDataPath = EirPath.GetDataDirPath();

		/// <summary>
		/// Static readonly fields initialize in textual order, so EirDataPath must stay above these
		/// three. The constants they use are compile-time values, so their position does not
		/// matter. With the names below, this gives &lt;data dir&gt;\EirConf.econf and &lt;data
		/// dir&gt;\EirCurrentSessionConf.econf.
		/// </summary>
		private static readonly string UserPropertiesFilePath = Path.Combine(EirDataPath, string.Format("{0}.{1}", UserPropertiesFileName, EirConfigFileExtension));
		private static readonly string CurrentSessionPropertiesFilePath = Path.Combine(EirDataPath, string.Format("{0}.{1}", CurrentSessionPropertiesFileName, EirConfigFileExtension));
		private static readonly string FlagFilePath = Path.Combine(EirDataPath, FlagFileName);
		/// <summary>
		/// Given without the dot, because the format strings above insert it between name and
		/// extension.
		/// </summary>
		public const string EirConfigFileExtension = "econf";
		public const string UserPropertiesFileName = "EirConf";
		private const string CurrentSessionPropertiesFileName = "EirCurrentSessionConf";

		//Session running propreties
		private const string EirPropRegistryBase = "Software";
		/// <summary>
		/// GetEirPropRegistryKey joins this with the Software prefix and the company name to form
		/// the key path. The names that follow are the value names under that key: five DWORD flags
		/// and one string, ResultFilePath.
		/// </summary>
		private const string EirPropRegistryKeyName = "Eir";
		private const string EirPropRegistryRunningName = "Running";
		private const string EirPropRegistryMustStartAtBootName = "MustStartAtBoot";
		private const string EirPropRegistryDidStartAtBootName = "DidStartAtBoot";
		private const string EirPropRegistryMustStartAtProcessLaunch = "MustStartAtProcessLaunch";
		private const string EirPropRegistryResultFilePath = "ResultFilePath";
		private const string EirPropRegistryPrivilegeElevation = "IsPerformingPrivilegeElevation";

		/// <summary>
		/// Written for each flag when the key or a value is created, and returned by
		/// GetRegistryValue whenever a read fails, so a missing or unreadable flag reads as false.
		/// </summary>
		private const int DefaultRegistryValue = 0; //Stopped

		//Registry key to find Eir's registry key when there is a OEM product
		private const string ClsRegistryKey = @"HKEY_CLASSES_ROOT\CLSID\{57E31333-9DE9-49ad-9B65-9DAE61FBFFE3}";
		/// <summary>
		/// Value name read from the CLSID key. When it is absent or not a string,
		/// DefaultCompanyName goes into the key path instead.
		/// </summary>
		private const string CompanyNameKeyValue = "Company";
		private const string DefaultCompanyName = "Velrabex";

		private const string FlagFileName = "TraceRunningFlag.txt";

		#endregion /Constantes

		#region Variables

		/// <summary>
		/// Created lazily by Instance. The constructor touches the registry, so the first access to
		/// Instance does too.
		/// </summary>
		private static TracePropertiesController _instance = null;

		/// <summary>
		/// Supplied by the caller through the MainModel setter. The load methods write into it and
		/// SaveProperties serializes it, so it must be assigned before any of them runs.
		/// </summary>
		private MainModel _mainModel = null;

		/// <summary>
		/// Key path relative to HKEY_CURRENT_USER, resolved once and fixed for the lifetime of the
		/// instance.
		/// </summary>
		private string _eirPropRegistryKey = null;

		#endregion /Variables

		#region Properties

		/// <summary>
		/// Write-only: the controller never hands the model back; it only fills or saves the object
		/// the caller passes in.
		/// </summary>
		public MainModel MainModel
		{
			set { _mainModel = value; }
		}

		#endregion /Properties

		#region Private methods

		/// <summary>
		/// Private so that Instance is the only way to get the controller. The key path must be
		/// resolved before EnsureEirPropRegistryKeyExists, which opens it.
		/// </summary>
		private TracePropertiesController()
		{
			_eirPropRegistryKey = GetEirPropRegistryKey();
			EnsureEirPropRegistryKeyExists();
		}

		#endregion /Private methods

		#region Getters / Setters

		public static TracePropertiesController Instance
		{
			get
			{
				if (_instance == null)
				{
					_instance = new TracePropertiesController();
				}
				return _instance;
			}
		}

		#endregion /Getters / Setters

		#region Public methods

		/// <summary>
		/// Creates the key with all five flags at 0 when it is missing. When the key exists, the
		/// four flags checked below are added only if absent, so values left by an earlier run keep
		/// their state. Errors are logged and not rethrown, so construction still succeeds and
		/// later reads fall back to 0.
		/// </summary>
		private void EnsureEirPropRegistryKeyExists()
		{
			try
			{
				// Opened writable because missing values may be added to it.
				using (RegistryKey eirKey = Registry.CurrentUser.OpenSubKey(_eirPropRegistryKey, true))
				{
					if (eirKey == null)
					{
						using (RegistryKey newKey = Registry.CurrentUser.CreateSubKey(_eirPropRegistryKey))
						{
							newKey.SetValue(EirPropRegistryRunningName, DefaultRegistryValue);
							newKey.SetValue(EirPropRegistryMustStartAtBootName, DefaultRegistryValue);
							newKey.SetValue(EirPropRegistryDidStartAtBootName, DefaultRegistryValue);
							newKey.SetValue(EirPropRegistryMustStartAtProcessLaunch, DefaultRegistryValue);
							newKey.SetValue(EirPropRegistryPrivilegeElevation, DefaultRegistryValue);
						}
					}
					else
					{
						if (eirKey.GetValue(EirPropRegistryRunningName) == null)
						{
							eirKey.SetValue(EirPropRegistryRunningName, DefaultRegistryValue);
						}

						if (eirKey.GetValue(EirPropRegistryMustStartAtBootName) == null)
						{
							eirKey.SetValue(EirPropRegistryMustStartAtBootName, DefaultRegistryValue);
						}

						if (eirKey.GetValue(EirPropRegistryDidStartAtBootName) == null)
						{
							eirKey.SetValue(EirPropRegistryDidStartAtBootName, DefaultRegistryValue);
						}

						if (eirKey.GetValue(EirPropRegistryMustStartAtProcessLaunch) == null)
						{
							eirKey.SetValue(EirPropRegistryMustStartAtProcessLaunch, DefaultRegistryValue);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.Instance.Add("TracePropertiesController!EnsureEirPropRegistryKeyExists() failed", ex);
			}
		}

		public Boolean CurrentConfigFileExists
		{
			get
			{
				return File.Exists(CurrentSessionPropertiesFilePath);
			}
		}

		/// <summary>
		/// The same file that SaveCurrentProperties writes, LoadProperties() reads and
		/// DeleteCurrentPropertiesFile removes.
		/// </summary>
		public String TempConfigFilePath
		{
			get
			{
				return CurrentSessionPropertiesFilePath;
			}
		}

		/// <summary>
		/// Returns the outcome of reading the current-session file when it exists. Otherwise it
		/// applies defaults and always returns true.
		/// </summary>
		public Boolean LoadProperties()
		{
			if (CurrentConfigFileExists)
			{
				return LoadProperties(CurrentSessionPropertiesFilePath);
			}
			else
			{
				LoadDefaultProperties();
				return true;
			}
		}

		/// <summary>
		/// Deserializes a whole MainModel but copies only the network, product and system sections,
		/// the start type, the admin flag and the two log-file settings into the shared model. Any
		/// other member keeps its current value. Any exception, such as a missing file, malformed
		/// XML or an unassigned model, is logged and returns false.
		/// </summary>
		public Boolean LoadProperties(String configFilePath)
		{
			try
			{
				XmlSerializer serializer = new XmlSerializer(typeof(MainModel));
				using (StreamReader streamReader = new StreamReader(configFilePath))
				{
					MainModel model = (MainModel)serializer.Deserialize(streamReader);

					// Empties the list on the SystemProp object held before the swap; the next
					// lines replace the section objects with the loaded ones.
					_mainModel.SystemProp.EventLogs.LogsList.Clear(); //EventLogList is initialized by default.
					_mainModel.NetworkProp = model.NetworkProp;
					_mainModel.ProductProp = model.ProductProp;
					_mainModel.SystemProp = model.SystemProp;

					_mainModel.SessionStartType = model.SessionStartType;
					_mainModel.RunAsAdmin = model.RunAsAdmin;

					_mainModel.UseCircularLogFile = model.UseCircularLogFile;
					_mainModel.MaxFileSize = model.MaxFileSize;
				}

				Log.Instance.Add("Properties loaded.", Log.Level.Info);
			}
			catch (Exception ex)
			{
				Log.Instance.Add("Error while loading properties.", ex);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Sets only the members below: Now start, no circular log, 1 GB maximum, the product,
		/// MSinfo32, ipconfig and route collections enabled, and two event log names. The names are
		/// appended rather than set, so they add to whatever the list already holds. Unlike the
		/// file load, this is not wrapped in a try.
		/// </summary>
		private void LoadDefaultProperties()
		{
			_mainModel.SessionStartType = MainModel.SessionStartEnum.Now;
			_mainModel.UseCircularLogFile = false;
			_mainModel.MaxFileSize = MainModel.MaxFileSizeEnum.MFS_1GB;

			_mainModel.ProductProp.TraceNetwork.IsEnabled = true;
			_mainModel.ProductProp.TraceSystem.IsEnabled = true;
			_mainModel.ProductProp.TraceEncryption.IsEnabled = true;
			_mainModel.ProductProp.TraceDevice.IsEnabled = true;
			_mainModel.ProductProp.Logs.IsEnabled = true;
			_mainModel.SystemProp.MSinfo32.IsEnabled = true;
			_mainModel.SystemProp.EventLogs.LogsList.Add("Application");
			_mainModel.SystemProp.EventLogs.LogsList.Add("System");

			_mainModel.NetworkProp.IpConfig.IsEnabled = true;
			_mainModel.NetworkProp.RoutePrint.IsEnabled = true;
		}

		/// <summary>
		/// Deletes any existing file first so the XML is written from scratch, then serializes the
		/// shared model. Any I/O or serialization error is logged and returns false. If the error
		/// happens after the delete, the earlier file is already gone.
		/// </summary>
		public bool SaveProperties(String filePath)
		{
			try
			{
				if (File.Exists(filePath))
				{
					File.Delete(filePath);
				}

				XmlSerializer serializer = new XmlSerializer(typeof(MainModel));
				using (StreamWriter streamWriter = new StreamWriter(filePath))
				{
					serializer.Serialize(streamWriter, this._mainModel);
				}

				Log.Instance.Add("Properties saved.", Log.Level.Info);
				return true;
			}
			catch (Exception ex)
			{
				Log.Instance.Add("Error while saving properties", ex);
				return false;
			}
		}

		public Boolean SaveCurrentProperties()
		{
			return SaveProperties(CurrentSessionPropertiesFilePath);
		}

		/// <summary>
		/// Once this file is removed, the next LoadProperties() call falls back to defaults. Errors
		/// are only logged.
		/// </summary>
		public void DeleteCurrentPropertiesFile()
		{
			try
			{
				if (CurrentConfigFileExists)
				{
					File.Delete(CurrentSessionPropertiesFilePath);
				}
			}
			catch (Exception ex)
			{
				Log.Instance.Add("TracePropertiesController!DeleteCurrentPropertiesFile() error", ex);
			}
		}

		/// <summary>
		/// Selects which registry value SetRegistryValue and GetRegistryValue touch. The numbers
		/// are internal and never stored.
		/// </summary>
		private enum SessionProp
		{
			Running = 0,
			MustStartAtBoot = 1,
			DidStartAtBoot = 2,
			MustStartAtProcessLaunch = 3,
			PrivilegeElevation = 4
		}

		/// <summary>
		/// Flag properties store true as 1 and false as 0. Getters return true only for exactly 1,
		/// so any other stored number, or a failed read, yields false.
		/// </summary>
		public Boolean DidStartAtBoot
		{
			get
			{
				return (GetRegistryValue(SessionProp.DidStartAtBoot) == 1);
			}
			set
			{
				// Setters can throw, because SetRegistryValue does not catch, while getters never
				// throw.
				SetRegistryValue(SessionProp.DidStartAtBoot, (value == true) ? 1 : 0);
			}
		}

		public Boolean MustStartAtBoot
		{
			get
			{
				return (GetRegistryValue(SessionProp.MustStartAtBoot) == 1);
			}
			set
			{
				SetRegistryValue(SessionProp.MustStartAtBoot, (value == true) ? 1 : 0);
			}
		}

		/// <summary>
		/// Held in memory only, unlike the registry-backed flags, so it starts false in each
		/// process and is shared by every user of the single instance; the same holds for the other
		/// auto-properties.
		/// </summary>
		public Boolean IsPsrRunning
		{
			get;
			set;
		}

		public Boolean IsNetshTraceRunning
		{
			get;
			set;
		}

		/// <summary>
		/// The setter writes the registry flag, then creates or deletes the flag file to match. The
		/// getter reads only the registry, so a flag file left on disk does not count as a running
		/// session. If the registry write throws, the flag file is not touched.
		/// </summary>
		public Boolean IsSessionRunning
		{
			set
			{
				SetRegistryValue(SessionProp.Running, (value == true) ? 1 : 0);
				FlagFileExists = value;
			}
			get
			{
				return (GetRegistryValue(SessionProp.Running) == 1);
			}
		}

		public Boolean IsPerformingPrivilegeElevation
		{
			set
			{
				SetRegistryValue(SessionProp.PrivilegeElevation, (value == true) ? 1 : 0);
			}
			get
			{
				return (GetRegistryValue(SessionProp.PrivilegeElevation) == 1);
			}
		}

		/// <summary>
		/// Setting true writes one line with the local time as yyyy-MM-dd HH:mm:ss and the Windows
		/// account name in brackets, replacing earlier content. Setting false deletes the file when
		/// present. The getter only checks existence, and write or delete errors are logged rather
		/// than thrown.
		/// </summary>
		public bool FlagFileExists
		{
			set
			{
				try
				{
					if (value == true)
					{
						using (StreamWriter flagStreamWriter = new StreamWriter(FlagFilePath))
						{
							flagStreamWriter.WriteLine("{0:yyyy-MM-dd HH:mm:ss} [{1}]", DateTime.Now, WindowsIdentity.GetCurrent().Name);
						}
					}
					else
					{
						if (FlagFileExists)
						{
							File.Delete(FlagFilePath);
						}
					}
				}
				catch (Exception ex)
				{
					Log.Instance.Add("TracePropertiesController!FlagFileExistst() : couldn't write in flag file !", ex);
				}
			}
			get
			{
				return File.Exists(FlagFilePath);
			}
		}

		public Boolean IsConnectedToSrService
		{
			get;
			set;
		}

		public Boolean MustStartAtProcessLaunch
		{
			get
			{
				return (GetRegistryValue(SessionProp.MustStartAtProcessLaunch) == 1);
			}
			set
			{
				SetRegistryValue(SessionProp.MustStartAtProcessLaunch, (value == true) ? 1 : 0);
			}
		}

		/// <summary>
		/// Creates or overwrites the string value. Unlike the flag reads, a missing key raises
		/// TraceManagerException to the caller.
		/// </summary>
		public void SetResultFilePath(string value)
		{
			using (RegistryKey eirKey = Registry.CurrentUser.OpenSubKey(_eirPropRegistryKey, true))
			{
				if (eirKey == null)
				{
					throw new TraceManagerException("The Eir registry key doesn't exist ! Can't save the result file path.");
				}

				eirKey.SetValue(EirPropRegistryResultFilePath, value);
			}
		}

		/// <summary>
		/// Returns null when the value is absent or is not a string. A missing key throws instead.
		/// </summary>
		public string GetResultFilePath()
		{
			using (RegistryKey eirKey = Registry.CurrentUser.OpenSubKey(_eirPropRegistryKey, true))
			{
				if (eirKey == null)
				{
					throw new TraceManagerException("The Eir registry key doesn't exist ! Can't get the result file path.");
				}

				return eirKey.GetValue(EirPropRegistryResultFilePath) as string;
			}
		}

		/// <summary>
		/// Maps the enum to its value name and writes it as a DWORD, since the value is Int32. A
		/// missing key throws TraceManagerException, and registry errors also reach the caller.
		/// </summary>
		private void SetRegistryValue(SessionProp propName, Int32 value)
		{
			using (RegistryKey eirKey = Registry.CurrentUser.OpenSubKey(_eirPropRegistryKey, true))
			{
				if (eirKey == null)
				{
					throw new TraceManagerException("The Eir registry key doesn't exist !");
				}

				switch (propName)
				{
					case SessionProp.Running:
						eirKey.SetValue(EirPropRegistryRunningName, value);
						break;
					case SessionProp.MustStartAtBoot:
						eirKey.SetValue(EirPropRegistryMustStartAtBootName, value);
						break;
					case SessionProp.DidStartAtBoot:
						eirKey.SetValue(EirPropRegistryDidStartAtBootName, value);
						break;
					case SessionProp.MustStartAtProcessLaunch:
						eirKey.SetValue(EirPropRegistryMustStartAtProcessLaunch, value);
						break;
					case SessionProp.PrivilegeElevation: //0 = false
						eirKey.SetValue(EirPropRegistryPrivilegeElevation, value);
						break;
				}
			}
		}

		/// <summary>
		/// Opens the key read-only. A missing key, a missing value (unboxing null to int throws) or
		/// a value that is not a DWORD all end in the catch, which logs the error and returns 0.
		/// </summary>
		private Int32 GetRegistryValue(SessionProp propName)
		{
			try
			{
				using (RegistryKey eirKey = Registry.CurrentUser.OpenSubKey(_eirPropRegistryKey, false))
				{
					if (eirKey == null)
					{
						throw new TraceManagerException("The Eir registry key doesn't exist !");
					}

					switch (propName)
					{
						case SessionProp.Running:
							return (int)eirKey.GetValue(EirPropRegistryRunningName);
						case SessionProp.MustStartAtBoot:
							return (int)eirKey.GetValue(EirPropRegistryMustStartAtBootName);
						case SessionProp.DidStartAtBoot:
							return (int)eirKey.GetValue(EirPropRegistryDidStartAtBootName);
						case SessionProp.MustStartAtProcessLaunch:
							return (int)eirKey.GetValue(EirPropRegistryMustStartAtProcessLaunch);
						case SessionProp.PrivilegeElevation:
							return (int)eirKey.GetValue(EirPropRegistryPrivilegeElevation);
					}
				}
			}
			catch (Exception ex)
			{
				Log.Instance.Add("TracePropertiesController!GetRegistryValue() failed", ex);
			}
			return DefaultRegistryValue; //Default DefaultRegistryValue value to 0 = "Stopped", to avoid false positive in case of an exception  
		}

		/// <summary>
		/// Resets all five flags to 0 and leaves ResultFilePath untouched. Returns without any
		/// message when the key does not exist.
		/// </summary>
		public void InitializeRegistryKeysWithDefaultValues()
		{
			try
			{
				using (RegistryKey eirKey = Registry.CurrentUser.OpenSubKey(_eirPropRegistryKey, true))
				{
					if (eirKey == null)
					{
						return;
					}

					eirKey.SetValue(EirPropRegistryRunningName, DefaultRegistryValue);
					eirKey.SetValue(EirPropRegistryMustStartAtBootName, DefaultRegistryValue);
					eirKey.SetValue(EirPropRegistryDidStartAtBootName, DefaultRegistryValue);
					eirKey.SetValue(EirPropRegistryMustStartAtProcessLaunch, DefaultRegistryValue);
					eirKey.SetValue(EirPropRegistryPrivilegeElevation, DefaultRegistryValue);
				}
			}
			catch (Exception ex)
			{
				Log.Instance.Add("TracePropertiesController!InitializeRegistryKeysWithDefaultValues() error", ex);
			}
		}

		/// <summary>
		/// DeleteValue is called with throwOnMissingValue false, so an absent value is not an
		/// error. The missing-key exception thrown here is caught by this same method and only
		/// logged.
		/// </summary>
		public void DeleteResultFilePath()
		{
			try
			{
				using (RegistryKey eirKey = Registry.CurrentUser.OpenSubKey(_eirPropRegistryKey, true))
				{
					if (eirKey == null)
					{
						throw new TraceManagerException("The Eir registry key doesn't exist ! Can't delete the result file path.");
					}

					eirKey.DeleteValue(EirPropRegistryResultFilePath, false);
				}
			}
			catch (Exception ex)
			{
				Log.Instance.Add("TracePropertiesController!DeleteResultFilePath() error", ex);
			}
		}


		/// <summary>
		/// Get Eir's registry key.
		/// If there is an OEM product installed, return the OEM product's registry key.
		/// Else return the default registry key. 
		/// </summary>
		/// <returns></returns>
		private String GetEirPropRegistryKey()
		{
			//Get the OEM company name
			string companyName = Registry.GetValue(ClsRegistryKey, CompanyNameKeyValue, null) as string ?? DefaultCompanyName;

			//Build the full path of the (probably) OEM product's Eir registry key
			string eirRegistryKeyPath = string.Format(
				CultureInfo.InvariantCulture,
				"{0}\\{1}\\{2}",
				EirPropRegistryBase,
				companyName,
				EirPropRegistryKeyName);

			// With no readable string Company value under the CLSID key, this yields
			// "Software\Velrabex\Eir". Every caller opens it under HKEY_CURRENT_USER.
			return eirRegistryKeyPath;
		}

		#endregion /Public methods
	}
}
