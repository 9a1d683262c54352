using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using log4net;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Service
{
    /// <summary>
    /// Installs, removes, starts and stops the client's Windows service through the Service
    /// Control Manager's command line, sc.exe in the System folder. A failing command throws.
    /// </summary>
    public static class ServiceManager
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ServiceManager));

        public const string SERVICE_NAME = "TouchpointAnalyticsService";
        public const string DISPLAY_NAME = "IXVEVO Touchpoint Analytics Client Service";

        public static bool IsInstalled() => Sc(out _, "query", SERVICE_NAME) == 0;

        public static bool IsRunning() => Sc(out string output, "query", SERVICE_NAME) == 0 && output.Contains("RUNNING");

        /// <summary>
        /// Registers the service to start automatically, running the client's executable.
        /// </summary>
        public static void Install()
        {
            string binary = Path.Combine(TouchpointAnalyticsClientConstants.BaseExecutablePath, TouchpointAnalyticsClientConstants.ExeName + ".exe");
            Run("create", SERVICE_NAME, "binPath=", "\"" + binary + "\"", "start=", "auto", "DisplayName=", DISPLAY_NAME);
        }

        /// <summary>
        /// Stops a running service first: the Service Control Manager only marks a running
        /// service for deletion, and it stays installed until it stops.
        /// </summary>
        public static void Uninstall()
        {
            if (IsRunning())
                Stop();
            Run("delete", SERVICE_NAME);
        }

        public static void Start(string[] args) => Run(new[] { "start", SERVICE_NAME }.Concat(args ?? new string[0]).ToArray());

        public static void Stop() => Run("stop", SERVICE_NAME);

        private static void Run(params string[] args)
        {
            if (Sc(out string output, args) != 0)
                throw new InvalidOperationException("sc.exe " + args[0] + " failed: " + output.Trim());
        }

        private static int Sc(out string output, params string[] args)
        {
            var psInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "sc.exe"),
                Arguments = string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(psInfo))
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                LOG.DebugFormat("sc.exe {0} {1} returned {2}", args[0], SERVICE_NAME, process.ExitCode);
                return process.ExitCode;
            }
        }
    }
}
