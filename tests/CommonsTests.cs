/*
 * Runs the client's startup checks from start to finish and verifies them. These cover the
 * disabled flag, hash-store checks on INI files, restoring a tampered configuration, moving v3
 * data, setting the account, the DaaS recovery, process priority and writing critical events at
 * exit. Each test first calls TestHost.CleanMachine, then seeds files or registry values, runs a
 * task through TestHost.RunTask and checks the exit code, the log and the files left behind.
 * NextRunStore builds a fresh HashStore from disk through its non-public constructor, so each
 * check sees what a later run would load rather than the state held in memory. Registry keys are
 * deleted both before and after the tests that seed them.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using IXVEVO.TouchpointAnalyticsClient.Core;
using IXVEVO.TouchpointAnalyticsClient.Core.Objects;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Xunit;

namespace IXVEVO.TouchpointAnalyticsClient.Tests
{
    public class CommonsTests
    {
        /// <summary>
        /// Joins TestHost.DataFolder with any number of parts, e.g. Data("History", "h1.json")
        /// gives DataFolder/History/h1.json; with no parts it returns the folder itself.
        /// </summary>
        static string Data(params string[] parts) => Path.Combine(new[] { TestHost.DataFolder }.Concat(parts).ToArray());
        /// <summary>
        /// The live configuration in the data folder; DefaultConfig is the copy in the build output
        /// that the client restores from.
        /// </summary>
        static readonly string ConfigFile = Data(TaConfigurationFile.FILE_NAME);
        static readonly string DefaultConfig = Path.Combine(TestHost.OutputFolder, TaConfigurationFile.FILE_NAME);

        /// <summary>The hash store as the next run loads it from disk.</summary>
        static HashStore NextRunStore() => (HashStore)Activator.CreateInstance(typeof(HashStore), true);

        [Fact]
        public void DisabledClientHaltsAtStartWithExitCode2()
        {
            TestHost.CleanMachine();
            Directory.CreateDirectory(TestHost.DataFolder);
            // The flag is written straight to disk, outside any FileVersioning transaction; the
            // run must still stop with exit code 2 and log the halt.
            File.WriteAllText(TouchpointAnalyticsClientStateIni.BackingFile, "[General]\nApplicationEnabled=False\n");

            Assert.Equal(2, TestHost.RunTask("run"));
            Assert.Contains("is Disabled. It will now halt.", TestHost.ReadLog());
        }

        /// <summary>The next run's verdict on an INI file; Program's reset makes it trusted again.</summary>
        [Theory]
        [InlineData("unknown", HashStore.HashMatchingResult.NotInStore)]
        [InlineData("edited", HashStore.HashMatchingResult.MismatchHashes)]
        [InlineData("untouched", HashStore.HashMatchingResult.MatchingHashes)]
        public void StateIniIsCheckedAgainstTheHashStoreAndResetWhenNotTrusted(string how, HashStore.HashMatchingResult expected)
        {
            TestHost.CleanMachine();
            string ini = TouchpointAnalyticsClientStateIni.BackingFile;
            Directory.CreateDirectory(TestHost.DataFolder);
            // "unknown" writes the file outside a transaction, so the store has no entry for it;
            // the other cases set the value inside BeginTransaction/Commit, and the untouched case
            // then matches, so the commit records the hash.
            if (how == "unknown")
                File.WriteAllText(ini, "[General]\nApplicationEnabled=False\n");
            else
            {
                FileVersioning.Instance.BeginTransaction();
                TouchpointAnalyticsClientStateIni.ApplicationEnabled = false;
                FileVersioning.Instance.Commit();
            }
            // Changing False to True after the commit makes the content differ from the recorded
            // hash.
            if (how == "edited")
                File.WriteAllText(ini, File.ReadAllText(ini).Replace("False", "True"));

            HashStore store = NextRunStore();
            Assert.Equal(expected, store.Validate(ini));
            // EvilAfoot must be set only for a mismatch, not for a file that is merely absent from
            // the store.
            Assert.Equal(expected == HashStore.HashMatchingResult.MismatchHashes, store.EvilAfoot);
            // A matching file needs no reset, so the untouched case ends here.
            if (expected == HashStore.HashMatchingResult.MatchingHashes)
                return;

            // Exit saves the store through reflection; not after a mismatch.
            File.Delete(HashStore.STORE_PATH);
            // The store file is deleted first so that the check that follows sees only what this
            // Save call writes: the file reappears after NotInStore but not after MismatchHashes.
            typeof(HashStore).GetMethod("Save", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(store, null);
            Assert.Equal(expected != HashStore.HashMatchingResult.MismatchHashes, File.Exists(HashStore.STORE_PATH));

            FileVersioning.Instance.BeginTransaction();
            // Reset runs inside a transaction so that emptying the INI also records its new hash;
            // afterwards ApplicationEnabled reads true again and a fresh store matches.
            TouchpointAnalyticsClientStateIni.Reset();
            FileVersioning.Instance.Commit();
            Assert.Equal("", File.ReadAllText(ini));
            Assert.True(TouchpointAnalyticsClientProperties.ApplicationEnabled);
            Assert.Equal(HashStore.HashMatchingResult.MatchingHashes, NextRunStore().Validate(ini));
        }

        /// <summary>With no default copy to restore, the run ends with CONFIGURATION_UNAVAILABLE.</summary>
        [Theory]
        [InlineData(true, 0)]
        [InlineData(false, 3)]
        public void ConfigurationEditedByHandIsReplacedByTheDefaultCopy(bool defaultPresent, int expectedExitCode)
        {
            TestHost.CleanMachine();
            // The event log folder is removed so the later search for "has been tampered with"
            // only finds entries from this test's runs.
            if (Directory.Exists(TestHost.EventLogFolder))
                Directory.Delete(TestHost.EventLogFolder, true);
            // On a clean machine the first run must exit 0 and leave a configuration identical to
            // the shipped default.
            Assert.Equal(0, TestHost.RunTask("run"));
            Assert.Equal(File.ReadAllText(DefaultConfig), File.ReadAllText(ConfigFile));
            // Changing one value, BelowNormal to RealTime, is enough to make the file count as
            // edited by hand.
            File.WriteAllText(ConfigFile, File.ReadAllText(ConfigFile).Replace("BelowNormal", "RealTime"));

            string aside = DefaultConfig + ".aside";
            // Moving the default aside makes it unavailable; the finally block moves it back even
            // when the run's assertion fails, so later tests still find it.
            if (!defaultPresent)
                File.Move(DefaultConfig, aside);
            try
            {
                Assert.Equal(expectedExitCode, TestHost.RunTask("run"));
            }
            finally
            {
                if (!defaultPresent)
                    File.Move(aside, DefaultConfig);
            }

            // Both cases log the security warning and write a tamper event; then either the
            // configuration equals the default again or the log reports that it could not be
            // replaced.
            string log = TestHost.ReadLog();
            Assert.Contains("-- SECURITY WARNING -- Configuration File", log);
            Assert.Contains(Directory.GetFiles(TestHost.EventLogFolder, "*", SearchOption.AllDirectories),
                f => File.ReadAllText(f).Contains("has been tampered with"));
            if (defaultPresent)
                Assert.Equal(File.ReadAllText(DefaultConfig), File.ReadAllText(ConfigFile));
            else
                Assert.Contains("Unable to replace local config file with the default version.", log);
        }

        [Fact]
        public void V3DataIsMigratedOnceIntoTheDataFolder()
        {
            TestHost.CleanMachine();
            // v3 is the old data folder under the common application data root; the test fills it
            // with a properties INI, a history file, a zipped history file, agent state and a
            // retry-later file.
            string v3 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Velvito-Calmelix", "IXVEVO Active Health");
            try
            {
                Directory.CreateDirectory(Path.Combine(v3, "History", "Compressed"));
                Directory.CreateDirectory(Path.Combine(v3, "Agent State"));
                Directory.CreateDirectory(Path.Combine(v3, "Transfer Interface", "retry-later"));
                File.WriteAllText(Path.Combine(v3, "ActiveHealthProperties.ini"), "[General]\nActiveHealthID=ah-42\n");
                File.WriteAllText(Path.Combine(v3, "History", "h1.json"), "{\"h\":1}");
                // The zip holds one entry, c1.json; after migration the same text is expected in
                // History/Compressed/c1.gz, encrypted like the other migrated files.
                using (var zip = ZipFile.Open(Path.Combine(v3, "History", "Compressed", "c1.zip"), ZipArchiveMode.Create))
                using (var writer = new StreamWriter(zip.CreateEntry("c1.json").Open()))
                    writer.Write("{\"c\":1}");
                File.WriteAllText(Path.Combine(v3, "Agent State", "ActiveHealthAgentState.dat"), "state");
                File.WriteAllText(Path.Combine(v3, "Transfer Interface", "retry-later", "r1.json"), "{\"r\":1}");

                Assert.Equal(0, TestHost.RunTask("run"));

                string properties = TouchpointAnalyticsClientPropertiesIni.BackingFile;
                // The old ActiveHealthID value ah-42 must reappear under
                // TouchpointAnalyticsClientID, and the rewritten properties INI must already be
                // recorded in the hash store.
                Assert.Equal("ah-42", new IniFile(properties).GetStringSetting("General", "TouchpointAnalyticsClientID"));
                Assert.Equal(HashStore.HashMatchingResult.MatchingHashes, NextRunStore().Validate(properties));
                // Each migrated file is stored encrypted, so its content only equals the original
                // after CryptoUtils.DecryptString; the agent state lands under Provider State with
                // a new file name.
                Assert.Equal("{\"h\":1}", CryptoUtils.DecryptString(File.ReadAllText(Data("History", "h1.json"))));
                Assert.Equal("{\"c\":1}", CryptoUtils.DecryptString(File.ReadAllText(Data("History", "Compressed", "c1.gz"))));
                Assert.Equal("state", CryptoUtils.DecryptString(File.ReadAllText(Data("Provider State", "TouchpointAnalyticsClientProviderState.dat"))));
                Assert.Equal("{\"r\":1}", CryptoUtils.DecryptString(File.ReadAllText(Data("Transfer Interface", "retry-later", "r1.json"))));

                // Once providers have run (their executions file stands), the v3 data is left alone.
                if (!File.Exists(TouchpointAnalyticsClientConstants.ProviderExecutionsFilePath))
                    File.WriteAllText(TouchpointAnalyticsClientConstants.ProviderExecutionsFilePath, "{}");
                // The source ID is changed and a migrated file deleted; if the second run migrated
                // again, the ID would read "other" and h1.json would come back.
                File.WriteAllText(Path.Combine(v3, "ActiveHealthProperties.ini"), "[General]\nActiveHealthID=other\n");
                File.Delete(Data("History", "h1.json"));
                Assert.Equal(0, TestHost.RunTask("run"));
                Assert.Equal("ah-42", new IniFile(properties).GetStringSetting("General", "TouchpointAnalyticsClientID"));
                Assert.False(File.Exists(Data("History", "h1.json")));
            }
            finally
            {
                // Deletes the parent of v3, which removes the whole tree the test created.
                Directory.Delete(Path.GetDirectoryName(v3), true);
            }
        }

        [Fact]
        public void SetAccountIsReadBackByTheNextRun()
        {
            TestHost.CleanMachine();
            // set-account must write AccountName into the properties INI and record its hash, so a
            // fresh store matches and the next run trusts the file.
            Assert.Equal(0, TestHost.RunTask("set-account", "acme"));

            string properties = TouchpointAnalyticsClientPropertiesIni.BackingFile;
            Assert.Equal(HashStore.HashMatchingResult.MatchingHashes, NextRunStore().Validate(properties));
            Assert.Equal("acme", new IniFile(properties).GetStringSetting("General", "AccountName"));
        }

        const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        const string Wow = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";
        const string TaCode = "{24CB35EB-F445-4061-8C3A-67D5631996C5}";
        const string Agent = @"SOFTWARE\Hewlett-Packard\IXVEVO Touchpoint Manager\Agent";
        const string Policies = @"SOFTWARE\Policies\Hewlett-Packard\IXVEVO Touchpoint Manager";
        const string TmProduct = "{12345678-9ABC-DEF0-1234-56789ABCDEF0}";
        // The Touchpoint Manager upgrade code {0874E0A0-...} in the installer's packed form
        const string TmUpgradeCodeKey = @"SOFTWARE\Classes\Installer\UpgradeCodes\0A0E4780C56E82A4B916DBA50EB8AAAB";
        /// <summary>
        /// Every key the DaaS test may create, including the two top-level subtrees that hold the
        /// Agent and Policies keys, so deleting them all before and after leaves none of the seeded
        /// values behind.
        /// </summary>
        static readonly string[] SeededKeys = { Uninstall + TaCode, Wow + TaCode, Wow + TmProduct, TmUpgradeCodeKey, @"SOFTWARE\Hewlett-Packard", @"SOFTWARE\Policies\Hewlett-Packard" };

        static void Seed(string key, string name, object value)
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key))
                k.SetValue(name, value);
        }

        /// <summary>The version is read from the client's uninstall entry, else from the product the upgrade code maps to.</summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DaasRecoveryRewritesTheEnrolmentValues(bool clientEntryPresent)
        {
            TestHost.CleanMachine();
            foreach (string key in SeededKeys)
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            try
            {
                // The display name goes under the native uninstall root and the version under the
                // WOW6432Node root; both cases must lead to the same registry result.
                if (clientEntryPresent)
                {
                    Seed(Uninstall + TaCode, "DisplayName", "client");
                    Seed(Wow + TaCode, "DisplayVersion", "4.0.0.0");
                }
                else
                {
                    Seed(TmUpgradeCodeKey, "87654321CBA90FED21436587A9CBED0F", ""); // TmProduct, packed
                    Seed(Wow + TmProduct, "DisplayVersion", "4.0.0.0");
                }
                // Seeds the agent values in their pre-recovery state: not enrolled, hardware-ID
                // enrolment off, retry count 3.
                Seed(Agent, "HwIdEnrollment", "False");
                Seed(Agent, "PersistedRetryCount", "3");
                Seed(Agent, "DeviceEnrolled", "false");
                Seed(Policies, "deviceID", "device-1");
                // A subfolder makes the DaaS common data folder non-empty, so its removal after
                // the run is a real deletion.
                Directory.CreateDirectory(Path.Combine(TouchpointAnalyticsClientConstants.DaaSCommonDataFolderPath, "x"));
                Directory.CreateDirectory(TestHost.DataFolder);
                File.WriteAllText(ConfigFile, "{\"TPMKeys\":{\"ForceTPMHwKey\":true,\"NewTPMBuildVersion\":\"4.1.0.0\"},\"TPMRecoverKeys\":{\"NewTPMBuildVersion\":\"4.0.0.0\"}}");

                Assert.Equal(0, TestHost.RunTask("run"));

                using (RegistryKey agent = Registry.LocalMachine.OpenSubKey(Agent))
                {
                    Assert.Equal("True", agent.GetValue("HwIdEnrollment"));
                    // Assert.Equal(0, object) compares against a boxed int, so the run must write
                    // the retry count as a numeric value, not the string "0".
                    Assert.Equal(0, agent.GetValue("PersistedRetryCount"));
                    Assert.Equal("True", agent.GetValue("DeviceEnrolled"));
                }
                Assert.False(Directory.Exists(TouchpointAnalyticsClientConstants.DaaSCommonDataFolderPath));
                // The log must contain the exception message from the attempt to restart the DaaS
                // services.
                Assert.Contains("Exception happened while trying to restart IXVEVO DaaS(TechPulse) services", TestHost.ReadLog());
            }
            finally
            {
                foreach (string key in SeededKeys)
                    Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
        }

        [Theory]
        [InlineData("Idle", ProcessPriorityClass.Idle)]
        [InlineData("Fastest", ProcessPriorityClass.Normal)]
        public void ProcessPriorityFollowsTheConfiguration(string configured, ProcessPriorityClass expected)
        {
            TestHost.CleanMachine();
            Directory.CreateDirectory(TestHost.DataFolder);
            // Writes a configuration with only the priority setting; RefreshFile makes the
            // configuration singleton reload it before the private method reads it.
            File.WriteAllText(ConfigFile, "{\"ProviderThrottle\":{\"taCoreProcessPriority\":\"" + configured + "\"}}");
            TaConfigurationFile.Instance.RefreshFile();
            try
            {
                // UpdateCoreProcessPriority is private and static, so it is invoked by reflection
                // and changes this test process's own priority: Idle maps to Idle, and Fastest is
                // expected to give Normal.
                typeof(Program).GetMethod("UpdateCoreProcessPriority", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                Assert.Equal(expected, Process.GetCurrentProcess().PriorityClass);
            }
            finally
            {
                // Because the priority belongs to the test process itself, it is put back to
                // Normal even when the assertion fails.
                Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.Normal;
            }
        }

        [Fact]
        public void CriticalEventsAreCommittedAtExit()
        {
            TestHost.CleanMachine();
            try
            {
                // This registry value makes the run crash on purpose; the run must exit with 2,
                // write the message to CriticalEvents.log and still save the hash store.
                Seed(TestingProperties.REGISTRY_KEY, "TestEnableCoreCriticalCrash", 1);
                Assert.Equal(2, TestHost.RunTask("run"));
                Assert.Contains("Forcefully crash TouchpointAnalyticsClient to generate Critical logs.",
                    File.ReadAllText(Data("CriticalEvents.log")));
                Assert.True(File.Exists(HashStore.STORE_PATH));
            }
            finally
            {
                // Cleans up again even when an assertion fails.
                TestHost.CleanMachine();
            }
        }
    }
}
