using Microsoft.Win32;
using System;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils
{
    public static class TaInstallerUtils
    {
        public const string PRODUCT_CODE = "{5E6A8C3B-2F1D-4B7E-9A0C-7D3E1F2B4A68}";
        public const string REGISTRY_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// The deployers the installer records: value "Deployers" of
        /// HKLM\SOFTWARE\IXVEVO\IXVEVO Touchpoint Analytics Client; null when absent.
        /// </summary>
        public static string Deployers
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\IXVEVO\IXVEVO Touchpoint Analytics Client"))
                    return key?.GetValue("Deployers")?.ToString();
            }
        }
        public static string GetProductcodefromUpgradecode(string upgradeCode) => throw new NotImplementedException();
    }
}
