/*
 * Serves both as the child process's entry point and as the helpers the tests call. A test usually
 * calls CleanMachine, then RunTask, which starts this same assembly under mono with a stubs folder
 * at the front of PATH and the event log sent to a temp folder. In the child, Main passes the
 * first argument to the matching client task and leaves through the application's exit path.
 * RunTask keeps the child's combined stdout and stderr in the shared static Output, and each call
 * overwrites it. ReadLog then reads the log the child wrote to the data folder.
 */
using IXVEVO.TouchpointAnalyticsClient.Core;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TouchpointAnalyticsClientCore.Code.TouchpointAnalyticsClient.Core;

namespace IXVEVO.TouchpointAnalyticsClient.Tests
{
    /// <summary>
    /// Runs one task of the client in a child process, behind the executable's own checks (which
    /// stop every start here: see the README), the way TouchpointAnalyticsClientMain dispatches it.
    /// </summary>
    public static class TestHost
    {
        /// <summary>
        /// CodeBase is a URI, so LocalPath turns it into a file path that mono can be given to
        /// relaunch this assembly.
        /// </summary>
        public static readonly string TestExe = new Uri(typeof(TestHost).Assembly.CodeBase).LocalPath;
        public static readonly string OutputFolder = Path.GetDirectoryName(TestExe);
        /// <summary>
        /// Goes four directory levels above the output folder, so it only works while the build
        /// output stays at that depth.
        /// </summary>
        public static readonly string StubsFolder = Path.GetFullPath(Path.Combine(OutputFolder, "..", "..", "..", "..", "stubs"));
        /// <summary>
        /// Passed to the child as a local event log store, so events it writes land as files here.
        /// </summary>
        public static readonly string EventLogFolder = Path.Combine(Path.GetTempPath(), "tpac-eventlog");
        public static string DataFolder => TouchpointAnalyticsClientConstants.CommonDataFolderPath;

        public static int Main(string[] args)
        {
            // args[0] names the task, so calling Main with no arguments throws. A name that
            // matches no case goes straight to the exit below.
            string[] rest = args.Skip(1).ToArray();
            switch (args[0])
            {
                case "run":
                    new Program(rest, false, false, false).Run();
                    break;
                case "install":
                    CommandLineStandaloneTasks.Install(rest);
                    break;
                case "uninstall":
                    CommandLineStandaloneTasks.Uninstall();
                    break;
                case "prepare-update":
                    CommandLineStandaloneTasks.PrepareUpdate();
                    break;
                case "finalize-update":
                    CommandLineStandaloneTasks.FinalizeUpdate(rest);
                    break;
                case "farewell":
                    FarewellTask.Begin();
                    break;
                case "set-account":
                    // set-account needs a second argument, because rest[0] throws when it is
                    // missing.
                    CommandLineStandaloneTasks.SetAccountName(rest[0]);
                    break;
            }
            // Every task, and every unmatched name, ends at this exit call.
            TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.SUCCESS, true);
            return 0;
        }

        /// <summary>
        /// Starts "mono tests.exe task args" with the stand-ins on PATH and returns its exit code.
        /// </summary>
        public static string Output;

        public static int RunTask(params string[] args)
        {
            // Each argument is wrapped in double quotes so that an argument containing spaces
            // stays one argument to the child.
            var psi = new ProcessStartInfo("mono", "\"" + TestExe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // The stubs folder comes first, so its executables win over ones with the same name
            // further along PATH.
            psi.EnvironmentVariables["PATH"] = StubsFolder + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            psi.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + EventLogFolder;
            using (Process process = Process.Start(psi))
            {
                // Stdout is read to its end before stderr, so Output holds all of stdout followed
                // by all of stderr, not interleaved.
                Output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// A machine the client has never run on: no data folder, no test switches.
        /// </summary>
        public static void CleanMachine()
        {
            // The existence check is there because Directory.Delete throws on a missing folder.
            // Passing false makes DeleteSubKeyTree skip a missing key.
            if (Directory.Exists(DataFolder))
                Directory.Delete(DataFolder, true);
            Registry.LocalMachine.DeleteSubKeyTree(TestingProperties.REGISTRY_KEY, false);
        }

        /// <summary>
        /// Throws if no task has created the log yet, for example right after CleanMachine.
        /// </summary>
        public static string ReadLog() => File.ReadAllText(Path.Combine(DataFolder, "TouchpointAnalyticsClient.log"));
    }
}
