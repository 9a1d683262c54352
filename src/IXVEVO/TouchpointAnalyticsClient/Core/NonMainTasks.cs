/*
 * Handles jobs outside the client's normal run: calling ServiceManager to remove the service and
 * launching the external uninstaller, disabling an older scheduled task through schtasks, and
 * copying data from the older product's folder under CommonApplicationData into this client's data
 * folder. Uninstall deals with the service first and shuts logging down before it starts a hidden
 * cmd.exe that waits five seconds and then runs the installer with uninstall flags. Migration is
 * skipped once the provider executions file exists, and each migrated file goes through
 * CryptoUtils.EncryptString and is written with FileVersioning between one BeginTransaction and
 * one Commit.
 */
using FusionManagedWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using log4net;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Principal;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Service;
using System.Security.Cryptography;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using log4net.Appender;
using log4net.Config;

namespace IXVEVO.TouchpointAnalyticsClient.Core
{
    class NonMainTasks
    {
        private static ILog LOG = LogManager.GetLogger(typeof(NonMainTasks));

        /// <summary>
        /// Returns true as soon as the uninstaller process has been started, not when uninstalling
        /// finishes, and false only if building or starting the process throws; UninstallService
        /// logs its own failures, so a service that could not be removed still leads to true.
        /// </summary>
        public static bool Uninstall()
        {
            try
            {
                UninstallService();

                // Start the uninstaller
                String uninstallFilePath = Path.Combine(TouchpointAnalyticsClientConstants.InstallerPath, TouchpointAnalyticsClientConstants.InstallerExeName);
                // cmd.exe is taken from the Windows System folder path rather than looked up
                // through PATH.
                string command = Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\cmd.exe";

                
                // /C makes cmd run the line and then close; timeout 5 delays the installer by five
                // seconds, and the quotes keep an install path containing spaces as one argument.
                string args = "/C timeout 5 & \"" + uninstallFilePath + "\" --uninstall --ignore-deployers";
                ProcessStartInfo psInfo = new ProcessStartInfo();
                psInfo.WindowStyle = ProcessWindowStyle.Hidden;                
                psInfo.CreateNoWindow = true;
                psInfo.UseShellExecute = false;
                psInfo.WorkingDirectory = Path.GetTempPath();
                psInfo.FileName = command;
                psInfo.Arguments = args;
                //to allow updater to log, releasing file lock
                TaLogManagement.ShutdownLog();
                // The started process is neither awaited nor kept, so this method returns while
                // cmd is still in its five-second wait.
                Process.Start(psInfo);
                
                return true;
            }
            catch (Exception ex)
            {
                LOG.Error("Error while performing uninstall operation", ex);
            }

            return false;
        }

        /// <summary>
        /// Tries the task name with the (HPSA) suffix when HpsaUtils reports it installed, and
        /// falls back to the plain name if that attempt fails; when no suffix was added the two
        /// names are equal, so the same task is not tried twice.
        /// </summary>
        internal static void DisableV3Task()
        {
            string v3TaskName = "Velvito-Calmelix\\IXVEVO Active Health\\IXVEVO Active Health Scan";
            // For newer Win versions (despite registry showing as full detection tool. Uses "(HPSA)" suffix as of 1/8/2018
            string taskName = v3TaskName + (HpsaUtils.HpsaInstalled ? " (HPSA)" : "");

            if (!DisableV3TaskCommand(taskName) && taskName != v3TaskName)
            {
                DisableV3TaskCommand(v3TaskName);
            }
        }

        /// <summary>
        /// Runs schtasks /Change /TN with the quoted task name and /DISABLE, and returns true only
        /// when schtasks exits within five seconds with code 0; a nonzero code, a timeout or any
        /// exception gives false, and nothing is thrown to the caller.
        /// </summary>
        internal static bool DisableV3TaskCommand(string taskName)
        {
            //lets disable the v3 task so it doesnt clash with v4.
            //if we get an exception scrap it we want to run the v4 part of the datacollect.
            try
            {
                string schtaskspath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "schtasks.exe");
                string schtasksargs = "/Change /TN \"" + taskName + "\" /DISABLE";
                ProcessStartInfo psInfo = new ProcessStartInfo();
                psInfo.UseShellExecute = false;
                psInfo.WorkingDirectory = TouchpointAnalyticsClientConstants.BaseExecutablePath;
                psInfo.FileName = schtaskspath;
                psInfo.CreateNoWindow = true;
                psInfo.Arguments = schtasksargs;
                LOG.Debug("Starting command to disable v3 task.");
                using Process p = Process.Start(psInfo);
                // WaitForExit returns on exit or after the timeout, and HasExited is what decides
                // the branch below.
                p.WaitForExit(5 * 1000);  //Wait 5 seconds for request to return
                if (p.HasExited)
                {
                    LOG.Debug(String.Format("Disable v3 task process returned code {0} for task name {1}", p.ExitCode, taskName));
                    if (p.ExitCode == 0)
                    {
                        return true;
                    }
                }
                else
                {
                    LOG.Warn("Unable to disable v3 task. schtasks didn't return in less than 5s.");
                    // A schtasks still running after five seconds is killed; the using declaration
                    // then disposes the Process object.
                    p.Kill();
                }
            }
            catch (Exception e)
            {
                LOG.Error("Unable to disable v3 task", e);
            }

