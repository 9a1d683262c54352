using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// The device a payload comes from.
    /// </summary>
    public class Unit
    {
        public string DeviceId { get; set; }
        public string AccountName { get; set; }
        public string ClientVersion { get; set; }
        public string OsVersion { get; set; }
        public string CountryCode { get; set; }

        /// <summary>
        /// Describes this device. Its id is made on first use and kept in the properties INI file.
        /// </summary>
        public static Unit CreateDefault()
        {
            string deviceId = BaseTouchpointAnalyticsClientPropertiesIni.TouchpointAnalyticsClientID;
            if (string.IsNullOrEmpty(deviceId))
            {
                deviceId = Guid.NewGuid().ToString();
                BaseTouchpointAnalyticsClientPropertiesIni.TouchpointAnalyticsClientID = deviceId;
            }
            return new Unit
            {
                DeviceId = deviceId,
                AccountName = BaseTouchpointAnalyticsClientPropertiesIni.AccountName,
                ClientVersion = TouchpointAnalyticsClientConstants.ApplicationVersion,
                OsVersion = Environment.OSVersion.VersionString,
                CountryCode = GeoHelper.GetCountryCode()
            };
        }
    }
}
