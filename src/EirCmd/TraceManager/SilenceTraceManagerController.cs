using System;
using System.Globalization;
using EirLibrary.Localization;
using EirLibrary.Model;
using EirLibrary.Trace;
using EirLibrary.Tools;
using Log = EirLibrary.Tools.Log;

namespace EirCmd.TraceManager
{
    /// <summary>
    /// Command-line controller with no UI: every user-facing message goes to both the console and
    /// the log, always in en-US.
    /// </summary>
    class SilenceTraceManagerController : EirLibrary.Trace.TraceManagerController
    {
        private static readonly CultureInfo _engCulture = CultureInfo.GetCultureInfo("en-US");

        /// <summary>
        /// TraceManagerController Constructor
        /// </summary>
        /// <param name="configFileName"></param>
        public SilenceTraceManagerController(string configFileName = null, string resultFileName = null)
        {
            // Kept as given, because the same paths are written into the RunOnce entry for the
            // boot run.
            _argConfigFilePath = configFileName;
            _argResultFilePath = resultFileName;

            _mainModel = new MainModel();

            _propertiesController = TracePropertiesController.Instance;
            _propertiesController.MainModel = _mainModel;
            _mainModel.SilenceMode = true;

            // Only start supplies a result path; stop and status rely on the one stored earlier.
            if (!string.IsNullOrEmpty(_argResultFilePath))
            {
                _propertiesController.SetResultFilePath(_argResultFilePath);
            }
        }

        // Start
        public void StartTrace()
        {
            try
            {
                // If an config file was passed through param, try to open it
                if (!LoadProperties(_argConfigFilePath)) return;

                // You are in a different session and this session starts on boot.. Are you sure you want to start your different session ?
                if (!_propertiesController.IsSessionRunning && _propertiesController.FlagFileExists)
                {
                    ShowMessage("sessionStateRunningInOtherSession", Log.Level.Warning);
                    return;
                }

                if (ShouldRunAsAdmin && !Utils.IsAdmin())
                {
                    ShowMessage("warningMsgShouldRunAsAdmin", Log.Level.Error);
                    return;
                }

                if (_propertiesController.IsSessionRunning)
                {
                    ShowMessage("userMsgSessionAlreadyRunning", Log.Level.Warning);
                    return;
                }

                // If the user should start eir at boot, and this command line is the one executed by runonce at boot
                // (ie. EirRunOnceRegKey doesn't exist because ExecRunOnce() is only called at boot
                // and has now been deleted), we have to change the information in properties.xml file to reflect that information
                if (_propertiesController.MustStartAtBoot && !Utils.EirRunOnceRegKeyExists())
                {
                    _propertiesController.DidStartAtBoot = true;
                    _propertiesController.MustStartAtBoot = false;
                }

                // don't clean result output dir if we started at boot : the output directory could be different !!
                if (!_propertiesController.DidStartAtBoot)
                {
                    EnsureResultDirectoryExists();
                    _log.DeleteLogFile();
                }

                // With nothing that writes a capture file, the result is packaged at once and no
                // session is marked running.
                if (!SrServiceFeaturesChecked && !_mainModel.SystemProp.Psr.IsEnabled && !_mainModel.NetworkProp.NetshTrace.IsEnabled)
                {
                    // no file to create.. let's pack what we have and movit movit!
                    var resultController = new TraceResultController(_mainModel);
                    resultController.FinalizeTraceSession(_propertiesController.GetResultFilePath());
                }
                else
                {
                    // ShouldRunAsAdmin -> Check if the runAsAdmin tag is enabled. If not, we can't continue..
                    if (ShouldRunAsAdmin && !_mainModel.RunAsAdmin)
                    {
                        ShowMessage("warningMsgShouldRunAsAdmin", Log.Level.Error);
                        return;
                    }

                    // Properties are saved before anything starts so the later stop, or the boot
                    // run, can reload them.
                    if (!_propertiesController.SaveCurrentProperties())
                    {
                        // Can't save the eir trace properties file..
                        throw new TraceManagerException("Couldn't save current session properties file !");
                    }

                    // BEGIN SrTraceSvcControl.dll specific support
                    if (SrServiceFeaturesChecked)
                    {
                        StartSrServiceTrace();
                    }
                    // END SrTraceSvcControl.dll specific support

                    if (_mainModel.SessionStartType == MainModel.SessionStartEnum.Boot && !_propertiesController.DidStartAtBoot)
                    {
                        Utils.RunOnceAtBoot(string.Format("start resultFilePath=\"{0}\" configFilePath=\"{1}\"", _argResultFilePath, _argConfigFilePath));
                        _propertiesController.MustStartAtBoot = true;
                        ShowMessage("userMsgWillStartAtBoot", Log.Level.Info);
                        return;
                    }

                    // start the trace !
                    if (_mainModel.SystemProp.Psr.IsEnabled)
                    {
                        // psr is started only for a manual session; the boot types just warn.
                        if (_mainModel.SessionStartType == MainModel.SessionStartEnum.Manual)
                        {
                            StartPsrTrace(false);
                        }
                        else
                        {
                            ShowMessage("userMsgPsrSilenceMode", Log.Level.Warning);
                        }
                    }

                    // Boot alone defers netsh to the scheduled run; Manual and BootAndNow start it
                    // now.
                    if (_mainModel.SessionStartType == MainModel.SessionStartEnum.Manual || _mainModel.SessionStartType == MainModel.SessionStartEnum.BootAndNow)
                    {
                        if (_mainModel.NetworkProp.NetshTrace.IsEnabled)
                        {
                            StartNetshTrace(false);
                        }
                    }

                    // Set last so a failure above leaves the session not running and the catch
                    // cleans up.
                    _propertiesController.IsSessionRunning = true;
                }
            }
            catch (Exception exc)
            {
                CleanTraceSession();
                _log.Add("SilenceTraceManagerController!StartTrace()", exc);
                ShowMessage("msgBoxStartError", Log.Level.Error);
            }
        }

