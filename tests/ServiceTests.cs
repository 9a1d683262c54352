/*
 * Drives the install, uninstall, prepare-update, finalize-update and run tasks through
 * TestHost.RunTask and checks their effects through files in the temp folder. ScState holds one
 * line per service as name|state|binary|args|, TaskState one line per scheduled task as
 * name|state, and EngineRecord one line per command the engine process received on its pipe. Reset
 * clears those files, the HPSA registry key and the event log folder before each test. Processes
 * with a given name are made by copying /bin/sleep under that name, so the tests can check which
 * ones a task ends.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Service;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TouchpointAnalyticsClientCore.Code.TouchpointAnalyticsClient.Core.HEPCommunication;
using Xunit;

namespace IXVEVO.TouchpointAnalyticsClient.Tests
{
    /// <summary>
    /// The service and update tasks, with the sc.exe, schtasks.exe and Harmony Engine stand-ins.
    /// </summary>
    public class ServiceTests
    {
        private static readonly string Temp = Path.GetTempPath();
        private static readonly string ScState = Path.Combine(Temp, "tpac-sc-services");
        private static readonly string TaskState = Path.Combine(Temp, "tpac-schtasks");
        private static readonly string EngineRecord = Path.Combine(Temp, "tpac-engine-record");
        /// <summary>
        /// The pipe the engine process listens on; the tasks' Suspend and Resume commands arrive on
        /// it and are recorded as PipeName:Command:.
        /// </summary>
        private const string PipeName = "5E6A8C3B-2F1D-4B7E-9A0C-7D3E1F2B4A68";
        private const string V3Task = "Velvito-Calmelix\\IXVEVO Active Health\\IXVEVO Active Health Scan";
        /// <summary>
        /// Quoted, because the service line records the binary path in quotes.
        /// </summary>
        private static readonly string Binary = "\"" + Path.Combine(TestHost.OutputFolder, "TouchpointAnalyticsClient.exe") + "\"";

        [Fact]
        public void InstallTwiceLeavesOneRunningServiceStartedWithTheArguments()
        {
            Reset();
            Ok("install", "a", "b");
            // A second install must not add a second service line; the arguments are joined with a
            // space.
            Ok("install", "a", "b");

            Assert.Equal(new[] { Service("RUNNING", "a b") }, File.ReadAllLines(ScState));
        }

        [Fact]
        public void UninstallEndsOtherClientsAndRemovesTheServiceAndTheDataFolder()
        {
            Reset();
            Ok("install");
            // A separate process with the client's executable name; uninstall must end it within
            // five seconds.
            Process otherClient = StartNamed(TouchpointAnalyticsClientConstants.ExeName);

            Ok("uninstall");

            Assert.Empty(File.ReadAllLines(ScState));
            Assert.False(Directory.Exists(TestHost.DataFolder));
            Assert.True(otherClient.WaitForExit(5000));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void PrepareUpdateSuspendsAListeningEngineAndStopsTheService(bool engineListening)
        {
            Reset();
            Ok("install");

            // With no listening engine, engine is null, which using accepts; prepare-update must
            // still succeed, record nothing and stop the service.
            using (Process engine = engineListening ? StartEngine() : null)
            {
                Ok("prepare-update");
                engine?.Kill();
            }

            Assert.Equal(engineListening ? new[] { PipeName + ":Suspend:" } : new string[0], ReadRecord());
            Assert.Equal(new[] { Service("STOPPED", "") }, File.ReadAllLines(ScState));
        }

        [Theory]
        [InlineData("ACK", true)]
        [InlineData("Error", false)]
        [InlineData("Unknown", false)]
        public void SuspendSucceedsOnlyWhenTheEngineAcknowledges(string reply, bool expected)
        {
            // A pipe of its own: the helper of an earlier case reconnects to its pipe and could take this server.
            string pipe = PipeName + "-" + reply;
            // Allows one server instance; the task plays the engine: it waits for the connection,
            // sends the Connection greeting, reads one request line and answers with the given
            // reply.
            using (var server = new NamedPipeServerStream(pipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                Task.Run(() =>
                {
                    server.WaitForConnection();
                    var writer = new StreamWriter(server) { AutoFlush = true };
                    writer.WriteLine(pipe + ":Connection:");
                    new StreamReader(server).ReadLine();
                    writer.WriteLine(pipe + ":" + reply + ":");
                });
                var helper = new HEPHelper();

                Assert.True(helper.Connect(pipe));
                // Connect succeeds on the greeting; SuspendMonitoring returns true only when the
                // reply is ACK.
                Assert.Equal(expected, helper.SuspendMonitoring());
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void FinalizeUpdateEndsGpuHelpersDropsTheInfoFileStartsTheServiceAndResumesTheEngine(bool logJsonOnUpdate)
        {
            Reset();
            // The service starts in the STOPPED state, so the RUNNING line afterwards comes from
            // finalize-update.
            File.WriteAllText(ScState, Service("STOPPED", "") + "\n");
            Directory.CreateDirectory(TestHost.DataFolder);
            File.WriteAllText(GraphicsManufacturerHelper.FilePath, "{\"vendor\":\"acme-graphics\"}");
            string config = File.ReadAllText(Path.Combine(TestHost.OutputFolder, "TouchpointAnalyticsClientConfiguration.json"));
            // This Replace relies on the shipped file containing "LogJsonOnUpdate": false with
            // exactly one space; the flag decides whether the GPU info file's JSON reaches the
            // event logs.
            File.WriteAllText(Path.Combine(TestHost.DataFolder, "TouchpointAnalyticsClientConfiguration.json"),
                config.Replace("\"LogJsonOnUpdate\": false", "\"LogJsonOnUpdate\": " + logJsonOnUpdate.ToString().ToLower()));
            Process gpuHelper = StartNamed(GPUProcessInfoHandler.GPU_PROCESS_NAME);

            using (Process engine = StartEngine())
            {
                Ok("finalize-update", "x", "y");
                engine.Kill();
            }

            Assert.True(gpuHelper.WaitForExit(5000));
            Assert.False(File.Exists(GraphicsManufacturerHelper.FilePath));
            // The folder may not exist, since Reset deletes it, so a missing folder counts as "not
            // logged".
            Assert.Equal(logJsonOnUpdate, Directory.Exists(TestHost.EventLogFolder) &&
                Directory.GetFiles(TestHost.EventLogFolder, "*", SearchOption.AllDirectories).Any(f => File.ReadAllText(f).Contains("acme-graphics")));
            // The service must run again with the new arguments, and the engine must receive
            // exactly one Resume.
            Assert.Equal(new[] { Service("RUNNING", "x y") }, File.ReadAllLines(ScState));
            Assert.Equal(new[] { PipeName + ":Resume:" }, ReadRecord());
        }

        /// <summary>
        /// With HPSA the "(HPSA)" task is disabled first; the plain one only when that fails.
        /// </summary>
        [Theory]
        [InlineData(false, true, "Disabled", "Ready")]
        [InlineData(true, true, "Ready", "Disabled")]
        [InlineData(true, false, "Disabled", null)]
        public void RunDisablesTheV3Task(bool hpsaInstalled, bool hpsaTaskHeld, string plainState, string hpsaState)
        {
            Reset();
            if (hpsaInstalled)
                Registry.LocalMachine.CreateSubKey(HpsaUtils.REGISTRY_KEY).Dispose();
            File.WriteAllText(TaskState, V3Task + "|Ready\n" + (hpsaTaskHeld ? V3Task + " (HPSA)|Ready\n" : ""));

            Ok("run");

            // Take drops the HPSA line when that task was never seeded; e.g. HPSA installed but no
            // HPSA task gives the single line V3Task|Disabled.
            var expected = new[] { V3Task + "|" + plainState, V3Task + " (HPSA)|" + hpsaState }.Take(hpsaTaskHeld ? 2 : 1);
            Assert.Equal(expected, File.ReadAllLines(TaskState));
        }

        [Fact]
        public void RunEndsOnlyTheGpuHelpersItStarted()
        {
            Reset();
            // A GPU helper that the run did not start; it must survive the run.
            Process notOurs = StartNamed(GPUProcessInfoHandler.GPU_PROCESS_NAME);
            // bash starts a GPU helper, then becomes the client's run (exec keeps its process id),
            // so the helper is a child of the run.
            var psi = new ProcessStartInfo("bash", "-c '\"$0\" 30 & exec mono \"$1\" run' \"" + notOurs.StartInfo.FileName + "\" \"" + TestHost.TestExe + "\"")
            {
                UseShellExecute = false
            };
            // Prepending StubsFolder makes the run find the stub tools before the system ones.
            psi.EnvironmentVariables["PATH"] = TestHost.StubsFolder + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            using (Process run = Process.Start(psi))
                run.WaitForExit();

            // Waits up to 50 × 100 ms, five seconds, for the run's own helper to go away.
            for (int i = 0; i < 50 && Process.GetProcessesByName(GPUProcessInfoHandler.GPU_PROCESS_NAME).Length > 1; i++)
                Thread.Sleep(100);
            Assert.Equal(new[] { notOurs.Id }, Process.GetProcessesByName(GPUProcessInfoHandler.GPU_PROCESS_NAME).Select(p => p.Id));
            notOurs.Kill();
        }

        private static void Reset()
        {
            TestHost.CleanMachine();
            Registry.LocalMachine.DeleteSubKeyTree(HpsaUtils.REGISTRY_KEY, false);
            foreach (string file in new[] { ScState, TaskState, EngineRecord })
                File.Delete(file);
            if (Directory.Exists(TestHost.EventLogFolder))
                Directory.Delete(TestHost.EventLogFolder, true);
        }

        private static void Ok(params string[] task)
        {
            int rc = TestHost.RunTask(task);
            Assert.True(rc == 0, TestHost.Output);
        }

        /// <summary>
        /// E.g. Service("RUNNING", "a b") gives
        /// SERVICE_NAME|RUNNING|"&lt;output&gt;/TouchpointAnalyticsClient.exe"|a b|, matching one
        /// ScState line.
        /// </summary>
        private static string Service(string state, string args) => ServiceManager.SERVICE_NAME + "|" + state + "|" + Binary + "|" + args + "|";

        /// <summary>
        /// A missing record file reads as no commands received.
        /// </summary>
        private static string[] ReadRecord() => File.Exists(EngineRecord) ? File.ReadAllLines(EngineRecord) : new string[0];

        private static Process StartEngine() =>
            Process.Start("mono", "\"" + Path.Combine(TestHost.OutputFolder, "HarmonyEngine.exe") + "\" " + PipeName + " \"" + EngineRecord + "\" 30");

        /// <summary>
        /// Starts a process of the given name: a copy of sleep.
        /// </summary>
        private static Process StartNamed(string name)
        {
            // The copy is made once and reused; UseShellExecute is false so that
            // StartInfo.FileName stays the copy's path, which the GPU test passes to bash.
            string copy = Path.Combine(Temp, name);
            if (!File.Exists(copy))
                File.Copy("/bin/sleep", copy);
            return Process.Start(new ProcessStartInfo(copy, "30") { UseShellExecute = false });
        }
    }
}
