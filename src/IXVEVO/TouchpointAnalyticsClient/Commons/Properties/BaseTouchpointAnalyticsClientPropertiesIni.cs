using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Properties
{
    /// <summary>
    /// The client's identity and install settings, in TouchpointAnalyticsClientProperties.ini.
    /// </summary>
    public class BaseTouchpointAnalyticsClientPropertiesIni
    {
        /// <summary>
        /// Static initializers run in textual order, so INI_PATH must stay above _INI_FILE or the
        /// IniFile gets a null path.
        /// </summary>
        protected static readonly string INI_PATH = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "TouchpointAnalyticsClientProperties.ini");
        protected static readonly IniFile _INI_FILE = new IniFile(INI_PATH);
        private const string SECTION = "General";

        public static string TouchpointAnalyticsClientID
        {
            // Returns null when the key is absent. A setter only stages the whole file, which is
            // written on the next Commit.
            get { return _INI_FILE.GetStringSetting(SECTION, "TouchpointAnalyticsClientID"); }
            set { _INI_FILE.AddSetting(SECTION, "TouchpointAnalyticsClientID", value); }
        }

        public static string Deployers
        {
            get { return _INI_FILE.GetStringSetting(SECTION, "Deployers"); }
            set { _INI_FILE.AddSetting(SECTION, "Deployers", value); }
        }

        public static string AccountName
        {
            get { return _INI_FILE.GetStringSetting(SECTION, "AccountName"); }
            set { _INI_FILE.AddSetting(SECTION, "AccountName", value); }
        }
    }
}
