using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Microsoft.Win32;
using System;
using System.Linq;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils
{
    public static class TaInstallerUtils
    {
        public const string PRODUCT_CODE = "{5E6A8C3B-2F1D-4B7E-9A0C-7D3E1F2B4A68}";
        public const string REGISTRY_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Where the installer records its own settings.
        /// </summary>
        private const string CLIENT_KEY = @"SOFTWARE\IXVEVO\IXVEVO Touchpoint Analytics Client";
        private const string UPGRADE_CODES_KEY = @"SOFTWARE\Classes\Installer\UpgradeCodes";

        /// <summary>
        /// The deployers the installer recorded (value "Deployers" of the client's key); null when
        /// none are recorded.
        /// </summary>
        public static string Deployers
        {
            get
            {
                using (RegistryKey key = RegistryUtils.OpenRegistry(RegistryHive.LocalMachine, RegistryView.Registry64, CLIENT_KEY))
                    return key?.GetValue("Deployers")?.ToString();
            }
        }

        /// <summary>
        /// The product code, e.g. "{...}", of the installed product with this upgrade code, read
        /// from the installer's UpgradeCodes key where both codes are kept packed; null when none
        /// is installed.
        /// </summary>
        public static string GetProductcodefromUpgradecode(string upgradeCode)
        {
            using (RegistryKey key = RegistryUtils.OpenRegistry(RegistryHive.LocalMachine, RegistryView.Registry64, UPGRADE_CODES_KEY + @"\" + PackGuid(upgradeCode)))
            {
                string packedProductCode = key?.GetValueNames().FirstOrDefault(name => name.Length == 32);
                return packedProductCode == null ? null : new Guid(PackGuid(packedProductCode)).ToString("B").ToUpperInvariant();
            }
        }

        /// <summary>
        /// The installer's packed form of a GUID: its first three groups reversed, then each byte's
        /// two hex digits swapped. Packing twice gives the GUID back.
        /// </summary>
        private static string PackGuid(string guid)
        {
            string hex = new Guid(guid).ToString("N").ToUpperInvariant();
            string packed = Reverse(hex.Substring(0, 8)) + Reverse(hex.Substring(8, 4)) + Reverse(hex.Substring(12, 4));
            for (int i = 16; i < 32; i += 2)
                packed += hex[i + 1].ToString() + hex[i];
            return packed;
        }

        private static string Reverse(string text) => new string(text.Reverse().ToArray());
    }
}
