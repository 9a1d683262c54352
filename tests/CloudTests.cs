/*
 * Runs the client's tasks against a local HTTP server, CloudService.exe started under mono, and
 * judges each run by its exit code, its log, the state ini, the event-log files and what the
 * server stored. The constructor clears the machine, the consent key, the uninstall entries, the
 * upload store and the event-log folder, so no test sees another's leftovers. Dispose kills any
 * server still running and drops the consent key. StartCloud must return before a run that should
 * reach the cloud, because it blocks until the server reports that it is listening.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TouchpointAnalyticsClientAPI.Code.Cloud.Utils;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper;
using Xunit;

namespace IXVEVO.TouchpointAnalyticsClient.Tests
{
    public class CloudTests : IDisposable
    {
        /// <summary>
        /// The server writes each uploaded body here under the upload's own name, so the tests
        /// compare this folder file by file with the JSON files.
        /// </summary>
        private static readonly string Store = Path.Combine(Path.GetTempPath(), "tpac-cloud-store");
        private static string Json => Path.Combine(TestHost.DataFolder, "JSON Files");
        private static string RetryLater => Path.Combine(TestHost.DataFolder, "Transfer Interface", "retry-later");
        private static string History => Path.Combine(TestHost.DataFolder, "History");
        /// <summary>
        /// Null whenever no server runs, which is how StopCloud tells that there is nothing to
        /// kill.
        /// </summary>
        private Process _cloud;

        public CloudTests()
        {
            TestHost.CleanMachine();
            // With false, DeleteSubKeyTree does not throw when the key is already absent.
            Registry.LocalMachine.DeleteSubKeyTree(HPPrivacyHelper.CONSENT_KEY, false);
            Registry.LocalMachine.DeleteSubKeyTree(CollectionTests.UNINSTALL, false);
            if (Directory.Exists(Store))
                Directory.Delete(Store, true);
            // Removing the event-log folder lets UploadSkipped see only entries written during
            // this test.
            if (Directory.Exists(TestHost.EventLogFolder))
                Directory.Delete(TestHost.EventLogFolder, true);
        }

        public void Dispose()
        {
            StopCloud();
            Registry.LocalMachine.DeleteSubKeyTree(HPPrivacyHelper.CONSENT_KEY, false);
        }

        /// <summary>
        /// Starts the cloud stand-in on the default configuration's address and waits until it listens.
        /// </summary>
        private void StartCloud(string level = "NoIntervention", string config = null)
        {
            string exe = Path.Combine(TestHost.OutputFolder, "CloudService.exe");
            // --seconds 120 ends the server even if Kill is never reached, and --config is added
            // only when a blob is given, so without it GET /configuration answers 404.
            string args = $"\"{exe}\" --port 47880 --level {level} --store \"{Store}\" --seconds 120" + (config == null ? "" : $" --config \"{config}\"");
            _cloud = Process.Start(new ProcessStartInfo("mono", args) { UseShellExecute = false, RedirectStandardOutput = true });
            // The server prints this line only after its listener has started, so requests sent
            // after this point are accepted; any other first line fails the test.
            Assert.Equal("Listening", _cloud.StandardOutput.ReadLine());
        }

        private void StopCloud()
        {
            // Kill is skipped for a process that has already exited, since calling it then throws;
            // WaitForExit still reaps the process in both cases.
            if (_cloud != null && !_cloud.HasExited)
                _cloud.Kill();
            _cloud?.WaitForExit();
            _cloud = null;
        }

        private static void SeedConsent(int accepted)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(HPPrivacyHelper.CONSENT_KEY))
            {
                // An int is stored as a DWORD, which HandleAppRemoval reads through
                // Convert.ToInt32: 0 means consent was withdrawn, and any other number means it
                // was accepted.
                key.SetValue("Accepted", accepted);
                key.SetValue("Version", "3.1");
                key.SetValue("Date", "2026-12-01");
            }
        }

        private static string StateIni => File.ReadAllText(Path.Combine(TestHost.DataFolder, "TouchpointAnalyticsClientState.ini"));

        /// <summary>
        /// False when the folder does not exist; true once any file under it holds "ShouldCollect:
        /// False".
        /// </summary>
        private static bool UploadSkipped => Directory.Exists(TestHost.EventLogFolder)
            && Directory.EnumerateFiles(TestHost.EventLogFolder, "*", SearchOption.AllDirectories).Any(f => File.ReadAllText(f).Contains("ShouldCollect: False"));

        /// <summary>
        /// A null level starts no server, so authentication fails and the run still exits 0;
        /// APP_DISABLED and REMOVE_CLIENT end the first run with 997 or 998, and every later run
        /// with 2.
        /// </summary>
        [Theory]
        [InlineData("NoIntervention", 0, 0)]
        [InlineData("TRANSMISSION_DISABLED", 0, 0)]
        [InlineData("APP_DISABLED", 997, 2)]
        [InlineData("REMOVE_CLIENT", 998, 2)]
        [InlineData(null, 0, 0)]
        public void RunObeysTheCloudsControlLevel(string level, int firstRc, int nextRc)
        {
            if (level != null)
                StartCloud(level);

            int rc = TestHost.RunTask("run");
            // 997 & 0xFF = 229 and 998 & 0xFF = 230, so those rows expect 229 and 230, while 0
            // stays 0.
            Assert.True(rc == (firstRc & 0xFF), TestHost.Output); // Linux keeps an exit code's low 8 bits
            Assert.True(TestHost.ReadLog().Contains("ShouldCollect:") == (firstRc == 0), TestHost.ReadLog()); // the run went on
            if (level == null)
                Assert.Contains("Error while execution the cloud manager authentication process", TestHost.ReadLog());
            // The first run stores ApplicationEnabled=False in the state ini, and this is what
            // makes the second run return 2.
            if (firstRc != 0)
                Assert.Contains("ApplicationEnabled=False", StateIni);
            // Of all the rows, only TRANSMISSION_DISABLED makes ShouldCollect return false, which
            // the event log records.
            Assert.Equal(level == "TRANSMISSION_DISABLED", UploadSkipped);
            if (level == "TRANSMISSION_DISABLED")
                Assert.Contains("TransmissionEnabled=False", StateIni);

            Assert.Equal(nextRc, TestHost.RunTask("run"));
        }

        [Fact]
        public void WithdrawnConsentRemovesTheDevicesDataAndSkipsCollection()
        {
            // With Accepted 0, HandleAppRemoval deletes History and the whole Transfer Interface
            // folder, which holds retry-later.
            SeedConsent(0);
            Directory.CreateDirectory(History);
            File.WriteAllText(Path.Combine(History, "old.json"), "sent before");
            Directory.CreateDirectory(RetryLater);
            File.WriteAllText(Path.Combine(RetryLater, "waiting.json"), "not sent yet");
            StartCloud();

            // The run still exits 0, even though collection is skipped.
            Assert.True(TestHost.RunTask("run") == 0, TestHost.Output);

            Assert.False(Directory.Exists(History));
            Assert.False(Directory.Exists(RetryLater));
            Assert.True(UploadSkipped);
        }

        [Theory]
        [InlineData(null, true)]
        [InlineData(1, true)]
        [InlineData(0, false)]
        public void CollectionFollowsTheConsentRecord(int? accepted, bool collect)
        {
            if (accepted != null)
                SeedConsent(accepted.Value);
            // ShouldCollect checks TransmissionEnabled in the state ini before the consent record,
            // so this holds only while the cleaned state leaves transmission enabled.
            Assert.Equal(collect, ShouldHelper.ShouldCollect());
        }

        [Fact]
        public void UploadKeepsHistoryQueuesWhatFailedAndTakesANewerConfiguration()
        {
            // One seeded app gives each run a JSON file, and RetainJson keeps those files in JSON
            // Files so they can be compared.
            CollectionTests.SeedApp(CollectionTests.UNINSTALL, "IXVEVO Support Assistant", "IXVEVO");
            CollectionTests.RetainJson();
            string configFile = Path.Combine(TestHost.DataFolder, TaConfigurationFile.FILE_NAME);
            var config = JObject.Parse(File.ReadAllText(Path.Combine(TestHost.OutputFolder, TaConfigurationFile.FILE_NAME)));
            // Raising version by one makes the server's blob newer than the configuration the
            // client already holds.
            config["version"] = (int)config["version"] + 1;
            string blob = config.ToString();
            string blobFile = Path.Combine(Path.GetTempPath(), "tpac-cloud-config.json");
            File.WriteAllText(blobFile, blob);

            // Cloud down: the collected file waits, encrypted, in retry-later.
            Assert.True(TestHost.RunTask("run") == 0, TestHost.Output);
            // Assert.Single checks that the run wrote exactly one file, and returns that file.
            string first = Assert.Single(Directory.GetFiles(Json));
            // The copy in retry-later has the same name but differs in content; History checks its
            // decryption below.
            Assert.NotEqual(File.ReadAllText(first), File.ReadAllText(Path.Combine(RetryLater, Path.GetFileName(first))));

            StartCloud(config: blobFile);
            Assert.True(TestHost.RunTask("run") == 0, TestHost.Output);

            string[] files = Directory.GetFiles(Json);
            // Two files: the one queued by the failed run and the one collected now.
            Assert.Equal(2, files.Length);
            // Both name lists are sorted, so the order in which the two folders list their files
            // does not matter.
            Assert.Equal(files.Select(Path.GetFileName).OrderBy(n => n), Directory.GetFiles(Store).Select(Path.GetFileName).OrderBy(n => n));
            foreach (string file in files)
            {
                string name = Path.GetFileName(file);
                Assert.Equal(File.ReadAllText(file), File.ReadAllText(Path.Combine(Store, name)));
                // History keeps an encrypted copy, which must decrypt to exactly the uploaded
                // text.
                Assert.Equal(File.ReadAllText(file), CryptoUtils.DecryptString(File.ReadAllText(Path.Combine(History, name))));
            }
            Assert.Empty(Directory.GetFiles(RetryLater));
            // Exact equality shows that the client saved the blob as it received it.
            Assert.Equal(blob, File.ReadAllText(configFile));

            // The next run finds the configuration matching its hash and keeps it.
            Assert.True(TestHost.RunTask("run") == 0, TestHost.Output);
            // The configuration matches its hash, so this run logs nothing about tampering.
            Assert.DoesNotContain("tampered", TestHost.ReadLog());
            Assert.Equal(blob, File.ReadAllText(configFile));
        }

        [Theory]
        [InlineData(true, "{'7.51':{'Accepted':true,'Version':'3.1','Date':'2026-12-01'}}")]
        [InlineData(false, "{}")]
        public void FarewellDeliversTheConsentRecord(bool recorded, string consentEvent)
        {
            if (recorded)
                SeedConsent(1);
            Directory.CreateDirectory(Json);
            // An older file left in JSON Files must be uploaded as well, after which the whole
            // folder is removed.
            File.WriteAllText(Path.Combine(Json, "DeviceConsent_older.json"), "{\"events\":[{}]}");
            StartCloud();

            Assert.True(TestHost.RunTask("farewell") == 0, TestHost.Output);

            Assert.False(Directory.Exists(Json));
            Assert.True(File.Exists(Path.Combine(Store, "DeviceConsent_older.json")));
            // Every stored file except the older one is the farewell payload, and Single requires
            // that there is exactly one.
            JObject payload = JObject.Parse(File.ReadAllText(Directory.GetFiles(Store).Single(f => !f.EndsWith("older.json"))));
            Assert.NotNull((string)payload["unit"]["DeviceId"]);
            // With Accepted 1 seeded, the single event is 7.51 carrying the seeded values; without
            // a record it is an empty object.
            Assert.True(JToken.DeepEquals(JObject.Parse(consentEvent), payload["events"].Single()));
        }
    }
}
