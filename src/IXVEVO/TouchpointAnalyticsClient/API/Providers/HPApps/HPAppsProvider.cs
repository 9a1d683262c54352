using IXVEVO.TouchpointAnalyticsClient.Commons;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace IXVEVO.TouchpointAnalyticsClient.API.Providers.HPApps
{
    public class HPAppsProvider : Provider
    {
        public override List<JObject> Execute() => throw new NotImplementedException();
    }
}
