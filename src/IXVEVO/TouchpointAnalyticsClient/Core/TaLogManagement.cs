/*
 * Configures log4net for the client, closes it when asked, and prunes old log files. InitializeLog
 * loads one of two embedded XML configurations depending on test mode, grants the administrators
 * group access to the common data folder unless uninstalling, and then has the cleanup task remove
 * logs older than five days, swallowing any cleanup error. ShutdownLog closes log4net so that its
 * appenders let go of their files.
 */
using System;
using log4net;
using log4net.Config;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using log4net.Repository.Hierarchy;
using log4net.Appender;
using System.Reflection;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security.Principal;

namespace IXVEVO.TouchpointAnalyticsClient.Core
{
    /// <summary>
    /// Contains functions to manage the logs for TouchpointAnalyticsClient
    /// </summary>
    partial class TaLogManagement
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(TaLogManagement));

        #region Class 'LogFileCleanupTask'
        private partial class LogFileCleanupTask
        {
            #region Public Methods
            /// <summary>
            /// Deletes files in logDirectory whose names match prefix*.* and that were created
            /// before date, keeping the file named exactly as the prefix; a null or empty argument
            /// throws ArgumentException, while a missing directory or no matching files simply
            /// return.
            /// </summary>
            public void CleanUp(string logDirectory, string logPrefix, DateTime date)
            {
                if (string.IsNullOrEmpty(logDirectory))
                {
                    throw new ArgumentException("logDirectory is missing");
                }

                if (string.IsNullOrEmpty(logPrefix))
                {
                    throw new ArgumentException("logPrefix is missing");
                }

                DirectoryInfo directoryInfo = new DirectoryInfo(logDirectory);
                if (!directoryInfo.Exists)
                {
                    return;
                }

                FileInfo[] files = directoryInfo.GetFiles(String.Format("{0}*.*", logPrefix));
                if (files.Length == 0)
                {
                    return;
                }

                foreach (FileInfo file in files)
                {
                    // The name check ignores case: with prefix service.log, service.log is kept
                    // while service.log.1 created before the cutoff is deleted. CreationTime is
                    // local time, like the DateTime.Now cutoff.
                    if (string.Compare(file.Name, logPrefix, true) != 0 && file.CreationTime < date)
                    {
                        file.Delete();
                    }
                }
            }
            #endregion
        }
        #endregion

        private static void ClearOldLogs()
        {
            try
            {
                // The cutoff is in local time: run at noon, it marks noon five days earlier.
                DateTime dateTimeToCleanUp = DateTime.Now.AddDays(-5);

                LogFileCleanupTask cleanupTask = new LogFileCleanupTask();
                cleanupTask.CleanUp(dateTimeToCleanUp);
                cleanupTask.CleanUp("hp-touchpoint-analytics-service.log", dateTimeToCleanUp);
            }
            catch (Exception)
            {
                // Ignore the exception. No problem if the cleanup fails.
            }
        }        

        public static void ShutdownLog()
        {
            LOG.Info("Shutting down logging system.");
            // After this, log4net appenders are closed and further log calls write nothing until
            // logging is configured again.
            LogManager.Shutdown();
        }

        /// <summary>
        /// Set up the logging configuration for TouchponitAnalyticsClient
        /// </summary>
        /// <param name="uninstall">if this is called for uninstalling the logging system</param>
        public static void InitializeLog(bool uninstall = false)
        {
            //"Testing" environment should always enable debug logs
            if (TestingProperties.Instance.TestMode)
            {
                // Manifest resource names carry the default namespace and folder, so both names
                // here must match the embedded files exactly.
                using (Stream xmlStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TouchpointAnalyticsClientCore.Resources.log4net_debug.xml"))
                {
                    XmlConfigurator.Configure(xmlStream);
                }
            }
            else
            {
                using (Stream xmlStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TouchpointAnalyticsClientCore.Resources.log4net_release.xml"))
                {
                    XmlConfigurator.Configure(xmlStream);
                }
            }

            if (!uninstall)
            {
                //Add full access to Admin group so we can dependably clear out logs
                FileSystemUtils.AddACLtoAdmin(TouchpointAnalyticsClientConstants.CommonDataFolderPath, false);
            }

            // Runs after configuration in both modes, including uninstall.
            ClearOldLogs();
        }
    }
}
