/*
 * Wraps the state INI file and exposes its path, a reset and the ApplicationEnabled flag.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace IXVEVO.TouchpointAnalyticsClient.Core.Objects
{
    public class TouchpointAnalyticsClientStateIni : BaseTouchpointAnalyticsClientStateIni
    {
        private const string APPLICATION_ENABLED = "ApplicationEnabled";
        internal static string BackingFile
        {
            get { return INI_PATH; }
        }

        internal static void Reset()
        {
            _INI_FILE.Reset();
        }

        /// <summary>
        /// Application enabled
        /// </summary>
        public static bool ApplicationEnabled
        {
            // Stored under the General section; a missing entry reads as true, so the application
            // counts as enabled by default.
            get { return _INI_FILE.GetBoolSetting("General", APPLICATION_ENABLED, true); }
            set { _INI_FILE.AddSetting("General", APPLICATION_ENABLED, value); }
        }
    }
}
