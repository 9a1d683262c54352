/*
 * Runs one collection-and-upload cycle of an analytics client that must run under the SYSTEM
 * account. The constructor does the startup checks: it starts logging, checks the account and the
 * executable's signature, opens a FileVersioning transaction, checks the state and properties INI
 * files against the hash store, and stops when the application is disabled. Run then checks the
 * configuration file, may hand over to the updater, repairs enrollment registry values and
 * restarts services, and sets process priority. It then authenticates the cloud handler, whose
 * answer can uninstall or disable the client, and builds and uploads JSON files. Finally it
 * commits the FileVersioning transaction, deletes the files and calls Exit. The constructor must
 * come first, since it begins the transaction that Run commits.
 */
using IXVEVO.TouchpointAnalyticsClient.API.Cloud;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Core.Json;
using IXVEVO.TouchpointAnalyticsClient.Core.Objects;
using log4net;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Forms;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils;
using TouchpointAnalyticsClientAPI.Code.Cloud.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Core
{
    /// <summary>
    /// The constructor holds every check that can stop the process before work begins. Run does the
    /// work and ends in a finally block that calls Exit with SUCCESS.
    /// </summary>
    class Program
    {
        public static string ProgramFilesFolder = TouchpointAnalyticsClientConstants.ProgramFilesFolder;

        /// <summary>
        /// Each format has one placeholder, a folder path; formatting with C:\Data gives
        /// C:\Data\State.zip or C:\Data\JSONs.
        /// </summary>
        private const string PRE_RELEASE_STATE_ZIP_FORMAT = "{0}\\State.zip";
        private const string PRE_RELEASE_HISTORY_ZIP_FORMAT = "{0}\\History.zip";
        private const string PRE_RELEASE_JSONS_FOLDER_FORMAT = "{0}\\JSONs";
        private const string _className = "Core.Program";
        /// <summary>
        /// 2097152 is 2 × 1024 × 1024. Run replaces it only in test mode, and only when the testing
        /// properties supply a maximum.
        /// </summary>
        private int _maxJsonSize = 2097152;

        private static ILog LOG = LogManager.GetLogger(typeof(Program));
        private const string BUNDLED_CONFIG_HASH = "Qe4HTsIGRf3pvkCi6o14QnvECWjq8gxYMKfPT98VdLW43BqXT9xhmdwD2t4kxuABYDl8kw2p8EcxPPOo5M/9ww==";


        /// <summary>
        /// Stays null when the constructor is called with setupPowerOptimization set to false.
        /// </summary>
        private PowerOptimizations _powerOptmizations;

        /// <summary>
        /// The three flags let a caller skip the signature check, the INI hash checks or the power
        /// setup. The INI checks run only when both mustCheckSignature and validateIni are true.
        /// </summary>
        public Program(string[] args, bool mustCheckSignature = true, bool validateIni = true, bool setupPowerOptimization = true)
        {
            // Logging starts before anything else so that the forced-crash, account and signature
            // checks can record why they exit.
            TaLogManagement.InitializeLog();

            //Handle crash, without throw exception.
            if (TestingProperties.Instance.TestEnableCoreCriticalCrash)
            {
                // Taken only when the testing properties enable it, and it passes the DISABLED
                // exit code rather than a separate crash code.
                LOG.Error("Forcefully crash TouchpointAnalyticsClient to generate Critical logs.");
                TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.DISABLED);
            }
            //Check process running as SYSTEM
            if (!WindowsIdentity.GetCurrent().IsSystem)
            {
                // Later steps write under HKLM and control Windows services, so the account check
                // comes before any state is read or changed.
                LOG.Warn("Not running under system account. Quitting.");
                TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.NOT_RUNNING_UNDER_SYSTEM, false);
            }

            if (setupPowerOptimization)
            {
                // Runs before the signature and INI checks, so power setup happens even on runs
                // that later stop on those checks.
                _powerOptmizations = new PowerOptimizations();
                _powerOptmizations.Setup();
            }

            // In test mode the startup banner reads "RELEASE (TEST MODE)"; otherwise it reads just
            // "RELEASE".
            string levelMessage = "RELEASE";
            if (TestingProperties.Instance.TestMode)
                levelMessage += " (TEST MODE)";

            LOG.WarnFormat("Starting {0} ({1}) version {2} (running on CLR {3})", TouchpointAnalyticsClientConstants.ApplicationName, levelMessage, TouchpointAnalyticsClientConstants.ApplicationVersion, Environment.Version.ToString());
            // args can be null when the constructor is called without command-line arguments; the
            // Join is skipped in that case.
            if (args != null)
                LOG.DebugFormat("Arguments: {0} ", string.Join(" ", args));

            // On a failed check, the reason goes to the Windows event log and then to log4net at
            // Fatal. After that, Exit is called with SELF_VALIDATION_FAILED.
            if (mustCheckSignature)
            {
                // This application will be executed as SYSTEM, must be sure of its integrity
                var pathOfTheExecutingAssembly = new FileInfo(Assembly.GetExecutingAssembly().Location);
                if (!SecurityUtils.VerifyFileSignature(pathOfTheExecutingAssembly, "ltIeoabx6sZpCYtMVqVijvLX1V5z13IUSHfe0f+k9Ugu4Oe831hjLbAgZytxD/QcC6VXJRphRf8TaXgeKUMHKQ=="))
                {
                    var fatalMessage = string.Format("Touchpoint Analytics Client executable didn't pass digital signature validation. Execution aborted: [{0}]", pathOfTheExecutingAssembly.FullName);
                    EventLogUtils.WriteEntryInEvents(fatalMessage, EventLogEntryType.Error,WindowsEventCodes.CONFIGURATION_SIGNATIRE_VALIDATION_FAILED);
                    LOG.Fatal(fatalMessage);
                    TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.SELF_VALIDATION_FAILED, false);
                }
            }
            // EnsureFrozenContextSetup

            TouchpointAnalyticsClientContext.Instance.Elevated = ElevatedProcessVerifier.IsProcessElevated (Process.GetCurrentProcess());

            // Let's call another method to just enclose this migrate operation and make the code more readable
            NonMainTasks.MigrateV3DataIfNeeded();
            // END - EnsureFrozenContextSetup

            FileVersioning.Instance.BeginTransaction();

            // The non-short-circuit & gives the same result as && on two bools. A file missing
            // from the hash store is reset with only a Debug message. A hash mismatch is also
            // written to the event log as a security warning. Any other result leaves the file as
            // it is.
            if (mustCheckSignature & validateIni)
            {
                var checkStateIni = HashStore.Instance.Validate(TouchpointAnalyticsClientStateIni.BackingFile);
                if (checkStateIni == HashStore.HashMatchingResult.NotInStore)
                {
                    LOG.Debug("STATE INI does not exist in hash store, deleting it");
                    TouchpointAnalyticsClientStateIni.Reset();
                }
                else if (checkStateIni == HashStore.HashMatchingResult.MismatchHashes)
                {
                    var msg = "-- SECURITY WARNING -- TouchpointAnalyticsClientState.ini has been tampered with, resetting it";
                    LOG.Warn(msg);
                    EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Error,WindowsEventCodes.SECURITY_WARNING);
                    TouchpointAnalyticsClientStateIni.Reset();
                }

                // Same check for the properties INI. Unlike the state INI, both reset branches
                // here shut down and restart log4net after the reset.
                var checkPropertiesIni = HashStore.Instance.Validate(TouchpointAnalyticsClientPropertiesIni.BackingFile);
                if (checkPropertiesIni == HashStore.HashMatchingResult.NotInStore)
                {
                    LOG.Debug("PROPERTIES INI does not exist in hash store, deleting it");
                    TouchpointAnalyticsClientPropertiesIni.Reset();

                    // Resets log to info again (It was changed inside of TouchpointAnalyticsClientPropertiesIni.Reset())
                    LogManager.Shutdown();
                    TaLogManagement.InitializeLog();
                }
                else if (checkPropertiesIni == HashStore.HashMatchingResult.MismatchHashes)
                {
                    var msg = "-- SECURITY WARNING -- TouchpointAnalyticsClientProperties.ini has been tampered with, resetting it";
                    LOG.Warn(msg);
                    EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Error,WindowsEventCodes.SECURITY_WARNING);
                    TouchpointAnalyticsClientPropertiesIni.Reset();

                    // Resets log to info again (It was changed inside of TouchpointAnalyticsClientPropertiesIni.Reset())
                    LogManager.Shutdown();
                    TaLogManagement.InitializeLog();
                }
            }

            // Read after the INI checks, so when the properties file was just reset, the reset
            // value decides whether the run stops.
            if (!TouchpointAnalyticsClientProperties.ApplicationEnabled)
            {
                LOG.Info("IXVEVO Touchpoint Analytics Client is Disabled. It will now halt.");
                TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.DISABLED);
            }

            // Only logged; nothing later in the constructor branches on this value.
            LOG.InfoFormat("Internet connection {0} available", NetworkUtils.InternetConnectionAvailable ? "is" : "isn't");

        }

        #region Registry
        /// <summary>
        /// Reads a value under HKLM and returns its ToString text. A missing key, a missing value
        /// or any exception gives string.Empty, so callers can Trim or compare without null checks.
        /// For example, a DWORD of 3 comes back as "3".
        /// </summary>
        private string GetRegValue(string RegPath, string RegKey)
        {
            string RegValue = string.Empty;
            try
            {
                using (RegistryKey rkey = Registry.LocalMachine.OpenSubKey(RegPath))
                {
                    if (rkey != null)
                    {
                        object strValue = rkey.GetValue(RegKey);
                        if (strValue != null)
                        {
                            RegValue = strValue.ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string message = $"Exception happened while fetching registry key";
                LOG.Warn(message, ex);
            }
            return RegValue;
        }

        /// <summary>
        /// Opens the HKLM key for writing and stores the value. The result is true only when
        /// SetValue returns without throwing. If the key is missing, OpenSubKey returns null, the
        /// SetValue call throws, and the catch turns that into false.
        /// </summary>
        private bool SetRegValue(string RegPath, string RegKey, string RegValue, RegistryValueKind registryValueKind)
        {
            bool isRegistrySuccess = false;
            try
            {
                using (RegistryKey rkey = Registry.LocalMachine.OpenSubKey(RegPath, true))
                {
                    rkey.SetValue(RegKey, RegValue, registryValueKind);
                }
                isRegistrySuccess = true;
            }
            catch (Exception ex)
            {
                string message = $"Exception happened while setting registry key";
                LOG.Warn(message, ex);
            }
            return isRegistrySuccess;
        }
        #endregion

        /// <summary>
        /// Only a MismatchHashes result deletes the configuration file; NotInStore or a match leave
        /// it in place. RefreshFile follows the delete so the configuration object stops using the
        /// deleted file. Any exception in this block, from the hash store or the delete, falls back
        /// to copying the installed default.
        /// </summary>
        private void ValidateConfiguration()
        {
            try
            {
                LOG.Debug("Validating if the configuration file hasn't been tampered with...");
                if (HashStore.Instance.Validate(TaConfigurationFile.Instance.BackingFile.FullName) == HashStore.HashMatchingResult.MismatchHashes)
                {
                    string message = $"-- SECURITY WARNING -- Configuration File '{TaConfigurationFile.Instance.BackingFile.FullName}' has been tampered with! It will be deleted.";
                    LOG.WarnFormat(message);
                    EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Information, WindowsEventCodes.CONFIGURATION_FILE_TAMPERED, _className);
                    TaConfigurationFile.Instance.BackingFile.Delete();
                    TaConfigurationFile.Instance.RefreshFile();
                }
            }
            catch (Exception e)
            {
                var description = $"Couldn't download configuration file , using default one. Cause: {e.Message}";
                LOG.Warn(description, e);
                EventLogUtils.WriteEntryInEvents(description, EventLogEntryType.Information, WindowsEventCodes.CONFIGURATION_FILE_UNAVAILABLE, _className);
                UseDefaultConfigFile();
            }
        }

        /// <summary>
        /// Copies the configuration from the install path. If the copy returns false or throws,
        /// LogFatalMsg is called with CONFIGURATION_UNAVAILABLE. In the false case the event log
        /// gets two entries: an Information one here and an Error one from LogFatalMsg.
        /// </summary>
        private static void UseDefaultConfigFile()
        {
            try
            {
                if (!TaConfigurationFile.Instance.CopyConfigFromInstallPath())
                {
                    EventLogUtils.WriteEntryInEvents("Unable to replace local config file with the default version.", EventLogEntryType.Information, WindowsEventCodes.REPLACE_CONFIG_ERROR, _className);
                    LogFatalMsg("Unable to replace local config file with the default version.", WindowsEventCodes.REPLACE_CONFIG_ERROR, TouchpointAnalyticsClientApplication.ExitCode.CONFIGURATION_UNAVAILABLE);
                }
                LOG.Info("The local config file was replaced by the default version.");
            }
            catch (Exception e)
            {
                var msg = "Unable to override default configuration file. Reason: " + e.Message;
                EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Information, WindowsEventCodes.REPLACE_CONFIG_ERROR, _className);
                LogFatalMsg(msg, WindowsEventCodes.REPLACE_CONFIG_ERROR, TouchpointAnalyticsClientApplication.ExitCode.CONFIGURATION_UNAVAILABLE);
            }
        }

        /// <summary>
        /// Shared fatal path with a fixed order: log4net first, then the Windows event log as Error
        /// with the given code, then Exit with the given exit code.
        /// </summary>
        private static void LogFatalMsg(string fatalMessage, WindowsEventCodes eventCode, TouchpointAnalyticsClientApplication.ExitCode exitCode)
        {
            LOG.Fatal(fatalMessage);
            EventLogUtils.WriteEntryInEvents(fatalMessage, EventLogEntryType.Error, eventCode);
            TouchpointAnalyticsClientApplication.Exit(exitCode);
        }

        /// <summary>
        /// Compares the parent process name, ignoring case, with the installer file name without
        /// its extension; for an installer named Setup.exe the expected name is "setup". When the
        /// parent matches, nothing happens, so a run started by the updater does not start the
        /// updater again. A missing updater file also returns without action.
        /// </summary>
        private void InvokeUpdaterIfNeeded()
        {
            var parent = ProcessUtils.GetParentProcess();
            LOG.Info("Parent process is: " + (parent == null ? "[NULL]" : parent.ProcessName));

            var expectedProcessName = Path.GetFileNameWithoutExtension(TouchpointAnalyticsClientConstants.InstallerExeName);
            if (parent == null || parent.ProcessName.ToLower() != expectedProcessName.ToLower())
            {
                // Ok, we're not called from the updater, let's see if we need to run the updater:

                var expectedUpdaterLocation = new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.InstallerPath, TouchpointAnalyticsClientConstants.InstallerExeName));
                if (!expectedUpdaterLocation.Exists)
                {
                    LOG.Info("Installer/Updater EXE not found.");
                    return;
                }

                // The system folder's cmd.exe waits five seconds with timeout, then starts the
                // updater with --run. Exit is called right after the launch, so this process can
                // end before the updater starts.
                var cmdLocation = Environment.GetFolderPath(Environment.SpecialFolder.System) + @"\cmd.exe";
                var args = "/C timeout 5 & \"" + expectedUpdaterLocation.FullName + "\" --run";
                
                // The updater must pass the same signer check as this executable before it is
                // started. A failed check calls Exit with INVALID_INSTALLER_ASSEMBLY.
                var check = SecurityUtils.VerifyFileSignature(expectedUpdaterLocation, "ltIeoabx6sZpCYtMVqVijvLX1V5z13IUSHfe0f+k9Ugu4Oe831hjLbAgZytxD/QcC6VXJRphRf8TaXgeKUMHKQ==");
                if (!check)
                {
                    LOG.Fatal("Installer/Updater EXE is not signed by IXVEVO. Quitting");
                    TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.INVALID_INSTALLER_ASSEMBLY, false);
                }

                // The child runs hidden, without the shell, and with the temp folder rather than
                // the install folder as its working directory.
                var psi = new ProcessStartInfo
                {
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetTempPath(),
                    FileName = cmdLocation,
                    Arguments = args
                };

                LOG.Info("Quitting and running updater.");
                // Logging is closed before the child starts, so this process writes nothing more
                // to the log after the message above.
                TaLogManagement.ShutdownLog();
                Process.Start(psi);

                TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.SUCCESS, !HashStore.Instance.EvilAfoot);
            }
        }

        /// <summary>
        /// The steps run in a fixed order. The configuration check comes first because recovery and
        /// priority read configuration values. Then come the updater hand-off, recovery, priority,
        /// authentication, collection and upload, commit, file deletion and child cleanup. An
        /// exception that escapes the inner handlers is logged by message only. The finally block
        /// then calls Exit with SUCCESS and false.
        /// </summary>
        internal void Run()
        {
            try
            {
                // Since the configuration file is required when executing the remaining steps,
                // try to validate it as soon as possible
                ValidateConfiguration();

                // When the updater is launched, Exit is called inside this call, before any
                // collection work starts.
                InvokeUpdaterIfNeeded();
                
                // Reads values from the configuration file, so it must run after
                // ValidateConfiguration has deleted or replaced a tampered file.
                ForceDaasRecovery();

                // Update CoreProcessPriority value 
                UpdateCoreProcessPriority();

                // Outside test mode, or when no test maximum is present, the 2097152 default
                // stays.
                if (TestingProperties.Instance.TestMode)
                {
                    // if max json size is set, then we'll change the `maxJsonSize` variable
                    if (TestingProperties.Instance.MaxJsonSize != null)
                        _maxJsonSize = TestingProperties.Instance.MaxJsonSize.Value;
                }

                NonMainTasks.DisableV3Task();

                // This same handler instance authenticates here and later uploads the files
                // through Process.
                var cloudHandler = new CloudUploaderHandler();

                List<FileInfo> jsons = null;
                try
                {
                    // REMOVE_CLIENT tries to uninstall. If Uninstall returns false, the
                    // application is disabled, the change is committed and Exit gets
                    // UNABLE_TO_UNINSTALL. APP_DISABLED disables, commits and exits.
                    // TRANSMISSION_DISABLED only clears the transmission flag and carries on. Any
                    // other result goes straight on to collection. Commit comes before Exit in
                    // both disabling branches, so the changed flag is stored before the exit call.
                    switch (cloudHandler.Authenticate())
                    {
                        case ControlInterventionLevel.REMOVE_CLIENT:
                            if (NonMainTasks.Uninstall())
                            {
                                TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.UNINSTALL_SUCCESS);
                            }

                            LOG.Fatal("*** WARNING | UNABLE TO UNINSTALL APPLICATION, DISABLING FUTURE EXECUTIONS! | WARNING ***");
                            TouchpointAnalyticsClientStateIni.ApplicationEnabled = false;
                            FileVersioning.Instance.Commit();
                            TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.UNABLE_TO_UNINSTALL);
                            break;

                        case ControlInterventionLevel.APP_DISABLED:
                            LOG.Fatal("*** WARNING | APPLICATION REMOTELY DISABLED! | WARNING ***");
                            TouchpointAnalyticsClientStateIni.ApplicationEnabled = false;
                            FileVersioning.Instance.Commit();
                            TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.DISABLED_BY_CONFIGURATION);
                            break;

                        case ControlInterventionLevel.TRANSMISSION_DISABLED:
                            LOG.Warn("*** WARNING | PERMANENTLY DISABLING ALL UPLOADS! | WARNING ***");
                            TouchpointAnalyticsClientStateIni.TransmissionEnabled = false;
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // A failed authentication is only logged at Warn, and the steps below still
                    // run.
                    LOG.Warn($"Error while execution the cloud manager authentication process. Details: { ex.Message}");
                }

                // Runs after authentication whatever its outcome, and before the decision whether
                // to collect.
                HPPrivacyHelper.HandleAppRemoval();

                // Building and uploading each have their own try. A build failure leaves jsons
                // null, so the upload is skipped. An upload failure is logged and written to the
                // event log without stopping the commit below.
                if (ShouldHelper.ShouldCollect())
                {
                    LOG.Warn($"ShouldCollect: True. Collecting data");

                    // Build or migrates JSON
                    try
                    {
                        jsons = new JsonBuilder().GetFilesForProviders();
                    }
                    catch (Exception ex)
                    {
                        var description = $"Exception while generating JSON: {ex.Message}";
                        LOG.Error(description, ex);
                        EventLogUtils.WriteEntryInEvents(description, EventLogEntryType.Error, WindowsEventCodes.JSON_GENERATION_FAILURE);
                    }

                    try
                    {
                        // Upload happens only when at least one file was produced; a null or empty
                        // list skips it.
                        if (jsons != null && jsons.Count > 0)
                        {
                            // Uploads JSON to cloud and history folder, and handles configuration blob updates
                            cloudHandler.Process(jsons, false);
                        }
                    }
                    catch (Exception ex)
                    {
                        var description = $"Exception while uploading data: {ex.Message}";
                        LOG.Error(description, ex);
                        EventLogUtils.WriteEntryInEvents(description, EventLogEntryType.Error, WindowsEventCodes.JSON_UPLOAD_FAILURE);
                    }
                }
                else
                {
                    string description = $"ShouldCollect: False. No data will be collected/uploaded";
                    EventLogUtils.WriteEntryInEvents(description, EventLogEntryType.Information,WindowsEventCodes.JSON_UPLOAD_SKIPPED, _className, EventLogEntryType.Error);
                    LOG.Warn(description);
                }

                // Forces the commit into the storage of the file versioning singleton
                FileVersioning.Instance.Commit();

                // Unless JSON retention is on in the testing properties, the generated files are
                // deleted after the commit. jsons is still null when collection was skipped or
                // building threw, and the null-conditional operator then skips the deletion.
                if (!TestingProperties.Instance.JsonRetention)
                    jsons?.ForEach(file => file.Delete());

                KillChildProcess();
            }
            catch (Exception e)
            {
                // Only the exception message is logged here, not the stack trace.
                LOG.Error(e.Message);
            }
            finally
            {
                LOG.InfoFormat("Finishing {0}", TouchpointAnalyticsClientConstants.ApplicationName);
                // Runs whether the try completed or an exception was caught, and passes SUCCESS in
                // both cases.
                TouchpointAnalyticsClientApplication.Exit(TouchpointAnalyticsClientApplication.ExitCode.SUCCESS, false);
            }
        }

        /// <summary>
        /// Asks the GPU handler to end processes whose parent is this process's id. Any failure is
        /// ignored, because only the finishing log message and Exit follow.
        /// </summary>
        private void KillChildProcess()
        {
            try
            {
                var gpuInfoHandler = new GPUProcessInfoHandler();
                gpuInfoHandler.KillGpuProcessByParentId(Process.GetCurrentProcess().Id);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads a flag and two version strings from configuration, then reads the installed
        /// version from the uninstall registry entry. If the installed version equals the
        /// recover-keys version, the common data path is deleted. If the flag is true and the
        /// installed version is lower than the hardware-key version, enrollment registry values are
        /// repaired and two services are restarted. Any failure, including an empty or unparsable
        /// version string, is logged at Warn and Run continues.
        /// </summary>
        private void ForceDaasRecovery()
        {
            try
            {
                // get the flag from configuration whether to restart IXVEVO DaaS(IXVEVO DaaS Analytics) services or not
                bool? recoverFlag = TaConfigurationFile.Instance.ReadBool("TPMKeys.ForceTPMHwKey");

                // get the hwKey buildVersion from configuration
                string hwKeySupportedBuildVersion = TaConfigurationFile.Instance.ReadString("TPMKeys.NewTPMBuildVersion");

                // get the recover keys supported buildVersion from configuration
                string recoverKeysSupportedBuildVersion = TaConfigurationFile.Instance.ReadString("TPMRecoverKeys.NewTPMBuildVersion");

                string tmUpgradeCode = "{0874E0A0-E65C-4A28-9B61-BD5AE08BAABA}";
                string taUpgradeCode = "{24CB35EB-F445-4061-8C3A-67D5631996C5}";

                string msiProductCode = string.Empty;

                // Chooses the uninstall key that holds DisplayVersion. When IsTMMSIInstalled
                // returns true, the key name is the product code found from the first upgrade
                // code; otherwise the second upgrade code is the key name. If no product code is
                // found, the path stays empty. On 64-bit Windows the path goes through
                // WOW6432Node.
                if (IsTMMSIInstalled())
                {
                    string HPTMTAProductCode = TaInstallerUtils.GetProductcodefromUpgradecode(tmUpgradeCode);
                    if (!string.IsNullOrEmpty(HPTMTAProductCode))
                        msiProductCode = (Environment.Is64BitOperatingSystem) ? @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\" + HPTMTAProductCode
                        : @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + HPTMTAProductCode;
                }
                else
                {
                    msiProductCode = (Environment.Is64BitOperatingSystem) ? @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\" + taUpgradeCode
                    : @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + taUpgradeCode;
                }

                string HKLMRegistry = @"SOFTWARE\Hewlett-Packard\IXVEVO Touchpoint Manager\Agent";
                string Policies = @"SOFTWARE\Policies\Hewlett-Packard\IXVEVO Touchpoint Manager";
                // Version compares part by part, so 1.2.10 is greater than 1.2.9. An empty
                // DisplayVersion makes the constructor throw, which ends recovery through the
                // outer catch.
                var existingTAVersion = new Version(GetRegValue(msiProductCode, "DisplayVersion"));
                var supportedHwKeyBuildVer = new Version(hwKeySupportedBuildVersion);
                var supportedRecoverKeyBuildVer = new Version(recoverKeysSupportedBuildVersion);

                //delete DAAS common data folder
                if(existingTAVersion == supportedRecoverKeyBuildVer)
                {
                    try
                    {
                        FileSystemUtils.DeleteFile(TouchpointAnalyticsClientConstants.DaaSCommonDataFolderPath);
                    }
                    catch (Exception ex)
                    {
                        LOG.Info("Exception while deleting DAAS Persisted deviceInfo file " + ex.Message);
                    }
                }

                // If the flag is enabled and the current version is older than the configured build version, then we perform a cleanup operation
                // in order to fix the reg keys that could be corrupted and restart the services.
                if (recoverFlag == true && existingTAVersion < supportedHwKeyBuildVer)
                {
                    // Old HwIDEnrollment key means false key , here device is enrolled with old HWEID , so update it as true for recovery.
                    string hwIdEnrolment = GetRegValue(HKLMRegistry, "HwIdEnrollment");

                    // If device is Hardware Key enrolled previously, update as per new buildversion
                    if (!string.IsNullOrWhiteSpace(GetRegValue(Policies, "deviceID")) && hwIdEnrolment.Trim().ToLower().Equals("false"))
                    {
                        // Enable HwIdEnrollment since it's HWKey enrolled device. It will help in futher TA autoreregistrations.
                        SetRegValue(HKLMRegistry, "HwIdEnrollment", "True", RegistryValueKind.String);
                        //Delete PersistedRetryCount value
                        int PersistedRetryCount = 0;
                        // A missing or non-numeric value leaves PersistedRetryCount at 0, so
                        // nothing is written back.
                        Int32.TryParse(GetRegValue(HKLMRegistry, "PersistedRetryCount"), out PersistedRetryCount);
                        if (PersistedRetryCount > 0)
                        {
                            // Passed as the string "0" but stored with DWord kind.
                            SetRegValue(HKLMRegistry, "PersistedRetryCount", "0", RegistryValueKind.DWord);
                        }
                        //Make DeviceEnrolled as true
                        if (GetRegValue(HKLMRegistry, "DeviceEnrolled").Trim().ToLower().Equals("false"))
                        {
                            SetRegValue(HKLMRegistry, "DeviceEnrolled", "True", RegistryValueKind.String);
                        }
                    }

                    // Restarting IXVEVO DaaS Analytics services in order to enable servicemonitoring and failure recovery
                    try
                    {
                        // Each service gets its own 120000 ms budget. The stop wait gets the full
                        // budget, and the start wait gets what is left after the stop. If stopping
                        // took 30000 ms, the start waits up to 90000 ms.
                        int timeoutMilliseconds = 120000; //2 mins

                        using ServiceController hpLHAgent = new ServiceController("hpLHAgent");
                        using ServiceController hpLHWatchdog = new ServiceController("hpLHWatchdog");

                        //stop LHAgent
                        int startTickCount = Environment.TickCount;
                        TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                        // Stop is issued only when the status reads Running; any other status
                        // skips straight to the start check.
                        if (hpLHAgent.Status == ServiceControllerStatus.Running)
                        {
                            hpLHAgent.Stop();
                            hpLHAgent.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                        }

                        //start LHAgent
                        int currentTickCount = Environment.TickCount;
                        timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds - (currentTickCount - startTickCount));
                        // Start is issued only when the status now reads Stopped. This covers both
                        // a service stopped just above and one that was already stopped.
                        if (hpLHAgent.Status == ServiceControllerStatus.Stopped)
                        {
                            hpLHAgent.Start();
                            hpLHAgent.WaitForStatus(ServiceControllerStatus.Running, timeout);
                        }

                        //stop and start LHWatcher
                        int tickCount = Environment.TickCount;
                        // The watchdog is handled after the agent, with a fresh budget measured
                        // from tickCount rather than from the agent's start.
                        TimeSpan watchdogTimeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                        if (hpLHWatchdog.Status == ServiceControllerStatus.Running)
                        {
                            hpLHWatchdog.Stop();
                            hpLHWatchdog.WaitForStatus(ServiceControllerStatus.Stopped, watchdogTimeout);
                        }

                        int curTickCount = Environment.TickCount;
                        timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds - (curTickCount - tickCount));
                        if (hpLHWatchdog.Status == ServiceControllerStatus.Stopped)
                        {
                            hpLHWatchdog.Start();
                            hpLHWatchdog.WaitForStatus(ServiceControllerStatus.Running, timeout);
                        }
                    }
                    catch (Exception ex)
                    {
                        LOG.Warn($"Exception happened while trying to restart IXVEVO DaaS(TechPulse) services. Message: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.Warn($"Exception happened while trying to recover IXVEVO DaaS(TechPulse) installation. Message: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns true when the uninstall key under TaInstallerUtils.REGISTRY_KEY, named with the
        /// same code used as taUpgradeCode, cannot be opened under HKLM. It returns false when that
        /// key opens. The 64-bit registry view is used on 64-bit Windows.
        /// </summary>
        private static bool IsTMMSIInstalled()
        {
            bool isTMMSIInstalled = false;
            RegistryView registryView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;

            if (RegistryUtils.OpenRegistry(RegistryHive.LocalMachine, registryView, Path.Combine(TaInstallerUtils.REGISTRY_KEY, "{24CB35EB-F445-4061-8C3A-67D5631996C5}")) == null)
            {
                isTMMSIInstalled = true;
            }

            return isTMMSIInstalled;
        }

        /// <summary>
        /// Reads a priority name from configuration and applies it to this process only when
        /// Enum.TryParse accepts it. "BelowNormal" sets BelowNormal. An empty, null or unknown
        /// value leaves the current priority unchanged. This overload of TryParse is
        /// case-sensitive, so "belownormal" is rejected.
        /// </summary>
        private static void UpdateCoreProcessPriority()
        {
            bool isValidCoreProcessPriority = false;
            // This starting value appears only in the log text. The process priority changes only
            // after a parsed value has replaced it.
            ProcessPriorityClass CoreProcessPriority = ProcessPriorityClass.Normal;
            try
            {
                const string keyConfigCoreProcessPriority = "ProviderThrottle.taCoreProcessPriority";
                string configCoreProcessPriority = TaConfigurationFile.Instance.ReadString(keyConfigCoreProcessPriority);
                if(Enum.TryParse(configCoreProcessPriority,out ProcessPriorityClass newCoreProcessPriority))
                {
                    LOG.Info($"CoreProcessPriority set in config.Set ProcessPriority of core is '{newCoreProcessPriority}'");
                    CoreProcessPriority = newCoreProcessPriority;
                    isValidCoreProcessPriority = true;
                    

                }
                else
                {
                    LOG.Debug($"Unable to get CoreProcessPriority value from config. Key : '{keyConfigCoreProcessPriority}', value : '{configCoreProcessPriority}'.Set default ProcessPriority of core is '{CoreProcessPriority}'");
                }
            }
            catch(Exception ex)
            {
                LOG.Debug($"Error while getting CoreProcessPriority set default ProcessPriority of core is '{CoreProcessPriority}'.Exception : {ex}");

            }
            // Applying the priority has its own try, so a failure to set it is logged apart from a
            // failure to read it, and neither one stops Run.
            try
            {
               if (isValidCoreProcessPriority)
               {
                    Process.GetCurrentProcess().PriorityClass = CoreProcessPriority;
                } 
                

            }
            catch (Exception ex)
            {
                LOG.Debug($"Error while updating CoreProcessPriority.Exception : {ex}");

            }
        }
    }
}