        // Stop
        public void StopTrace()
        {
            try
            {
                // If an config file was passed through param, try to open it
                if (!LoadProperties(_argConfigFilePath)) return;

                // You are in a different session and this session starts on boot.. Are you sure you want to start your different session ?
                if (!_propertiesController.IsSessionRunning && _propertiesController.FlagFileExists)
                {
                    ShowMessage("sessionStateRunningInOtherSession", Log.Level.Warning);
                    return;
                }

                // Nothing running and nothing scheduled means there is nothing to stop.
                if (!_propertiesController.IsSessionRunning && !_propertiesController.MustStartAtBoot)
                {
                    ShowMessage("sessionStateDefault", Log.Level.Warning);
                    return;
                }

                if (ShouldRunAsAdmin && !Utils.IsAdmin())
                {
                    ShowMessage("warningMsgShouldRunAsAdmin", Log.Level.Error);
                    return;
                }

                // BEGIN SrTraceSvcControl.dll specific support
                if (SrServiceFeaturesChecked)
                {
                    StopSrServiceTrace();
                }
                // END SrTraceSvcControl.dll specific support

                if (_propertiesController.MustStartAtBoot)
                {
                    _propertiesController.MustStartAtBoot = false;
                    if (_mainModel.SessionStartType == MainModel.SessionStartEnum.Boot)
                    {
                        ShowMessage("userMsgWillStartAtBootCanceled", Log.Level.Info);
                    }
                }

                if (_propertiesController.IsSessionRunning)
                {
                    // Netsh trace stop command must be called BEFORE Psr stop command to ensure a proper file creation on clean stop
                    // otherwise there's 2 chance out of 3 to have an file indexing error therefore the .cab would be corrupted or unreadable
                    if (_mainModel.NetworkProp.NetshTrace.IsEnabled)
                    {
                        StopNetshTrace();
                    }

                    // Matches the start condition: psr only ran for manual sessions.
                    if (_mainModel.SystemProp.Psr.IsEnabled && _mainModel.SessionStartType == MainModel.SessionStartEnum.Manual)
                    {
                        // Psr.zip created here
                        StopPsrTrace();
                    }

                    // Final zip come here !
                    var resultController = new TraceResultController(_mainModel);
                    resultController.FinalizeTraceSession(_propertiesController.GetResultFilePath());
                }

                if (_propertiesController.CurrentConfigFileExists)
                {
                    _propertiesController.DeleteCurrentPropertiesFile();
                }

                // Reset on every path that gets this far, including one that only cancelled a
                // scheduled boot run.
                _propertiesController.IsSessionRunning = false;
                _propertiesController.DidStartAtBoot = false;
                _propertiesController.DeleteResultFilePath();

                // I have to delete this at the very end
                // because SrTraceSvcControl.dll need to know if it a BOOT TYPE or MANUAL TYPE in order to continue properly
                // the stop process and finish the trace session..
                if (Utils.EirRunOnceRegKeyExists())
                {
                    Utils.DeleteRunOnceAtBoot();
                }
            }
            catch (Exception exc)
            {
                CleanTraceSession();
                _log.Add("SilenceTraceManagerController!StopTrace() : error", exc);
                ShowMessage("userMsgStopError", Log.Level.Error);
            }
        }

        /// <summary>
        /// Check order sets the priority: running here, then another session, then a scheduled boot
        /// run, then idle. Only the default properties are loaded.
        /// </summary>
        public void PrintStatus()
        {
            LoadProperties();

            if (_propertiesController.IsSessionRunning)
            {
                ShowMessage("sessionStateRunning", Log.Level.Info);
                return;
            }

            if (_propertiesController.FlagFileExists)
            {
                ShowMessage("sessionStateRunningInOtherSession", Log.Level.Info);
                return;
            }

            if (_propertiesController.MustStartAtBoot && _mainModel.SessionStartType == MainModel.SessionStartEnum.Boot)
            {
                ShowMessage("userMsgWillStartAtBoot", Log.Level.Info);
                return;
            }

            ShowMessage("sessionStateDefault", Log.Level.Info);
        }

        protected void ShowMessage(string messageId, Log.Level level)
        {
            _log.Add(string.Format("[SILENCE MODE] {0}", Message.Get(messageId, _engCulture)), level);
            Console.WriteLine(Message.Get(messageId, _engCulture));
        }

        /// <summary>
        /// False only when an explicit config path fails to load; the result of the default load is
        /// ignored.
        /// </summary>
        private bool LoadProperties(string configFilePath = null)
        {
            if (!string.IsNullOrEmpty(configFilePath))
            {
                if (!_propertiesController.LoadProperties(configFilePath))
                {
                    // Unable to load properties, see logger
                    ShowMessage("msgBoxPropLoadFail", Log.Level.Error);
                    return false;
                }
            }
            else
            {
                _propertiesController.LoadProperties();
            }
            return true;
        }
    }
}
