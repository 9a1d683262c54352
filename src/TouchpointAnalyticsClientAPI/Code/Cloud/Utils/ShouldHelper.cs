using System;

namespace TouchpointAnalyticsClientAPI.Code.Cloud.Utils
{
    public static class ShouldHelper
    {
        public static bool ShouldCollect() => throw new NotImplementedException();
    }
}
