using System;
using LorlaVel.VSFramework.Configuration;

namespace LorlaVel.POSConnector.Core
{
    /// <summary>
    /// Where and as which device the connector reaches the Director, kept at the
    /// application-settings level.
    /// </summary>
    public class ConnectorSettings : Settings
    {
        private static ConnectorSettings _instance = null;

        public ConnectorSettings()
            : base(Level.ApplicationSettings)
        {
        }

        /// <summary>
        /// The instance is created and loaded on first access. Later reads return that same
        /// instance without reloading.
        /// </summary>
        public static ConnectorSettings Current
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new ConnectorSettings();
                    _instance.Load();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Whether the Director's default URL is used rather than CustomUrl; true by default.
        /// </summary>
        public bool UseDefaultUrl
        {
            get { return (bool)GetValue("UseDefaultUrl", true); }
            set { SetValue("UseDefaultUrl", value); }
        }

        /// <summary>
        /// The Director's base URL, without a trailing slash.
        /// </summary>
        public String CustomUrl
        {
            get { return (String)GetValue("CustomUrl", ""); }
            set { SetValue("CustomUrl", value); }
        }

        public String DeviceKey
        {
            get { return (String)GetValue("DeviceKey", ""); }
            set { SetValue("DeviceKey", value); }
        }

        public String DevicePassword
        {
            get { return (String)GetValue("DevicePassword", ""); }
            set { SetValue("DevicePassword", value); }
        }
    }
}