            return false;
        }

        /// <summary>
        /// Copies the ID, history, compressed history, state and offline cache of the older product
        /// into this client's data folder. Each section runs only if its source exists, and each
        /// file has its own try block, so one bad file is logged and skipped. Errors outside those
        /// blocks, such as failing to read the properties file, leave the method before Commit is
        /// reached.
        /// </summary>
        internal static void MigrateV3DataIfNeeded()
        {
            //If provider executions exist, we've migrated already and shouldn't re-migrate data since it can cause a terrible situation of duplicate events
            if (File.Exists(TouchpointAnalyticsClientConstants.ProviderExecutionsFilePath))
            {
                LOG.Debug("Already ran v4 providers, not migrating v3...");
                return;
            }
            LOG.InfoFormat("No provider execution information. Migrating v3 data...");
            // Every SetString below belongs to this transaction, which is committed once at the
            // end after all sections have run.
            FileVersioning.Instance.BeginTransaction();

            #region V3DirectoryStuff
            String commonAppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            String hpActiveHealthAppDataFolder = Path.Combine(commonAppDataFolder, "Velvito-Calmelix", "IXVEVO Active Health");
            String hpTouchpointAnalyticsClientAppDataFolder = TouchpointAnalyticsClientConstants.CommonDataFolderPath;
            #endregion

            #region Migrate ID
            FileInfo v3IdFile = new FileInfo(Path.Combine(hpActiveHealthAppDataFolder, "ActiveHealthProperties.ini"));
            if (v3IdFile.Exists)
            {
                LOG.Info("Migrating ActiveHealthId...");
                string ahId = null;
                // Read the file line by line.
                foreach (string line in File.ReadLines(v3IdFile.FullName))
                {
                    // Only the first line containing the key is used; Split('=')[1] takes the text
                    // between the first and second '=', so ActiveHealthID=abc gives abc, and a
                    // line with nothing after '=' gives an empty ID rather than null.
                    if (line.Contains("ActiveHealthID="))
                    {
                        ahId = line.Split('=')[1];
                        break;
                    }
                }
                if (ahId == null)
                {
                    //Should never happen...
                    LOG.Info("ActiveHealthId not found...");
                }
                else
                {
                    BaseTouchpointAnalyticsClientPropertiesIni.TouchpointAnalyticsClientID = ahId;
                }
            }
            #endregion

            #region Migrate History
            DirectoryInfo v3HistoryDir = new DirectoryInfo(Path.Combine(hpActiveHealthAppDataFolder, "History"));
            if (v3HistoryDir.Exists)
            {
                LOG.InfoFormat("Migrating history...");
                // History .json files keep their names and are written, encrypted, into a History
                // subfolder of the client's data folder.
                foreach (FileInfo fileInfo in v3HistoryDir.EnumerateFiles("*.json"))
                {
                    try
                    {
                        String encryptedHistory = CryptoUtils.EncryptString(File.ReadAllText(fileInfo.FullName));
                        FileInfo f = new FileInfo(Path.Combine(hpTouchpointAnalyticsClientAppDataFolder, "History", fileInfo.Name));
                        // Directory.Create makes any missing folders along the path and does
                        // nothing when they already exist.
                        f.Directory.Create();
                        FileVersioning.Instance.SetString(f, encryptedHistory);
                    }
                    catch (Exception e)
                    {
                        LOG.Error("Unable to migrate history file " + fileInfo.Name, e);
                    }
                }
            }
            #endregion

            #region Migrate C.History
            DirectoryInfo v3CompressedHistoryDir = new DirectoryInfo(Path.Combine(hpActiveHealthAppDataFolder, "History", "Compressed"));
            if (v3CompressedHistoryDir.Exists)
            {
                LOG.InfoFormat("Migrating compressed history...");
                // Only the first entry of each .zip is read; an archive with no entries throws on
                // Entries[0], which the per-file catch logs.
                foreach (FileInfo fileInfo in v3CompressedHistoryDir.EnumerateFiles("*.zip"))
                {
                    try
                    {
                        //open zip file
                        using (Stream zipStream = fileInfo.OpenRead())
                        using (ZipArchive archive = new ZipArchive(zipStream))
                        {
                            //open first file in zip archive
                            using (Stream archiveStream = archive.Entries[0].Open())
                            {
                                //read data from zip
                                using (StreamReader streamReader = new StreamReader(archiveStream))
                                {
                                    String encryptedHistory = CryptoUtils.EncryptString(streamReader.ReadToEnd());
                                    // The entry's text is stored encrypted, like the other history
                                    // files, under the same name with a .gz extension.
                                    FileInfo f = new FileInfo(Path.Combine(hpTouchpointAnalyticsClientAppDataFolder, "History", "Compressed", fileInfo.Name.Replace(fileInfo.Extension, ".gz"))); //should be gz
                                    f.Directory.Create();
                                    FileVersioning.Instance.SetString(f, encryptedHistory);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        LOG.Error("Unable to migrate compressed history file " + fileInfo.Name, e);
                    }
                }
            }
            #endregion

            #region Migrate State
            DirectoryInfo v3StateDir = new DirectoryInfo(Path.Combine(hpActiveHealthAppDataFolder, "Agent State"));
            if (v3StateDir.Exists)
            {
                LOG.InfoFormat("Migrating state...");
                // State .dat files are renamed by two case-sensitive replacements in order, so
                // ActiveHealthAgent.dat becomes ActiveHealthProvider.dat and then
                // TouchpointAnalyticsClientProvider.dat, stored under the Provider State folder.
                foreach (FileInfo fileInfo in v3StateDir.EnumerateFiles("*.dat"))
                {
                    try
                    {
                        String encryptedState = CryptoUtils.EncryptString(File.ReadAllText(fileInfo.FullName));
                        FileInfo f = new FileInfo(Path.Combine(hpTouchpointAnalyticsClientAppDataFolder, "Provider State", fileInfo.Name.Replace("Agent", "Provider").Replace("ActiveHealth", "TouchpointAnalyticsClient")));
                        f.Directory.Create();
                        FileVersioning.Instance.SetString(f, encryptedState);
                    }
                    catch (Exception e)
                    {
                        LOG.Error("Unable to migrate state file " + fileInfo.Name, e);
                    }
                }
            }
            #endregion            

            #region Migrate Offline Cache
            // Files waiting for a later upload keep the same Transfer Interface and retry-later
            // subfolders in the new data folder.
            DirectoryInfo v3CacheDir = new DirectoryInfo(Path.Combine(hpActiveHealthAppDataFolder, "Transfer Interface", "retry-later"));
            if (v3CacheDir.Exists)
            {
                LOG.InfoFormat("Migrating cached files...");
                foreach (FileInfo fileInfo in v3CacheDir.EnumerateFiles("*.json"))
                {
                    try
                    {
                        String encryptedFile = CryptoUtils.EncryptString(File.ReadAllText(fileInfo.FullName));
                        FileInfo f = new FileInfo(Path.Combine(hpTouchpointAnalyticsClientAppDataFolder, "Transfer Interface", "retry-later", fileInfo.Name));
                        f.Directory.Create();
                        FileVersioning.Instance.SetString(f, encryptedFile);
                    }
                    catch (Exception e)
                    {
                        LOG.Error("Unable to migrate cached file " + fileInfo.Name, e);
                    }
                }
            }
            #endregion

            // Reached only if no section threw outside its per-file try blocks; failures of single
            // files do not stop the commit.
            FileVersioning.Instance.Commit();
        }

        /// <summary>
        /// Calls ServiceManager.Uninstall only when IsInstalled reports true; otherwise it only
        /// logs a warning, and an uninstall error is logged, never thrown, so callers carry on.
        /// </summary>
        internal static void UninstallService()
        {
            LOG.Info("Uninstalling IXVEVO Touchpoint Analytics Client Service");
            if (ServiceManager.IsInstalled())
            {
                try
                {
                    ServiceManager.Uninstall();
                    LOG.Info("Service uninstalled");
                }
                catch (Exception e)
                {
                    LOG.Error("Unable to uninstall service due to an error", e);
                }
            }
            else
            {
                LOG.Warn("Service is not installed");
            }           
        }
    }
}
