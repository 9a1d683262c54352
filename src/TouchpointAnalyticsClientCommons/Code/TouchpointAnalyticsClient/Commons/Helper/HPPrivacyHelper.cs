using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using log4net;
using Microsoft.Win32;
using System;
using System.IO;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper
{
    /// <summary>
    /// Honours the user's consent record, kept under HKLM\CONSENT_KEY: "Accepted" (DWORD 1 or 0),
    /// "Version" and "Date" of the consent text the user answered.
    /// </summary>
    public static class HPPrivacyHelper
    {
        public const string CONSENT_KEY = @"SOFTWARE\IXVEVO\IXVEVO Touchpoint Analytics Client\Consent";
        private static readonly ILog LOG = LogManager.GetLogger(typeof(HPPrivacyHelper));

        /// <summary>
        /// Once the user has withdrawn consent, the device's data the client still holds (History,
        /// the JSON files and what waits in retry-later) is removed. Without a record nothing changes.
        /// </summary>
        public static void HandleAppRemoval()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(CONSENT_KEY))
            {
                object accepted = key?.GetValue("Accepted");
                if (accepted == null || Convert.ToInt32(accepted) != 0)
                    return;
            }
            LOG.Warn("Consent withdrawn: removing the device data the client holds");
            foreach (string folder in new[] { "History", "JSON Files", "Transfer Interface" })
            {
                string path = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, folder);
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
            }
        }
    }
}
