using System;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils
{
    public static class TaInstallerUtils
    {
        public const string PRODUCT_CODE = "{5E6A8C3B-2F1D-4B7E-9A0C-7D3E1F2B4A68}";
        public const string REGISTRY_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        public static string Deployers => throw new NotImplementedException();
        public static string GetProductcodefromUpgradecode(string upgradeCode) => throw new NotImplementedException();
    }
}
