using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.Commons
{
    /// <summary>
    /// A source of events. Its state lives in ProviderStateFolder\&lt;full type name&gt;.dat.
    /// </summary>
    public abstract class Provider
    {
        /// <summary>
        /// The short name used in the configuration keys providers.&lt;Name&gt;.*: the type name
        /// without its "Provider" suffix, e.g. "HPApps" for HPAppsProvider.
        /// </summary>
        public virtual string Name
        {
            get
            {
                string name = GetType().Name;
                return name.EndsWith("Provider") && name.Length > "Provider".Length ? name.Substring(0, name.Length - "Provider".Length) : name;
            }
        }

        /// <summary>
        /// Collects this provider's events.
        /// </summary>
        public abstract List<JObject> Execute();

        /// <summary>
        /// Drops the saved state, so the next run starts from scratch.
        /// </summary>
        public virtual void RefreshState()
        {
            FileSystemUtils.DeleteFile(Path.Combine(TouchpointAnalyticsClientConstants.ProviderStateFolder, GetType().FullName + ".dat"));
        }
    }
}
