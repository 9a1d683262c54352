/*
 * Tests collection both end to end and in process. Full runs go through TestHost after uninstall
 * entries are seeded in both registry views. In-process tests call CoreProviderLoader's refresh
 * and filter steps, its country and platform removal rules, and ProviderRunner's concurrency cap.
 * The small Provider classes at the top give the loader and the runner known behaviour: returning
 * nothing, throwing, or sleeping while counting overlap. The constructor calls Dispose first to
 * clear leftovers, then turns on JSON retention so that each run's files stay on disk for
 * inspection.
 */
using IXVEVO.TouchpointAnalyticsClient.API.DataGeneration;
using IXVEVO.TouchpointAnalyticsClient.API.Providers;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using IXVEVO.TouchpointAnalyticsClient.Core.Providers;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace IXVEVO.TouchpointAnalyticsClient.Tests
{
    /// <summary>
    /// The refresh and filter test expects these classes to report the Names Due, Later, Unlisted
    /// and Elsewhere, matching keys in its configuration.
    /// </summary>
    public class DueProvider : Provider { public override List<JObject> Execute() => null; }
    public class LaterProvider : Provider { public override List<JObject> Execute() => null; }
    public class UnlistedProvider : Provider { public override List<JObject> Execute() => null; }
    public class ElsewhereProvider : Provider { public override List<JObject> Execute() => null; }
    /// <summary>
    /// Shows that a provider which throws adds no events and does not stop the others.
    /// </summary>
    public class FailingProvider : Provider { public override List<JObject> Execute() => throw new InvalidOperationException(); }
    public class SlowProvider : Provider
    {
        /// <summary>
        /// _running counts the calls currently inside Execute; MostAtOnce keeps the highest count
        /// seen, and nothing in this file resets it.
        /// </summary>
        static int _running;
        public static int MostAtOnce;
        public override List<JObject> Execute()
        {
            int running = Interlocked.Increment(ref _running);
            // The lock makes reading and raising the maximum one step; otherwise two threads could
            // both read an old maximum and the smaller value could win.
            lock (typeof(SlowProvider))
                MostAtOnce = Math.Max(MostAtOnce, running);
            // The 200 ms sleep keeps calls overlapping, so a cap on concurrency shows up in
            // MostAtOnce.
            Thread.Sleep(200);
            Interlocked.Decrement(ref _running);
            // One event per call, so five SlowProviders give five events.
            return new List<JObject> { new JObject { ["slow"] = 1 } };
        }
    }
    class ListLoader : DefaultProviderLoader
    {
        /// <summary>
        /// Five SlowProviders and one FailingProvider, in place of the providers the base loader
        /// would load.
        /// </summary>
        protected override List<Provider> InternalLoadClasses() =>
            Enumerable.Range(0, 5).Select(i => (Provider)new SlowProvider()).Append(new FailingProvider()).ToList();
    }

    public class CollectionTests : IDisposable
    {
        /// <summary>
        /// Internal because CloudTests also seeds and deletes this key.
        /// </summary>
        internal const string UNINSTALL = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// The uninstall key of the 32-bit registry view, so apps are seen from both views.
        /// </summary>
        const string UNINSTALL32 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
        const string CLIENT_KEY = @"SOFTWARE\IXVEVO\IXVEVO Touchpoint Analytics Client";
        static readonly string JsonFolder = Path.Combine(TestHost.DataFolder, "JSON Files");
        static readonly string ProvidersFolder = Path.Combine(TestHost.OutputFolder, "Providers");

        public CollectionTests()
        {
            Dispose();
            RetainJson();
        }

        /// <summary>
        /// Test switch: a run keeps the JSON files it wrote.
        /// </summary>
        internal static void RetainJson()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(TestingProperties.REGISTRY_KEY))
                key.SetValue("JsonRetention", 1);
        }

        public void Dispose()
        {
            TestHost.CleanMachine();
            Registry.LocalMachine.DeleteSubKeyTree(UNINSTALL, false);
            Registry.LocalMachine.DeleteSubKeyTree(UNINSTALL32, false);
            // Opened writable; the key may be missing, and DeleteValue with false does not throw
            // when the value is absent.
            using (var key = Registry.LocalMachine.OpenSubKey(CLIENT_KEY, true))
                key?.DeleteValue("Deployers", false);
            if (Directory.Exists(ProvidersFolder))
                Directory.Delete(ProvidersFolder, true);
        }

        internal static void SeedApp(string uninstallKey, string name, string publisher)
        {
            using (var entry = Registry.LocalMachine.CreateSubKey(uninstallKey + "\\" + name))
            {
                entry.SetValue("DisplayName", name);
                entry.SetValue("DisplayVersion", "1.0");
                entry.SetValue("Publisher", publisher);
                // Flush writes the entry before the client, a separate process, reads the
                // registry.
                entry.Flush();
            }
        }

        static void WriteConfiguration(string json)
        {
            Directory.CreateDirectory(TestHost.DataFolder);
            // Overwrites whatever file TaConfigurationFile.Instance is backed by.
            File.WriteAllText(TaConfigurationFile.Instance.BackingFile.FullName, json);
        }

        /// <summary>
        /// Files are sorted by path so that repeated runs read them in the same order.
        /// </summary>
        static List<JObject> CollectedFiles() =>
            Directory.GetFiles(JsonFolder).OrderBy(f => f).Select(f => JObject.Parse(File.ReadAllText(f))).ToList();

        /// <summary>
        /// Flattens the events of every file and reads each one's ExternalApp.DisplayName.
        /// </summary>
        static List<string> AppNames(IEnumerable<JObject> files) =>
            files.SelectMany(f => f["events"]).Select(e => (string)e["ExternalApp"]["DisplayName"]).ToList();

        [Fact]
        public void CollectionWritesTheUnitAndTheVendorsAppsInOneFile()
        {
            // Both publisher spellings count as the vendor's, and the 32-bit entry is found too,
            // while Someone Else's app is left out.
            SeedApp(UNINSTALL, "IXVEVO Support Assistant", "IXVEVO Inc.");
            SeedApp(UNINSTALL32, "IXVEVO Hotkeys", "IXVEVO");
            SeedApp(UNINSTALL, "Other Editor", "Someone Else");

            Assert.True(TestHost.RunTask("run") == 0, TestHost.Output);

            JObject file = Assert.Single(CollectedFiles());
            string ini = File.ReadAllText(Path.Combine(TestHost.DataFolder, "TouchpointAnalyticsClientProperties.ini"));
            // The unit's DeviceId is the client ID recorded in the properties ini.
            Assert.Contains("TouchpointAnalyticsClientID=" + (string)file["unit"]["DeviceId"], ini);
            Assert.Equal(new[] { "IXVEVO Hotkeys", "IXVEVO Support Assistant" }, AppNames(new[] { file }).OrderBy(n => n));
        }

        [Fact]
        public void SmallMaxHistoryFileSizeSplitsTheEventsOverSeveralFiles()
        {
            // 0.0004 MB = 419 bytes: room for the unit and two apps
            WriteConfiguration("{\"general\": {\"maxHistoryFileSizeMB\": 0.0004}}");
            string[] apps = Enumerable.Range(1, 5).Select(i => "IXVEVO App " + i).ToArray();
            foreach (string app in apps)
                SeedApp(UNINSTALL, app, "IXVEVO");

            Assert.True(TestHost.RunTask("run") == 0, TestHost.Output);

            // Every file is non-empty and no larger than the 419-byte limit.
            Assert.All(Directory.GetFiles(JsonFolder), f => Assert.InRange(new FileInfo(f).Length, 1, 419));
            List<JObject> files = CollectedFiles();
            // Five apps at two per file give 2 + 2 + 1 = 3 files.
            Assert.Equal(3, files.Count);
            // Each file repeats the unit, so every part can be read on its own.
            Assert.All(files, f => Assert.NotNull((string)f["unit"]["DeviceId"]));
            Assert.Equal(apps, AppNames(files).OrderBy(n => n));
        }

        [Fact]
        public void UnsignedProviderAssemblyIsRefusedAndLogged()
        {
            // The API assembly holds a provider (HPAppsProvider) but carries no vendor signature.
            Directory.CreateDirectory(ProvidersFolder);
            string unsigned = Path.Combine(ProvidersFolder, "Unsigned.dll");
            // A copy of the API assembly that sits in the Providers folder is loaded from there,
            // not as the built-in one.
            File.Copy(Path.Combine(TestHost.OutputFolder, "TouchpointAnalyticsClientAPI.dll"), unsigned);
            SeedApp(UNINSTALL, "IXVEVO Support Assistant", "IXVEVO");

            Assert.True(TestHost.RunTask("run") == 0, TestHost.Output);

            Assert.Contains("Provider assembly refused: " + unsigned, TestHost.ReadLog());
            // Only the built-in provider reports the seeded app, so it appears once and not twice.
            Assert.Single(AppNames(CollectedFiles()));
        }

        [Fact]
        public void ChangedDeployersResetTheSystemStateOnce()
        {
            string state = TouchpointAnalyticsClientConstants.ProviderStateFolder;
            string system = Path.Combine(state, "IXVEVO.TouchpointAnalyticsClient.Providers.System.SystemProvider.dat");
            string other = Path.Combine(state, "IXVEVO.TouchpointAnalyticsClient.Providers.Other.OtherProvider.dat");
            Directory.CreateDirectory(state);
            // Only the system provider's state should react to the Deployers value; the other
            // provider's state file is the control.
            File.WriteAllText(system, "state");
            File.WriteAllText(other, "state");
            using (var key = Registry.LocalMachine.CreateSubKey(CLIENT_KEY))
            {
                key.SetValue("Deployers", "SCCM");
                key.Flush();
            }

            Assert.True(TestHost.RunTask("run") == 0, TestHost.Output);
            Assert.False(File.Exists(system));
            Assert.True(File.Exists(other));
            // Deployers is recorded in the properties ini, so the next run sees no change.
            Assert.Contains("Deployers=SCCM", File.ReadAllText(Path.Combine(TestHost.DataFolder, "TouchpointAnalyticsClientProperties.ini")));

            File.WriteAllText(system, "rebuilt");
            // Deployers is unchanged this time, so the rebuilt system state survives, which shows
            // the reset happens only once.
            Assert.True(TestHost.RunTask("run") == 0, TestHost.Output);
            Assert.True(File.Exists(system));
        }

        [Fact]
        public void RefreshAndFilteringKeepOnlyDueProvidersAndSaveTheirRuns()
        {
            DateTime earlier = DateTime.UtcNow.AddHours(-1);
            // Due, with 0 hours, is due on every run. Later ran and refreshed an hour ago, so with
            // 24 hours it is not due. Elsewhere is removed by the Country={ZZ} rule unless the
            // machine's country is ZZ.
            WriteConfiguration(@"{""providers"": {
                ""generalConfiguration"": {""configurationString"": ""Elsewhere={Country={ZZ}}""},
                ""Due"": {""frequency"": ""0"", ""refreshFrequency"": ""0""},
                ""Later"": {""frequency"": ""24"", ""refreshFrequency"": ""24""},
                ""Elsewhere"": {""frequency"": ""0""}}}");
            // Makes the singleton reread the file just written.
            TaConfigurationFile.Instance.RefreshFile();
            File.WriteAllText(TouchpointAnalyticsClientConstants.ProviderExecutionsFilePath, new JObject {
                ["Executions"] = new JObject { ["Later"] = earlier, ["Unlisted"] = earlier },
                ["Refreshes"] = new JObject { ["Later"] = earlier } }.ToString());
            // The two steps raise this number by one, from 41 to 42.
            File.WriteAllText(TouchpointAnalyticsClientConstants.StatusFilePath, "41");
            Directory.CreateDirectory(TouchpointAnalyticsClientConstants.ProviderStateFolder);
            string dueState = Path.Combine(TouchpointAnalyticsClientConstants.ProviderStateFolder, typeof(DueProvider).FullName + ".dat");
            string laterState = Path.Combine(TouchpointAnalyticsClientConstants.ProviderStateFolder, typeof(LaterProvider).FullName + ".dat");
            File.WriteAllText(dueState, "state");
            File.WriteAllText(laterState, "state");
            // Mono writes EventLog entries as files under this folder, which the last assertion
            // searches.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + TestHost.EventLogFolder);
            var providers = new List<Provider> { new DueProvider(), new LaterProvider(), new UnlistedProvider(), new ElsewhereProvider() };

            // Both steps run inside a FileVersioning transaction, which is committed before any
            // file is read back.
            FileVersioning.Instance.BeginTransaction();
            var loader = new CoreProviderLoader();
            foreach (string step in new[] { "RefreshProviders", "FilterProviders" })
                typeof(CoreProviderLoader).GetMethod(step, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(loader, new object[] { providers });
            FileVersioning.Instance.Commit();

            Assert.Equal(new[] { "Due" }, providers.Select(p => p.Name));
            // refreshFrequency 0 makes Due's refresh due, which deletes its state file, while
            // Later's state file stays.
            Assert.False(File.Exists(dueState));
            Assert.True(File.Exists(laterState));
            Assert.Equal("42", File.ReadAllText(TouchpointAnalyticsClientConstants.StatusFilePath));
            var saved = JObject.Parse(File.ReadAllText(TouchpointAnalyticsClientConstants.ProviderExecutionsFilePath));
            // Due is added to the execution times, Later keeps its own, and Unlisted is dropped
            // because it is not in the configuration.
            Assert.Equal(new[] { "Due", "Later" }, ((JObject)saved["Executions"]).Properties().Select(p => p.Name).OrderBy(n => n));
            // Compared in UTC, since the saved time may be read back in local time.
            Assert.Equal(earlier, ((DateTime)saved["Executions"]["Later"]).ToUniversalTime());
            Assert.NotNull(saved["Refreshes"]["Due"]);
            Assert.Contains(Directory.GetFiles(TestHost.EventLogFolder, "*", SearchOption.AllDirectories),
                f => File.ReadAllText(f).Contains("Provider Unlisted not present in the configuration file"));
        }

        // A provider is removed when a key is present but none of its rules match; a country
        // mismatch skips the platform check; one passing exclude rule keeps it.
        [Theory]
        [InlineData("", "US", "X1", "")]
        [InlineData("A={Country={US}}", "US", "X1", "")]
        [InlineData("A={Country={US}}", "BR", "X1", "A")]
        [InlineData("A={Country={^BR}}", "BR", "X1", "A")]
        [InlineData("A={Country={^BR}}", "US", "X1", "")]
        [InlineData("A={Country={US,^BR}}", "DE", "X1", "")]
        [InlineData("A={Country={US},Platform={X1}}", "BR", "X2", "A")]
        [InlineData("A={Country={US},Platform={X1}}", "US", "X2", "A")]
        [InlineData("A={Platform={X1}}", "US", null, "A")]
        [InlineData("A={Platform={^X1}}", "US", null, "")]
        [InlineData("A={Platform={X1}}B={Country={BR}}", "US", "X1", "B")]
        public void ProvidersAreRemovedByCountryAndPlatformRules(string configuration, string country, string platform, string removed)
        {
            // For example, "A={Country={US,^BR}}" with DE: US does not match but ^BR passes, so A
            // stays and the joined result is "". In the last row, US with X1 removes only B.
            Assert.Equal(removed, string.Join(",", new CoreProviderLoader().GetProvidersToBeRemoved(configuration, country, platform)));
        }

        [Fact]
        public void RunnerRunsAtMostMaxConcurrentProvidersAndLeavesOutOneThatFails()
        {
            // The cap of 2 is smaller than the five SlowProviders, so they have to queue.
            var runner = new ProviderRunner(new ListLoader()) { MaxConcurrentProviders = 2 };

            FileInfo file = Assert.Single(runner.Run());

            // A peak of exactly 2 shows that the cap was reached but never exceeded.
            Assert.Equal(2, SlowProvider.MostAtOnce);
            // Five events from the SlowProviders; the FailingProvider adds none.
            Assert.Equal(5, JObject.Parse(File.ReadAllText(file.FullName))["events"].Count());
        }
    }
}
