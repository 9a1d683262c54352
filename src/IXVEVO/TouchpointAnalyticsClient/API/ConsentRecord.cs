using System;

namespace IXVEVO.TouchpointAnalyticsClient.API
{
    public class ConsentRecord
    {
        public static ConsentRecord Load() => throw new NotImplementedException();
    }
}
