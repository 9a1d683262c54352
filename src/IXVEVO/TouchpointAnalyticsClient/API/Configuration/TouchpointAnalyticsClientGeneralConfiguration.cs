using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace IXVEVO.TouchpointAnalyticsClient.API.Configuration
{
    /// <summary>
    /// Settings an administrator gives the client on its command line.
    /// </summary>
    public static class TouchpointAnalyticsClientGeneralConfiguration
    {
        /// <summary>
        /// The customer account the device reports under, kept in the properties INI file.
        /// </summary>
        public static string AccountName
        {
            get { return BaseTouchpointAnalyticsClientPropertiesIni.AccountName; }
            set { BaseTouchpointAnalyticsClientPropertiesIni.AccountName = value; }
        }
    }
}
