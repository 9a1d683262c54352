using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// When each provider last ran and last refreshed its state, kept as JSON (UTC times) in the
    /// provider executions file. A frequency is a number of hours, e.g. "24" for daily, "0.5" for
    /// every half hour, "0" for every run; a provider never seen is always due.
    /// Only the runs recorded by this instance are saved (a skipped provider is recorded again with
    /// its earlier time), so a provider no longer run is forgotten; earlier refreshes are kept.
    /// </summary>
    public class LastExecutionUtils
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(LastExecutionUtils));

        private class ExecutionsFile
        {
            public Dictionary<string, DateTime> Executions = new Dictionary<string, DateTime>();
            public Dictionary<string, DateTime> Refreshes = new Dictionary<string, DateTime>();
        }

        private readonly ExecutionsFile _previous = new ExecutionsFile();
        private readonly ExecutionsFile _current = new ExecutionsFile();

        public LastExecutionUtils()
        {
            try
            {
                if (File.Exists(TouchpointAnalyticsClientConstants.ProviderExecutionsFilePath))
                    _previous = JsonConvert.DeserializeObject<ExecutionsFile>(File.ReadAllText(TouchpointAnalyticsClientConstants.ProviderExecutionsFilePath)) ?? _previous;
            }
            catch (Exception e)
            {
                LOG.Warn("Provider executions unreadable, every provider is due: " + e.Message);
            }
            foreach (var refresh in _previous.Refreshes)
                _current.Refreshes[refresh.Key] = refresh.Value;
        }

        /// <summary>
        /// How many runs and refreshes this instance has recorded.
        /// </summary>
        public int NrProvidersImpacted { get; private set; }

        public bool ShouldRefresh(string providerName, string frequency) => IsDue(_previous.Refreshes, providerName, frequency);

        public bool ShouldExecute(string providerName, string frequency) => IsDue(_previous.Executions, providerName, frequency);

        public void FinishedProviderRefresh(Provider provider)
        {
            _current.Refreshes[provider.Name] = DateTime.UtcNow;
            NrProvidersImpacted++;
        }

        public void FinishedProviderRun(Provider provider) => FinishedProviderRun(provider, DateTime.UtcNow);

        public void FinishedProviderRun(Provider provider, DateTime when)
        {
            _current.Executions[provider.Name] = when;
            NrProvidersImpacted++;
        }

        public DateTime? LastExecutionFromProvider(string providerName)
        {
            DateTime when;
            return _previous.Executions.TryGetValue(providerName, out when) ? when : (DateTime?)null;
        }

        /// <summary>
        /// Stages the file through FileVersioning; it lands with the next Commit.
        /// </summary>
        public void SaveExecutedProviders()
        {
            FileVersioning.Instance.SetString(new FileInfo(TouchpointAnalyticsClientConstants.ProviderExecutionsFilePath), JsonConvert.SerializeObject(_current, Formatting.Indented));
        }

        private static bool IsDue(Dictionary<string, DateTime> last, string providerName, string frequency)
        {
            DateTime when;
            return !last.TryGetValue(providerName, out when)
                || DateTime.UtcNow - when.ToUniversalTime() >= TimeSpan.FromHours(double.Parse(frequency, CultureInfo.InvariantCulture));
        }
    }
}
