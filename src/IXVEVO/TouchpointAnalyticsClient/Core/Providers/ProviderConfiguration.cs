/*
 * Holds the parsed rules for one provider, keyed by dimension such as Country or Platform, and
 * renders them for debug logging.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Core.Objects;
using log4net;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace IXVEVO.TouchpointAnalyticsClient.Core.Providers {
    public class ProviderConfiguration {
        public const string CONFIGURATION_COUNTRY = "Country";
        public const string CONFIGURATION_PLATFORM = "Platform";
        public string ProviderName { get;set;}
        public Dictionary<string, List<ProviderConfigurationRule>> Configurations;
        /// <summary>
        /// Produces the name in brackets, then one line per key in which EXCLUDE rules get a NOT
        /// prefix, e.g. [Foo] followed by " * Country = US, NOT CN".
        /// </summary>
        public override string ToString() {
            string outputString = "[" + ProviderName + "]";
            foreach(KeyValuePair<string, List<ProviderConfigurationRule>> config in Configurations) {
                outputString += "\n * " + config.Key + " = " + string.Join(", ", config.Value.ConvertAll<string>(rule => (rule.Mode == ProviderConfigurationRule.RuleMode.EXCLUDE ? "NOT " : "") + rule.Value).ToArray());
            }

            return outputString;
        }
    }
}
