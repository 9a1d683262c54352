using IXVEVO.TouchpointAnalyticsClient.API;

namespace IXVEVO.TouchpointAnalyticsClient.DataClasses.DeviceConsent
{
    /// <summary>
    /// The DeviceConsent event (7.51): the consent record as the cloud receives it.
    /// </summary>
    public class DeviceConsentDataClass
    {
        public bool Accepted { get; }
        public string Version { get; }
        public string Date { get; }

        public DeviceConsentDataClass(ConsentRecord record)
        {
            Accepted = record.Accepted;
            Version = record.Version;
            Date = record.Date;
        }
    }
}
