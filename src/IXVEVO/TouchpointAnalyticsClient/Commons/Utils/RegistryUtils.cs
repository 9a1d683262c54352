using Microsoft.Win32;
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class RegistryUtils
    {
        /// <summary>
        /// Opens a key read-only in the given view; null when it is missing or cannot be opened.
        /// </summary>
        public static RegistryKey OpenRegistry(RegistryHive hive, RegistryView view, string key)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                    return baseKey.OpenSubKey(key);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
