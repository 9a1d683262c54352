using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using log4net;
using System;
using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.Core
{
    /// <summary>
    /// Where the log files live: TouchpointAnalyticsClient.log and its older copies, in the data
    /// folder.
    /// </summary>
    partial class TaLogManagement
    {
        private const string LOG_FILE_NAME = "TouchpointAnalyticsClient.log";

        static TaLogManagement()
        {
            GlobalContext.Properties["LogFolder"] = TouchpointAnalyticsClientConstants.CommonDataFolderPath;
        }

        /// <summary>
        /// Starts logging; with generateNewLogFile the current log file is set aside first, so this
        /// run writes a fresh one. The command-line tasks call this form.
        /// </summary>
        public static void InitializeLog(bool generateNewLogFile, bool uninstall = false)
        {
            if (generateNewLogFile)
            {
                LogManager.Shutdown();
                string logFile = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, LOG_FILE_NAME);
                if (File.Exists(logFile))
                    File.Move(logFile, logFile + "." + DateTime.Now.ToString("yyyyMMddHHmmss"));
            }
            InitializeLog(uninstall);
        }

        private partial class LogFileCleanupTask
        {
            public void CleanUp(DateTime date)
            {
                CleanUp(LOG_FILE_NAME, date);
            }

            public void CleanUp(string logPrefix, DateTime date)
            {
                CleanUp(TouchpointAnalyticsClientConstants.CommonDataFolderPath, logPrefix, date);
            }
        }
    }
}
