/*
 * Offers read-only static shortcuts: whether the application is enabled, read from the state INI,
 * and the deployers string, read from the base properties INI.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace IXVEVO.TouchpointAnalyticsClient.Core.Objects
{
    class TouchpointAnalyticsClientProperties : BaseTouchpointAnalyticsClientProperties
    {

        /// <summary>
        /// ApplicationEnabled
        /// </summary>
        public static bool ApplicationEnabled
        {
            get { return TouchpointAnalyticsClientStateIni.ApplicationEnabled; }
        }

        public static string Deployers
        {
            get { return BaseTouchpointAnalyticsClientPropertiesIni.Deployers; }
        }
    }
}
