using System;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper
{
    public static class HPPrivacyHelper
    {
        public static void HandleAppRemoval() => throw new NotImplementedException();
    }
}
