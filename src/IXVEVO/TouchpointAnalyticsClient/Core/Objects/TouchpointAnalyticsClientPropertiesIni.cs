/*
 * Gives core code the inherited INI path and a way to reset the shared properties INI file.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace IXVEVO.TouchpointAnalyticsClient.Core.Objects
{
    internal class TouchpointAnalyticsClientPropertiesIni : BaseTouchpointAnalyticsClientPropertiesIni
    {
        internal static string BackingFile
        {
            get { return INI_PATH; }
        }

        internal static void Reset()
        {
            _INI_FILE.Reset();
        }
    }
}
