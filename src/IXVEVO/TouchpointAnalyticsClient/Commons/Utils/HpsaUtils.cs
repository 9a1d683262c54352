using Microsoft.Win32;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class HpsaUtils
    {
        public const string REGISTRY_KEY = @"SOFTWARE\IXVEVO\IXVEVO Support Assistant";

        /// <summary>
        /// True when the support assistant (HPSA) has its key in the 64-bit registry.
        /// </summary>
        public static bool HpsaInstalled
        {
            get
            {
                using (RegistryKey key = RegistryUtils.OpenRegistry(RegistryHive.LocalMachine, RegistryView.Registry64, REGISTRY_KEY))
                    return key != null;
            }
        }
    }
}
