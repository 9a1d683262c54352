using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class HpsaUtils
    {
        public static bool HpsaInstalled => throw new NotImplementedException();
    }
}
