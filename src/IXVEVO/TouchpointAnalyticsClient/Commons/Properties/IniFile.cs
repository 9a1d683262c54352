using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Properties
{
    /// <summary>
    /// An INI file held in memory; every change is staged through FileVersioning, so it lands with
    /// the next Commit.
    /// </summary>
    public class IniFile
    {
        private readonly string _path;
        private readonly object _lock = new object();
        /// <summary>
        /// Null until the first access through Sections, which loads the file once. Reset replaces
        /// it without reading the file.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> _sections;

        public IniFile(string path)
        {
            _path = path;
        }

        public string GetStringSetting(string section, string key, string defaultValue = null)
        {
            lock (_lock)
            {
                Dictionary<string, string> values;
                string value;
                // A missing section or key gives defaultValue, but a present "key=" gives an empty
                // string.
                return Sections.TryGetValue(section, out values) && values.TryGetValue(key, out value) ? value : defaultValue;
            }
        }

        public bool GetBoolSetting(string section, string key, bool defaultValue)
        {
            bool result;
            // Only text bool.TryParse accepts, such as "true" or "False" in any case, counts; "1"
            // or an empty value falls back to defaultValue.
            return bool.TryParse(GetStringSetting(section, key), out result) ? result : defaultValue;
        }

        public void AddSetting(string section, string key, object value)
        {
            lock (_lock)
            {
                Dictionary<string, string> values;
                if (!Sections.TryGetValue(section, out values))
                    Sections[section] = values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // A null value is stored as an empty string, so it reads back as "" rather than as
                // the default.
                values[key] = Convert.ToString(value);
                // The whole file text is staged on every change; the last staged text before
                // Commit is what gets written.
                Stage();
            }
        }

        /// <summary>
        /// Drops every setting; the file is left empty on the next Commit.
        /// </summary>
        public void Reset()
        {
            lock (_lock)
            {
                _sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
                Stage();
            }
        }

        private Dictionary<string, Dictionary<string, string>> Sections
        {
            get
            {
                if (_sections == null)
                    _sections = Load();
                return _sections;
            }
        }

        private Dictionary<string, Dictionary<string, string>> Load()
        {
            var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(_path))
                return sections;
            Dictionary<string, string> current = null;
            foreach (string rawLine in File.ReadAllLines(_path))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    string name = line.Substring(1, line.Length - 2);
                    // A repeated section header merges into the earlier section instead of
                    // replacing it.
                    if (!sections.TryGetValue(name, out current))
                        sections[name] = current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
                else if (current != null && line.Contains("="))
                {
                    int separator = line.IndexOf('=');
                    // Split at the first '=', so "a=b=c" gives key "a" and value "b=c"; a repeated
                    // key keeps its last value.
                    current[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                }
            }
            return sections;
        }

        private void Stage()
        {
            var text = new StringBuilder();
            // Reads the field directly: both callers hold the lock and have already set _sections,
            // through Sections or in Reset.
            foreach (var section in _sections)
            {
                text.AppendLine("[" + section.Key + "]");
                foreach (var pair in section.Value)
                    text.AppendLine(pair.Key + "=" + pair.Value);
            }
            FileVersioning.Instance.SetString(new FileInfo(_path), text.ToString());
        }
    }
}
