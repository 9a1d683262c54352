using IXVEVO.TouchpointAnalyticsClient.API;
using System;

namespace IXVEVO.TouchpointAnalyticsClient.DataClasses.DeviceConsent
{
    public class DeviceConsentDataClass
    {
        public DeviceConsentDataClass(ConsentRecord record) => throw new NotImplementedException();
    }
}
