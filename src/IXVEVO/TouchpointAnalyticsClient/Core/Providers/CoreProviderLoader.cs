/*
 * Loads the provider list and trims it to the providers that should run now. InternalLoadClasses
 * takes the base loader's list and first lets due providers refresh their state. It then removes
 * providers excluded by country or platform rules, providers without a configured frequency and
 * providers that are not yet due. Last, it appends one extra provider that none of these checks
 * touch. Refresh and filtering share one LastExecutionUtils instance, which holds the refresh and
 * run history and is saved during each phase. Each phase catches its own exceptions, so a failure
 * leaves the list as far as it got and loading continues.
 */
using IXVEVO.TouchpointAnalyticsClient.API.Providers;
using IXVEVO.TouchpointAnalyticsClient.API.Providers.HPApps;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace IXVEVO.TouchpointAnalyticsClient.Core.Providers {
    public class CoreProviderLoader : DefaultProviderLoader {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(CoreProviderLoader));
        /// <summary>
        /// Holds the refresh and run history that decides whether a provider is due;
        /// SaveExecutedProviders persists it.
        /// </summary>
        private readonly LastExecutionUtils _lastExecutions = new LastExecutionUtils();
        private const string _className = "CoreProviderLoader";

        protected override List<Commons.Provider> InternalLoadClasses() {
            // A null base result becomes an empty list, so refresh and filtering are skipped and
            // only the extra provider can be returned.
            List<Commons.Provider> providers = base.InternalLoadClasses() ?? new List<Commons.Provider>();
            if (providers.Count > 0) {
                RefreshProviders(providers);
                FilterProviders(providers);
            }

            // This provider is added after filtering, so country, platform and frequency rules
            // never remove it; if its constructor throws, it is left out.
            HPAppsProvider provider = AppendHPAppsProvider();
            if (provider != null) providers.Add(provider); 
            return providers;
        }

       
        private HPAppsProvider AppendHPAppsProvider()
        {
                HPAppsProvider provider = null;
                try
                {
                    provider = new HPAppsProvider();
                }
                catch (Exception e)
                {
                    LOG.Warn(string.Format("Error while getting External-APP info.\nException : {0}", e));
                }

         return provider;
        }

        private void RefreshProviders(List<Commons.Provider> providers) {
            StringBuilder errors = new StringBuilder();

            try {
                // Refreshing happens only when this testing switch is on, and for a given provider
                // only when a refreshFrequency setting exists and the history says a refresh is
                // due.
                if (TestingProperties.Instance.ProviderRefreshEnabled) {
                    foreach (Commons.Provider provider in providers ?? Enumerable.Empty<Commons.Provider>()) {
                        try {
                            string frequency = TaConfigurationFile.Instance.ReadString("providers." + provider.Name + ".refreshFrequency");

                            if (string.IsNullOrEmpty(frequency)) {
                                continue;
                            }

                            if (!_lastExecutions.ShouldRefresh(provider.Name, frequency)) {
                                continue;
                            }

                            provider.RefreshState();
                            // This step is skipped when RefreshState throws, so a failed refresh
                            // is not recorded as done.
                            _lastExecutions.FinishedProviderRefresh(provider);
                        } catch (Exception e) {
                            string errorMsg = "Error while Refresh '" + provider?.Name + "provider'." + "Error : " + e.Message;
                            // Per-provider failures are collected and logged here, but the
                            // collected text reaches the event log only together with a failure of
                            // the whole method.
                            errors.Append(errorMsg);
                            errors.AppendLine();
                            LOG.Info(errorMsg);
                        }
                    }
                    // The history is saved only when at least one refresh was recorded.
                    if(_lastExecutions.NrProvidersImpacted > 0) {
                        _lastExecutions.SaveExecutedProviders();
                    }
                }
            } catch(Exception e) {
                string exception = "Error while CoreProviderLoader::RefreshProviders." + "Error : " + e.Message;
                if(!String.IsNullOrEmpty(exception)) {
                    errors.AppendLine();
                    errors.Append(exception);
                }
                LogErrorInEventViewer(errors.ToString(), WindowsEventCodes.LogSearchForProviderErrors);
                LOG.Info(exception);
            }
        }

        private void FilterProviders(List<Commons.Provider> providers) {
            try {
                if (TestingProperties.Instance.ProviderFrequencyFilteringEnabled) {
                    // Every filtering pass increments the stored run counter; here the value is
                    // only logged.
                    int executionCounter = ReadAndUpdateExecutionCount();
                    LOG.InfoFormat("Execution #{0}, checking which providers to skip...", executionCounter);

                    string providerConfigurationsJson = TaConfigurationFile.Instance.ReadString("providers.generalConfiguration.configurationString");

                    string countryCode = GeoHelper.GetCountryCode();
                    // The platform is the baseboard product name read through WMI, and it is
                    // matched against Platform rules.
                    string platform = WmiUtils.GetSingleWmiValue<string>("root\\cimv2:Win32_BaseBoard", "Product");

                    // A null result counts as no removals; removal goes by exact provider name, so
                    // every entry with that name is removed.
                    foreach(string providerToBeRemoved in GetProvidersToBeRemoved(providerConfigurationsJson, countryCode, platform) ?? Enumerable.Empty<string>()) {
                        if(!string.IsNullOrEmpty(providerToBeRemoved)) {
                            providers.RemoveAll(provider => provider.Name.Equals(providerToBeRemoved));
                        }
                    }

                    //check the provider's own configuration file
                    providers.RemoveAll(provider => {
                        // Returning true removes the provider: a missing frequency setting removes
                        // it and writes a warning event; otherwise it is removed exactly when it
                        // is not due.
                        string frequency = TaConfigurationFile.Instance.ReadString(string.Format("providers.{0}.frequency", provider.Name));
                        if (string.IsNullOrEmpty(frequency)) {
                            string msg = string.Format("Provider {0} not present in the configuration file, skipping...", provider.Name);
                            LOG.Info(msg);
                            EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Warning, WindowsEventCodes.ProviderTerminatedDueToMissingFrequencyInConfigurationFile);
                            return true;
                        }

                        bool shouldExecute = _lastExecutions.ShouldExecute(provider.Name, frequency);

                        if (shouldExecute)
                        {
                            // A due provider is recorded through FinishedProviderRun here, during
                            // filtering, ahead of the run itself.
                            _lastExecutions.FinishedProviderRun(provider);
                        }
                        else
                        {
                            // A provider that is not due has its existing last-run time recorded
                            // again, unchanged, when one is known; a provider with no history is
                            // not recorded.
                            DateTime? lastExecutionOfProvider = _lastExecutions.LastExecutionFromProvider(provider.Name);
                            if (lastExecutionOfProvider.HasValue)
                            {
                                _lastExecutions.FinishedProviderRun(provider, lastExecutionOfProvider.Value);
                            }
                        }

                        return !shouldExecute;
                    });
                    _lastExecutions.SaveExecutedProviders();
                }
            } catch(Exception e) {
                string exception = "Error while CoreProviderLoader::FilterProviders." + "Error : " + e.Message;
                // A failure here ends filtering; providers removed before it stay removed and the
                // rest are kept.
                LogErrorInEventViewer(exception, WindowsEventCodes.FilterProvidersCatchErrors);
                LOG.Info(exception);
            }

        }

        /// <summary>
        /// Returns the names of providers whose rules exclude this unit. An absent rule key puts no
        /// limit on that dimension; a present key keeps the provider only if at least one of its
        /// rules matches. Because an EXCLUDE rule matches every other value, the mixed list US,^CN
        /// keeps a unit in DE (the ^CN rule matches), while Country={^US} alone removes a unit in
        /// US. The continue after a country removal skips the platform check, so the same
        /// configuration does not add a name twice.
        /// </summary>
        public List<string> GetProvidersToBeRemoved(string providerConfigurationsJson, string countryCode, string platform) {
            List<string> providersToBeRemoved = new List<string>();
            ProviderConfigurationParser parser = new ProviderConfigurationParser();
            List<ProviderConfiguration> providerConfigurations = parser.Parse(providerConfigurationsJson);

            foreach (ProviderConfiguration providerConfiguration in providerConfigurations) {

                LOG.Debug("Provider configuration found:\n" + providerConfiguration.ToString());
                List<ProviderConfigurationRule> rules;
                if (providerConfiguration.Configurations.TryGetValue(ProviderConfiguration.CONFIGURATION_COUNTRY, out rules)) {
                    if (!rules.Exists(rule => rule.Matches(countryCode))) {
                        LOG.InfoFormat("Removing provider {0} due to country rules existing, but there's no rule that matches the unit's country {1}", providerConfiguration.ProviderName, countryCode);
                        providersToBeRemoved.Add(providerConfiguration.ProviderName);
                        continue;
                    }
                }

                if (providerConfiguration.Configurations.TryGetValue(ProviderConfiguration.CONFIGURATION_PLATFORM, out rules)) {
                    if (!rules.Exists(rule => rule.Matches(platform))) {
                        LOG.InfoFormat("Removing provider {0} due to platform rules existing, but there's no rule that matches the unit's platform {1}", providerConfiguration.ProviderName, platform);
                        providersToBeRemoved.Add(providerConfiguration.ProviderName);
                    }
                }
            }

            return providersToBeRemoved;
        }

        /// <summary>
        /// Reads the counter from the first line of the status file, adds one and passes the new
        /// value to FileVersioning.AppendString in the finally block, so it is written even when
        /// reading fails. A missing file, an empty line or unparsable text counts as 0 and gives 1;
        /// a stored 41 gives 42. Negative values and Int32.MaxValue reset to 0, which keeps the
        /// increment from overflowing.
        /// </summary>
        private int ReadAndUpdateExecutionCount() {
            int executionCounter = 0;
            FileInfo providerRunCounterFile = new FileInfo(TouchpointAnalyticsClientConstants.StatusFilePath);
            try
            {
                if (providerRunCounterFile.Exists)
                {
                    string fileValue = FileSystemUtils.ReadLineWithPermission(providerRunCounterFile);
                    if(!String.IsNullOrEmpty(fileValue))
                    {

                        if (Int32.TryParse(fileValue, out executionCounter))
                        {
                            if (executionCounter >= Int32.MaxValue || executionCounter < 0)
                            {
                                executionCounter = 0;
                            }
                        }
                        else
                        {
                            executionCounter = 0;
                        }
                    }
                    
                }
            }
            catch(IOException e)
            {
                LOG.Warn("IOException in file '" + providerRunCounterFile?.FullName + "'.\nException : " + e.Message);
            }catch(Exception e)
            {
                LOG.Warn("Exception in file '" + providerRunCounterFile?.FullName + "'.\nException : " + e.Message);
            }
            finally
            {
                // The increment happens inside this call, so the value returned is the value
                // written.
                FileVersioning.Instance.AppendString(providerRunCounterFile, Convert.ToString(executionCounter += 1));
            }
            return executionCounter;
        }

        /// <summary>
        /// Writes the message to the Windows event log as an Information entry tagged with this
        /// class's name.
        /// </summary>
        private void LogErrorInEventViewer(string message, WindowsEventCodes eventCodes)
        {
            EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Information, eventCodes, _className, EventLogEntryType.Information, "HPTADiag", "IXVEVO Analytics");
        }
    }
}
