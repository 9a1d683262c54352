/*
 * Collects one event for each installed app whose publisher names the vendor, by walking the
 * subkeys of two uninstall keys in the 64-bit registry view. A key that does not open is skipped.
 * Each matching entry gives an object of four values, wrapped under the event name. ProviderRunner
 * then writes the list with the unit.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace IXVEVO.TouchpointAnalyticsClient.API.Providers.HPApps
{
    /// <summary>
    /// External-APP info: one event per installed app the vendor publishes, read from the
    /// uninstall entries of both registry views.
    /// </summary>
    public class HPAppsProvider : Provider
    {
        /// <summary>
        /// Matched as a substring with case ignored, so a publisher such as "ixvevo Inc." also
        /// counts.
        /// </summary>
        private const string VENDOR = "IXVEVO";
        private const string EVENT_NAME = "ExternalApp";
        private static readonly string[] UNINSTALL_KEYS =
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };
        private static readonly string[] VALUES = { "DisplayName", "DisplayVersion", "Publisher", "InstallDate" };

        /// <summary>
        /// Each event is {"ExternalApp": {"DisplayName", "DisplayVersion", "Publisher", "InstallDate"}}.
        /// </summary>
        public override List<JObject> Execute()
        {
            var events = new List<JObject>();
            foreach (string uninstallKey in UNINSTALL_KEYS)
            {
                // Both paths open in the 64-bit view, where the WOW6432Node path holds the entries
                // of 32-bit programs.
                using (RegistryKey entries = RegistryUtils.OpenRegistry(RegistryHive.LocalMachine, RegistryView.Registry64, uninstallKey))
                {
                    if (entries == null)
                        continue;
                    foreach (string name in entries.GetSubKeyNames())
                    {
                        using (RegistryKey entry = entries.OpenSubKey(name))
                        {
                            // An entry that did not open, or has no string Publisher, is skipped.
                            string publisher = entry?.GetValue("Publisher") as string;
                            if (publisher == null || publisher.IndexOf(VENDOR, StringComparison.OrdinalIgnoreCase) < 0)
                                continue;
                            var app = new JObject();
                            foreach (string value in VALUES)
                                app[value] = entry.GetValue(value)?.ToString();
                            events.Add(new JObject { [EVENT_NAME] = app });
                        }
                    }
                }
            }
            return events;
        }
    }
}
