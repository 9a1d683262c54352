using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Configuration
{
    /// <summary>
    /// The JSON configuration file in the data folder, read by dotted keys such as
    /// "providers.System.frequency". A missing file is restored from the default copy shipped
    /// beside the executable.
    /// </summary>
    public class TaConfigurationFile
    {
        public const string FILE_NAME = "TouchpointAnalyticsClientConfiguration.json";
        private static readonly ILog LOG = LogManager.GetLogger(typeof(TaConfigurationFile));
        private static readonly Lazy<TaConfigurationFile> _instance = new Lazy<TaConfigurationFile>(() => new TaConfigurationFile());
        public static TaConfigurationFile Instance => _instance.Value;

        private JObject _content;

        public FileInfo BackingFile { get; } = new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, FILE_NAME));

        private TaConfigurationFile() { }

        /// <summary>
        /// Reads the file again, restoring the default copy when it is missing; throws
        /// FileNotFoundException when neither is there.
        /// </summary>
        public void RefreshFile()
        {
            BackingFile.Refresh();
            if (!BackingFile.Exists && !CopyConfigFromInstallPath())
                throw new FileNotFoundException("No configuration file and no default copy to restore", BackingFile.FullName);
            _content = JObject.Parse(File.ReadAllText(BackingFile.FullName));
        }

        /// <summary>
        /// Replaces the local file with the default copy beside the executable and records its
        /// hash. Returns false when that copy is missing.
        /// </summary>
        public bool CopyConfigFromInstallPath()
        {
            var defaultFile = new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.BaseExecutablePath, FILE_NAME));
            if (!defaultFile.Exists)
            {
                LOG.Warn("Default configuration file not found: " + defaultFile.FullName);
                return false;
            }
            Directory.CreateDirectory(BackingFile.DirectoryName);
            defaultFile.CopyTo(BackingFile.FullName, true);
            HashStore.Instance.Update(BackingFile.FullName);
            HashStore.Instance.Persist();
            BackingFile.Refresh();
            _content = JObject.Parse(File.ReadAllText(BackingFile.FullName));
            return true;
        }

        /// <summary>
        /// Takes a configuration received from the cloud; the file is replaced, and its hash
        /// recorded, on the next FileVersioning Commit.
        /// </summary>
        public void Replace(string json)
        {
            _content = JObject.Parse(json);
            FileVersioning.Instance.SetString(BackingFile, json);
        }

        public string ReadString(string key)
        {
            if (_content == null)
                RefreshFile();
            JToken token = _content.SelectToken(key);
            return token == null || token.Type == JTokenType.Null ? null : token.ToString();
        }

        public bool? ReadBool(string key)
        {
            bool value;
            return bool.TryParse(ReadString(key), out value) ? value : (bool?)null;
        }

        public float? ReadFloat(string key)
        {
            float value;
            return float.TryParse(ReadString(key), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : (float?)null;
        }
    }
}
