/*
 * Runs the one-shot tasks that the command line dispatches: installing and removing the Windows
 * service, the two halves of an update, and storing the account name. Each entry point first
 * initialises the log and then works through ServiceManager to stop, remove, install or start the
 * service. PrepareUpdate and FinalizeUpdate are a pair. The first suspends HEPHelper monitoring,
 * ends other client processes and stops the service. The second cleans GPU leftovers, starts the
 * service and resumes monitoring. KillOtherClientProcesses is shared by Uninstall and
 * PrepareUpdate, so other running copies of the executable are ended before the service is
 * touched.
 */
using IXVEVO.TouchpointAnalyticsClient.API.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using log4net;
using System;
using System.Diagnostics;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils;
using TouchpointAnalyticsClientCore.Code.TouchpointAnalyticsClient.Core.HEPCommunication;

namespace IXVEVO.TouchpointAnalyticsClient.Core
{
    internal class CommandLineStandaloneTasks
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(CommandLineStandaloneTasks));

        /// <summary>
        /// Ends every process whose name matches the client executable except the current one, so
        /// the caller survives. A failing Kill is not caught here and propagates to the caller.
        /// </summary>
        public static void KillOtherClientProcesses()
        {
            int currentPid = Process.GetCurrentProcess().Id;
            foreach (Process p in Process.GetProcessesByName(
                TouchpointAnalyticsClientConstants.ExeName))
            {
                if (p.Id != currentPid)
                {
                    p.Kill();
                }
            }
        }

        /// <summary>
        /// The two separate try blocks mean a failure in killing GPU processes does not skip
        /// removing the manufacturer info file. Both kinds of failure are only logged.
        /// </summary>
        public static void CleanGPUClientInfo()
        {
            LOG.InfoFormat("cleaning GPU client on update");
            try
            {
                new Commons.Handler.GPUProcessInfoHandler().KillAllGpuProcess();
            }
            catch (Exception ex)
            {
                LOG.InfoFormat("Error while killing GPU Process : " + ex.Message);
            }
            // The manufacturer text is taken before DeleteFile runs. It goes to the Windows event
            // log only when the GraphicsInfoProcss.LogJsonOnUpdate setting reads true.
            try
            {
                GraphicsManufacturerHelper graphicsManufacturerHelper = new GraphicsManufacturerHelper();
                var manufacturerInfo = graphicsManufacturerHelper.ToString();
                var enableLog = TaConfigurationFile.Instance.ReadBool("GraphicsInfoProcss.LogJsonOnUpdate");
                if (enableLog == true)
                {
                    Commons.Utils.EventLogUtils.WriteEntryInEvents(manufacturerInfo, EventLogEntryType.Information, WindowsEventCodes.GRAPHICS_INFO_JSON, TouchpointAnalyticsClientConstants.ApplicationName, EventLogEntryType.Information);
                }
                graphicsManufacturerHelper.DeleteFile();
            }
            catch (Exception ex)
            {
                LOG.InfoFormat("Error while removing manufacturer info file : " + ex.Message);
            }
        }
        /// <summary>
        /// The configuration write sits between FileVersioning's BeginTransaction and Commit, so
        /// the new AccountName is committed as one step. The log is reopened without starting a new
        /// file.
        /// </summary>
        internal static void SetAccountName(string accountName)
        {
            TaLogManagement.InitializeLog(generateNewLogFile: false);

            FileVersioning.Instance.BeginTransaction();
            LOG.InfoFormat("Setting AccountName to: {0}", accountName);
            TouchpointAnalyticsClientGeneralConfiguration.AccountName = accountName;
            FileVersioning.Instance.Commit();
        }

        /// <summary>
        /// Returns false only when ServiceManager.Uninstall throws. If the service is still
        /// installed afterwards, Exit is called with SERVICE_INSTALLATION_FAILED instead. The
        /// service is stopped before removal, and the log is shut down before the common data
        /// folder is deleted recursively. Only UnauthorizedAccessException from that delete is
        /// caught, so other IO errors propagate.
        /// </summary>
        public static bool Uninstall()
        {
            TaLogManagement.InitializeLog(generateNewLogFile: true);

            LOG.InfoFormat("Uninstalling");

            KillOtherClientProcesses();

            if (Service.ServiceManager.IsRunning())
            {
                Service.ServiceManager.Stop();
            }

            if (Service.ServiceManager.IsInstalled())
            {
                try
                {
                    Service.ServiceManager.Uninstall();
                    if (Service.ServiceManager.IsInstalled())
                    {
                        TouchpointAnalyticsClientApplication.Exit(
                            TouchpointAnalyticsClientApplication.ExitCode.SERVICE_INSTALLATION_FAILED, true
                            );
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
            TaLogManagement.ShutdownLog();
            try
            {
                Directory.Delete(TouchpointAnalyticsClientConstants.CommonDataFolderPath, true);
            }
            catch (UnauthorizedAccessException ex)
            {
                LOG.Info("Exception in deleting file : " + ex.Message);
            }
            return true;
        }

        /// <summary>
        /// Any existing service is removed first. That uninstall is outside the try, so its
        /// exceptions propagate. An exception from install or start is logged as fatal and ends
        /// with SERVICE_INSTALLATION_FAILED. The given arguments go to Start.
        /// </summary>
        public static void Install(string[] args = null)
        {
            TaLogManagement.InitializeLog(generateNewLogFile: false);

            LOG.InfoFormat("Installing...");
            LOG.InfoFormat("Installing service...");

            if (Service.ServiceManager.IsInstalled())
            {
                LOG.InfoFormat("TA Service detected..");
                Service.ServiceManager.Uninstall();
            }
            try
            {
                Service.ServiceManager.Install();
                Service.ServiceManager.Start(args);
            }
            catch (Exception ex)
            {
                LOG.Fatal(ex);
                TouchpointAnalyticsClientApplication.Exit(
                    TouchpointAnalyticsClientApplication.ExitCode.SERVICE_INSTALLATION_FAILED, true
                    );
            }
            LOG.InfoFormat("Successfully installed");
        }

        public static void PrepareUpdate()
        {
            TaLogManagement.InitializeLog(generateNewLogFile: false);
            LOG.InfoFormat("Preparing update...");

            // Braces are stripped before Connect, e.g. "{1234-ABCD}" becomes "1234-ABCD".
            string productCode = TaInstallerUtils.PRODUCT_CODE.Replace("{", "");
            productCode = productCode.Replace("}", "");

            // Monitoring is suspended only if Connect succeeds; a failed connection does not stop
            // the rest of the preparation.
            HEPHelper hepHelper = new HEPHelper();
            if (hepHelper.Connect(productCode))
            {
                hepHelper.SuspendMonitoring();
            }

            KillOtherClientProcesses();
            if (Service.ServiceManager.IsRunning())
            {
                Service.ServiceManager.Stop();
            }
            LOG.InfoFormat("Prepared update");
        }

        public static void FinalizeUpdate(string[] args = null)
        {
            TaLogManagement.InitializeLog(generateNewLogFile: false);
            LOG.InfoFormat("Finalizing update...");
            // Reverses PrepareUpdate: GPU leftovers are cleaned and the service is started before
            // monitoring is resumed through the same brace-stripped product code.
            CleanGPUClientInfo();
            Service.ServiceManager.Start(args);

            string productCode = TaInstallerUtils.PRODUCT_CODE.Replace("{", "");
            productCode = productCode.Replace("}", "");

            HEPHelper hepHelper = new HEPHelper();
            if (hepHelper.Connect(productCode))
            {
                hepHelper.ResumeMonitoring();
            }

            LOG.InfoFormat("Finalized update");
        }
    }
}
