/*
 * Turns the configuration string into ProviderConfiguration objects. Each regex match is one
 * provider block. Its Configuration and Value captures are read in pairs by index, and each
 * comma-separated value becomes an INCLUDE rule, or an EXCLUDE rule when it starts with ^.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Core.Objects;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace IXVEVO.TouchpointAnalyticsClient.Core.Providers {
    public class ProviderConfigurationParser {
        /// <summary>
        /// The grammar is Name={Key={v1,^v2},Key2={v3}}. Names, keys and values are word characters
        /// only, so spaces break a match, and text outside blocks is skipped without notice. The
        /// lazy outer quantifier makes each match cover exactly one provider block.
        /// </summary>
        private const string CONFIGURATION_REGEX_PATTERN = "(?:(?<Provider>\\w+)={(?:,?(?<Configuration>\\w+)={(?<Value>(?:,?\\^?[\\w]+)+)})+?})+?";
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ProviderConfigurationParser));

        public List<ProviderConfiguration> Parse(string configurationString) {
            List<ProviderConfiguration> configurations = new List<ProviderConfiguration>();
            // Null or empty input yields an empty list, which GetProvidersToBeRemoved treats as
            // nothing to remove.
            if (string.IsNullOrEmpty(configurationString)) {
                LOG.Info("No configuration was informed");
                return configurations;
            }

            Regex regex = new Regex(CONFIGURATION_REGEX_PATTERN);
            MatchCollection providerMatchCollection = regex.Matches(configurationString);
            foreach (Match providerMatch in providerMatchCollection) {
                Dictionary<string, List<ProviderConfigurationRule>> configurationRules = new Dictionary<string, List<ProviderConfigurationRule>>();
                ProviderConfiguration providerConfiguration = new ProviderConfiguration() {
                    ProviderName = providerMatch.Groups["Provider"].Value.Trim(),
                    Configurations = configurationRules
                };

                Group configurationGroup = providerMatch.Groups["Configuration"];
                Group values = providerMatch.Groups["Value"];

                // Within one match each Configuration capture is followed by its Value capture, so
                // index i pairs them; e.g. Foo={Country={US,^CN}} gives Country with the rules US
                // and NOT CN.
                for (int configurationIterator = 0; configurationIterator < configurationGroup.Captures.Count; configurationIterator++) {
                    string configurationKey = configurationGroup.Captures[configurationIterator].Value.Trim();

                    string[] valueNames = values.Captures[configurationIterator].Value.Split(',');
                    List<ProviderConfigurationRule> rules = new List<ProviderConfigurationRule>();
                    foreach (string valueName in valueNames) {
                        ProviderConfigurationRule.RuleMode ruleMode = ProviderConfigurationRule.RuleMode.INCLUDE;

                        string valueNameToParse = valueName.Trim();
                        if (valueNameToParse.StartsWith("^")) {
                            ruleMode = ProviderConfigurationRule.RuleMode.EXCLUDE;
                            valueNameToParse = valueNameToParse.Remove(0, 1);
                        }

                        rules.Add(new ProviderConfigurationRule() { Mode = ruleMode, Value = valueNameToParse });
                    }
                    // When a key repeats within one block, only its last value list is kept.
                    configurationRules[configurationKey] = rules;
                }
                configurations.Add(providerConfiguration);
            } 
            return configurations;
        }
    }
}
