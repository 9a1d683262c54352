/*
 * Decides whether one value passes a rule: INCLUDE requires exact, case-sensitive equality and
 * EXCLUDE requires inequality.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Core.Providers {
    public class ProviderConfigurationRule {
        public enum RuleMode { INCLUDE, EXCLUDE }

        public RuleMode Mode { get; set; }
        public string Value { get; set; }

        public bool Matches(string valueToCheckAgainst) {
            if(Mode == RuleMode.INCLUDE) {
                return Value == valueToCheckAgainst;
            } else if(Mode == RuleMode.EXCLUDE) {
                return Value != valueToCheckAgainst;
            } else {
                // Reached only for mode values outside the two named ones.
                return false;
            }
        }
    }
}
