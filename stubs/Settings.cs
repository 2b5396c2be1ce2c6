// Replacement for the maker's settings framework (LorlaVel.VSFramework.Configuration), which no
// registry serves: a settings class's named values, kept in one XML file per settings class in
// the user's application-data folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace LorlaVel.VSFramework.Configuration
{
    public enum Level
    {
        ApplicationSettings
    }

    public abstract class Settings
    {
        readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        readonly Level _level;

        protected Settings(Level level)
        {
            _level = level;
        }

        string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorlaVel", _level.ToString(), GetType().Name + ".xml"); }
        }

        public void Load()
        {
            if (File.Exists(FilePath))
            {
                foreach (var value in XElement.Load(FilePath).Elements("Value"))
                {
                    _values[(string)value.Attribute("name")] = value.Value;
                }
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            new XElement("Settings", _values.Select(v => new XElement("Value", new XAttribute("name", v.Key), v.Value))).Save(FilePath);
        }

        /// <summary>
        /// The stored value converted to the default's type, or the default when none is stored.
        /// </summary>
        public object GetValue(string name, object defaultValue)
        {
            string value;
            if (!_values.TryGetValue(name, out value))
            {
                return defaultValue;
            }
            return defaultValue == null ? value : Convert.ChangeType(value, defaultValue.GetType(), CultureInfo.InvariantCulture);
        }

        public void SetValue(string name, object value)
        {
            _values[name] = Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
