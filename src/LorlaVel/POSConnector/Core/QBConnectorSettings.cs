using System;
using LorlaVel.VSFramework.Configuration;
using System.IO;
using QBPOSHooks.v9;

namespace LorlaVel.POSConnector.Core
{
    /// <summary>
    /// Connector settings are kept at the application-settings level.
    /// </summary>
    public class QBConnectorSettings : Settings
    {
        private static FileSystemWatcher _watcher = null;
        private static QBConnectorSettings _instance = null;

        public QBConnectorSettings()
            : base(Level.ApplicationSettings)
        {
        }

        /// <summary>
        /// The instance is created and loaded on first access. Later reads return that same
        /// instance without reloading.
        /// </summary>
        public static QBConnectorSettings Current
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new QBConnectorSettings();
                    _instance.Load();
                }
                return _instance;
            }
        }

        /// <summary>
        /// The Access Key used to register the lorlaVel AccessPoint.
        /// </summary>
        public String AccessKey
        {
            get { return (String)GetValue("AccessKey", ""); }
            set { SetValue("AccessKey", value); }
        }

     
        /// <summary>
        /// The new trace level, which is status by default. The accepted values are Error = 0, Warning = 1, Status = 2, Detail = 3, Verbose = 4.
        /// </summary>
        public TraceLevel TracingLevel
        {
            get { return (TraceLevel)GetValue("TracingLevel", (int)TraceLevel.Status); }
            // Values below Status are stored as Status, so Error and Warning can never be set and
            // TraceLog always keeps at least Status messages. The level is stored as its int value
            // and defaults to Status.
            set { SetValue("TracingLevel", (int)((value < TraceLevel.Status) ? TraceLevel.Status : value)); }
        }
    }
}
