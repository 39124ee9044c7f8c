using System.Collections.Generic;
using System.Xml.Serialization;

namespace EirLibrary.Model
{
    /// <summary>
    /// The settings of a session, saved and loaded as XML by TracePropertiesController. Every part
    /// is created here, so a file that leaves one out still loads into a complete model.
    /// </summary>
    public class MainModel
    {
        public enum SessionStartEnum
        {
            Manual,
            Boot,
            BootAndNow,
            /// <summary>
            /// The same value as Manual: a session started by hand, now. Left out of the XML, so
            /// that value is written as Manual.
            /// </summary>
            [XmlIgnore]
            Now = Manual
        }

        public enum MaxFileSizeEnum
        {
            MFS_1GB
        }

        public MainModel()
        {
            NetworkProp = new NetworkPropModel();
            SystemProp = new SystemPropModel();
            ProductProp = new ProductPropModel();
        }

        /// <summary>
        /// Set by the controller that runs the session, not by the settings file.
        /// </summary>
        [XmlIgnore]
        public bool SilenceMode { get; set; }

        public bool RunAsAdmin { get; set; }

        public bool UseCircularLogFile { get; set; }

        public MaxFileSizeEnum MaxFileSize { get; set; }

        public SessionStartEnum SessionStartType { get; set; }

        public NetworkPropModel NetworkProp { get; set; }

        public SystemPropModel SystemProp { get; set; }

        public ProductPropModel ProductProp { get; set; }
    }

    public class PropItemModel
    {
        public bool IsEnabled { get; set; }
    }

    public class EventLogsModel : PropItemModel
    {
        public EventLogsModel()
        {
            LogsList = new List<string>();
        }

        public List<string> LogsList { get; set; }

        public bool RetrieveAllEnabled { get; set; }
    }

    public class NetworkPropModel
    {
        public NetworkPropModel()
        {
            IpConfig = new PropItemModel();
            RoutePrint = new PropItemModel();
            NetshTrace = new PropItemModel();
            CabFile = new PropItemModel();
        }

        public PropItemModel IpConfig { get; set; }

        public PropItemModel RoutePrint { get; set; }

        public PropItemModel NetshTrace { get; set; }

        public PropItemModel CabFile { get; set; }
    }

    public class SystemPropModel
    {
        public SystemPropModel()
        {
            Psr = new PropItemModel();
            MSinfo32 = new PropItemModel();
            EventLogs = new EventLogsModel();
        }

        public PropItemModel Psr { get; set; }

        public PropItemModel MSinfo32 { get; set; }

        public EventLogsModel EventLogs { get; set; }
    }

    public class ProductPropModel
    {
        public ProductPropModel()
        {
            TraceNetwork = new PropItemModel();
            TraceSystem = new PropItemModel();
            TraceEncryption = new PropItemModel();
            TraceDevice = new PropItemModel();
            Logs = new PropItemModel();
        }

        public PropItemModel TraceNetwork { get; set; }

        public PropItemModel TraceSystem { get; set; }

        public PropItemModel TraceEncryption { get; set; }

        public PropItemModel TraceDevice { get; set; }

        public PropItemModel Logs { get; set; }
    }
}
