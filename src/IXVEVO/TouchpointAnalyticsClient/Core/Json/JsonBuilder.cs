/*
 * Builds the provider run for the core client and returns the files it produces. The constructor
 * ties a ProviderRunner to a CoreProviderLoader and registers this object as its unit transformer.
 * It then applies an optional concurrency limit in test mode and an optional cap on history-file
 * size from configuration. GetFilesForProviders is the entry point: it first clears the system
 * provider's saved state when the recorded deployers have changed, and only then runs the
 * providers.
 */
using IXVEVO.TouchpointAnalyticsClient.API.DataGeneration;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Core.Objects;
using IXVEVO.TouchpointAnalyticsClient.Core.Providers;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Core.Json
{
    internal class JsonBuilder : IUnitTransformer
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(JsonBuilder));

        private ProviderRunner _providerRunner;

        public JsonBuilder()
        {
            _providerRunner = new ProviderRunner(new CoreProviderLoader()) {
                UnitTransformer = this
            };
            // The concurrency override applies only when test mode is on and a thread count is
            // set; otherwise the runner keeps its own default.
            if (TestingProperties.Instance.TestMode)
            {
                if (TestingProperties.Instance.MaxConcurrentThreads.HasValue)
                {
                    _providerRunner.MaxConcurrentProviders = TestingProperties.Instance.MaxConcurrentThreads.Value;
                }
            }
            int maxHistoryFileSize = 0;
            float? maxHistoryFileSizeMB = TaConfigurationFile.Instance.ReadFloat("general.maxHistoryFileSizeMB");
            if (maxHistoryFileSizeMB.HasValue)
            {
                // Converts megabytes to bytes and drops the fraction, e.g. 1.5 gives 1.5 × 1048576
                // = 1572864.
                maxHistoryFileSize = (int)Math.Floor(maxHistoryFileSizeMB.Value * 1024f * 1024f);
            }
            // A missing setting leaves 0, and a zero or negative result also leaves the runner's
            // default in place.
            if (maxHistoryFileSize > 0)
            {
                _providerRunner.MaxHistoryFileSize = maxHistoryFileSize;
            }
        }

        internal List<FileInfo> GetFilesForProviders()
        {
            ResetState();
            return _providerRunner.Run();
        }

        private void ResetState()
        {
            try
            {
                // The stored value is compared with the current one; any difference, including one
                // side being null, triggers a reset.
                string oldDeployers = TouchpointAnalyticsClientProperties.Deployers;
                string newDeployers = TaInstallerUtils.Deployers;
                LOG.Debug("Deployers: Old -> " + oldDeployers + " | New -> " + newDeployers);
                if (oldDeployers != newDeployers)
                {
                    LOG.Info("Resetting state...");
                    string systemStateFile = Path.Combine(TouchpointAnalyticsClientConstants.ProviderStateFolder, "IXVEVO.TouchpointAnalyticsClient.Providers.System.SystemProvider.dat");
                    if (File.Exists(systemStateFile))
                    {
                        LOG.Info("Resetting system state...");
                        File.Delete(systemStateFile);
                        LOG.Info("Reset!");
                    }
                    // Storing the new value makes the next call see equal strings and skip the
                    // reset.
                    TouchpointAnalyticsClientPropertiesIni.Deployers = newDeployers;
                }
                else
                {
                    LOG.Info("Not resetting state.");
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, so a failed reset does not stop the provider run that
                // follows.
                LOG.Error("Exception while resetting state", ex);
            }
        }

        public void Transform(Unit unit)
        {
        }
    }
}
