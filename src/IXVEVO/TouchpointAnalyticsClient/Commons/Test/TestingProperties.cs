using Microsoft.Win32;
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Test
{
    /// <summary>
    /// Test switches read once from HKLM\SOFTWARE\IXVEVO\IXVEVO Touchpoint Analytics Client\Testing.
    /// Without the key every switch keeps its production value.
    /// </summary>
    public class TestingProperties
    {
        public const string REGISTRY_KEY = @"SOFTWARE\IXVEVO\IXVEVO Touchpoint Analytics Client\Testing";

        /// <summary>
        /// Read once per process, so registry changes take effect only in a new process.
        /// </summary>
        private static readonly Lazy<TestingProperties> _instance = new Lazy<TestingProperties>(() => new TestingProperties());
        public static TestingProperties Instance => _instance.Value;

        public bool TestMode { get; }
        public bool TestEnableCoreCriticalCrash { get; }
        public int? MaxJsonSize { get; }
        public int? MaxConcurrentThreads { get; }
        public bool JsonRetention { get; }
        public bool ProviderRefreshEnabled { get; } = true;
        public bool ProviderFrequencyFilteringEnabled { get; } = true;

        private TestingProperties()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY))
                {
                    // Without the key, the property initializers above stay in force: refresh and
                    // frequency filtering on, everything else off.
                    if (key == null)
                        return;
                    TestMode = ReadBool(key, "TestMode", false);
                    TestEnableCoreCriticalCrash = ReadBool(key, "TestEnableCoreCriticalCrash", false);
                    MaxJsonSize = ReadInt(key, "MaxJsonSize");
                    MaxConcurrentThreads = ReadInt(key, "MaxConcurrentThreads");
                    JsonRetention = ReadBool(key, "JsonRetention", false);
                    ProviderRefreshEnabled = ReadBool(key, "ProviderRefreshEnabled", true);
                    ProviderFrequencyFilteringEnabled = ReadBool(key, "ProviderFrequencyFilteringEnabled", true);
                }
            }
            catch (Exception)
            {
                // Unreadable settings leave the production values.
            }
        }

        private static bool ReadBool(RegistryKey key, string name, bool defaultValue)
        {
            object value = key.GetValue(name);
            if (value == null)
                return defaultValue;
            string text = value.ToString();
            // Any present value other than "1" or "true", such as "yes" or 0, reads as false, even
            // where the default is true.
            return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        private static int? ReadInt(RegistryKey key, string name)
        {
            int result;
            object value = key.GetValue(name);
            // Text that is not an integer gives null, the same as an absent value.
            return value != null && int.TryParse(value.ToString(), out result) ? result : (int?)null;
        }
    }
}
