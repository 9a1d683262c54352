using System;
using System.IO;
using System.Reflection;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Properties
{
    /// <summary>
    /// Names and paths shared by the client's assemblies. The data folder lives under
    /// CommonApplicationData, the program files beside the executable.
    /// </summary>
    public static class TouchpointAnalyticsClientConstants
    {
        public const string ApplicationName = "IXVEVO Touchpoint Analytics Client";
        public const string ExeName = "TouchpointAnalyticsClient";
        public const string InstallerExeName = "TouchpointAnalyticsClientInstaller.exe";

        public static readonly string ApplicationVersion = typeof(TouchpointAnalyticsClientConstants).Assembly.GetName().Version.ToString();

        public static readonly string ProgramFilesFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "IXVEVO", ApplicationName);

        /// <summary>
        /// GetEntryAssembly can be null when the process was not started from a managed executable,
        /// so the declaring assembly's folder is used then.
        /// </summary>
        public static readonly string BaseExecutablePath = Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? typeof(TouchpointAnalyticsClientConstants).Assembly).Location);

        public static readonly string InstallerPath = Path.Combine(BaseExecutablePath, "Installer");

        /// <summary>
        /// Declared above the paths built from it; static initializers run in textual order, and
        /// moving it below them would pass null to Path.Combine, which throws.
        /// </summary>
        public static readonly string CommonDataFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IXVEVO", ApplicationName);

        public static readonly string DaaSCommonDataFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IXVEVO", "DaaS");

        public static readonly string ProviderExecutionsFilePath = Path.Combine(CommonDataFolderPath, "ProviderExecutions.dat");

        public static readonly string StatusFilePath = Path.Combine(CommonDataFolderPath, "Status.dat");

        public static readonly string ProviderStateFolder = Path.Combine(CommonDataFolderPath, "Provider State");
    }
}
