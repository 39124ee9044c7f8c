using System.IO;
using System.Linq;
using EirLibrary.Model;
using EirLibrary.Tools;
using SrTraceSvcControl;

namespace EirLibrary.Trace
{
    /// <summary>
    /// Base of the controllers that run a session: starts and stops each trace the settings ask
    /// for. A start or stop that fails throws TraceManagerException.
    /// </summary>
    public abstract class TraceManagerController
    {
        protected string _argConfigFilePath;
        protected string _argResultFilePath;
        protected MainModel _mainModel;
        protected TracePropertiesController _propertiesController;
        protected Log _log = Log.Instance;

        /// <summary>
        /// Any of the product's trace features is enabled.
        /// </summary>
        protected bool SrServiceFeaturesChecked
        {
            get { return SrServiceFeatures != TraceFeatures.None; }
        }

        private TraceFeatures SrServiceFeatures
        {
            get
            {
                var product = _mainModel.ProductProp;
                var features = TraceFeatures.None;
                if (product.TraceNetwork.IsEnabled) features |= TraceFeatures.Network;
                if (product.TraceSystem.IsEnabled) features |= TraceFeatures.System;
                if (product.TraceEncryption.IsEnabled) features |= TraceFeatures.Encryption;
                if (product.TraceDevice.IsEnabled) features |= TraceFeatures.Device;
                return features;
            }
        }

        /// <summary>
        /// The netsh trace, and event logs that are all asked for or of which one needs privilege,
        /// can only be collected by an elevated process.
        /// </summary>
        protected bool ShouldRunAsAdmin
        {
            get
            {
                var eventLogs = _mainModel.SystemProp.EventLogs;
                return _mainModel.NetworkProp.NetshTrace.IsEnabled
                    || (eventLogs.IsEnabled && (eventLogs.RetrieveAllEnabled || eventLogs.LogsList.Any(Utils.DoesEventLogNeedsPrivilege)));
            }
        }

        protected void EnsureResultDirectoryExists()
        {
            TraceResultController.PrepareResultDirectory();
        }

        protected void StartSrServiceTrace()
        {
            if (!TraceServiceControl.StartTrace(SrServiceFeatures))
            {
                throw new TraceManagerException("Couldn't start the product trace !");
            }
            _propertiesController.IsConnectedToSrService = true;
        }

        protected void StopSrServiceTrace()
        {
            _propertiesController.IsConnectedToSrService = false;
            if (!TraceServiceControl.StopTrace())
            {
                throw new TraceManagerException("Couldn't stop the product trace !");
            }
        }

        /// <summary>
        /// psr writes its record into the result tree's Windows folder, where the stop's zip
        /// collects it.
        /// </summary>
        protected void StartPsrTrace(bool notifyUser)
        {
            if (!Utils.StartPsr(Path.Combine(TraceResultController.GetResultWinDirPath(), TraceResultController.PsrOutputFileName)))
            {
                throw new TraceManagerException("Couldn't start psr !");
            }
            _propertiesController.IsPsrRunning = true;
        }

        protected void StopPsrTrace()
        {
            _propertiesController.IsPsrRunning = false;
            if (!Utils.StopPsr())
            {
                throw new TraceManagerException("Couldn't stop psr !");
            }
        }

        /// <summary>
        /// The trace file is written in the user's temp folder, where the stop's collection looks
        /// for it and for its cab file.
        /// </summary>
        protected void StartNetshTrace(bool notifyUser)
        {
            if (Utils.StartNetshTrace(Path.Combine(Path.GetTempPath(), TraceResultController.NetshTraceOutputFileName)) != 0)
            {
                throw new TraceManagerException("Couldn't start the netsh trace !");
            }
            _propertiesController.IsNetshTraceRunning = true;
        }

        protected void StopNetshTrace()
        {
            _propertiesController.IsNetshTraceRunning = false;
            if (Utils.StopNetshTrace() != 0)
            {
                throw new TraceManagerException("Couldn't stop the netsh trace !");
            }
        }

        /// <summary>
        /// After a failed start or stop, leaves the machine idle: stops what this process started,
        /// then drops the current session's settings, the boot run and the session flags.
        /// </summary>
        protected void CleanTraceSession()
        {
            // A failure here is let go (the Utils calls log their own), so that it doesn't hide the
            // error that led here.
            if (_propertiesController.IsNetshTraceRunning)
            {
                _propertiesController.IsNetshTraceRunning = false;
                Utils.StopNetshTrace();
            }
            if (_propertiesController.IsPsrRunning)
            {
                _propertiesController.IsPsrRunning = false;
                Utils.StopPsr();
            }
            if (_propertiesController.IsConnectedToSrService)
            {
                _propertiesController.IsConnectedToSrService = false;
                TraceServiceControl.StopTrace();
            }

            _propertiesController.DeleteCurrentPropertiesFile();
            Utils.DeleteRunOnceAtBoot();
            _propertiesController.InitializeRegistryKeysWithDefaultValues();
            _propertiesController.FlagFileExists = false;
        }
    }
}
