using IXVEVO.TouchpointAnalyticsClient.API;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using log4net;

namespace TouchpointAnalyticsClientAPI.Code.Cloud.Utils
{
    public static class ShouldHelper
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ShouldHelper));

        /// <summary>
        /// Collecting is pointless once the cloud has disabled transmission, and not allowed when
        /// the user has declined consent. Without a consent record the client collects.
        /// </summary>
        public static bool ShouldCollect()
        {
            if (!BaseTouchpointAnalyticsClientStateIni.TransmissionEnabled)
            {
                LOG.Info("Transmission is disabled");
                return false;
            }
            ConsentRecord record = ConsentRecord.Load();
            if (record != null && !record.Accepted)
            {
                LOG.Info("Consent declined");
                return false;
            }
            return true;
        }
    }
}
