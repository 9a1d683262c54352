using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace IXVEVO.TouchpointAnalyticsClient.Commons
{
    /// <summary>
    /// A source of events. Its state lives in ProviderStateFolder\&lt;full type name&gt;.dat.
    /// </summary>
    public abstract class Provider
    {
        public virtual string Name => throw new NotImplementedException();

        public abstract List<JObject> Execute();

        public virtual void RefreshState() => throw new NotImplementedException();
    }
}
