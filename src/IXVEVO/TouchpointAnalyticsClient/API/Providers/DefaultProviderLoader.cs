using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace IXVEVO.TouchpointAnalyticsClient.API.Providers
{
    /// <summary>
    /// Finds the providers in the assemblies of the Providers folder beside the executable. Only
    /// assemblies the vendor signed are loaded; any other is refused and logged.
    /// </summary>
    public class DefaultProviderLoader
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(DefaultProviderLoader));

        private static readonly string ProvidersFolder = Path.Combine(TouchpointAnalyticsClientConstants.BaseExecutablePath, "Providers");

        /// <summary>
        /// The providers to run.
        /// </summary>
        public List<Provider> LoadClasses() => InternalLoadClasses();

        /// <summary>
        /// One instance of every public, concrete Provider type with a parameterless constructor.
        /// </summary>
        protected virtual List<Provider> InternalLoadClasses()
        {
            var providers = new List<Provider>();
            if (!Directory.Exists(ProvidersFolder))
                return providers;
            foreach (string file in Directory.GetFiles(ProvidersFolder, "*.dll"))
            {
                try
                {
                    Assembly assembly = AssemblyHelper.LoadHPSignedFrom(file);
                    foreach (Type type in assembly.GetExportedTypes())
                    {
                        if (typeof(Provider).IsAssignableFrom(type) && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null)
                            providers.Add((Provider)Activator.CreateInstance(type));
                    }
                }
                catch (Exception e)
                {
                    LOG.Error("Provider assembly refused: " + file + ". " + e.Message);
                }
            }
            return providers;
        }
    }
}
