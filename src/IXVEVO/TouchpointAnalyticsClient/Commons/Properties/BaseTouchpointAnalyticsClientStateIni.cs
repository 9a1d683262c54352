using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Properties
{
    /// <summary>
    /// The client's runtime state, in TouchpointAnalyticsClientState.ini.
    /// </summary>
    public class BaseTouchpointAnalyticsClientStateIni
    {
        protected static readonly string INI_PATH = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "TouchpointAnalyticsClientState.ini");
        protected static readonly IniFile _INI_FILE = new IniFile(INI_PATH);

        /// <summary>
        /// Uploads are allowed until the cloud switches them off.
        /// </summary>
        public static bool TransmissionEnabled
        {
            get { return _INI_FILE.GetBoolSetting("General", "TransmissionEnabled", true); }
            set { _INI_FILE.AddSetting("General", "TransmissionEnabled", value); }
        }
    }
}
