using Microsoft.Win32;
using System;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper;

namespace IXVEVO.TouchpointAnalyticsClient.API
{
    /// <summary>
    /// The user's answer to the data collection consent, as recorded in the registry (see
    /// HPPrivacyHelper.CONSENT_KEY).
    /// </summary>
    public class ConsentRecord
    {
        public bool Accepted { get; private set; }
        public string Version { get; private set; }
        public string Date { get; private set; }

        /// <summary>
        /// Null when no consent has been recorded.
        /// </summary>
        public static ConsentRecord Load()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(HPPrivacyHelper.CONSENT_KEY))
            {
                object accepted = key?.GetValue("Accepted");
                if (accepted == null)
                    return null;
                return new ConsentRecord
                {
                    Accepted = Convert.ToInt32(accepted) != 0,
                    Version = key.GetValue("Version") as string,
                    Date = key.GetValue("Date") as string
                };
            }
        }
    }
}
