using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using log4net;
using System;
using System.Diagnostics;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Writes entries to the Windows event log. A failure to write is logged and never thrown.
    /// </summary>
    public static class EventLogUtils
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(EventLogUtils));
        private const int MAX_MESSAGE_LENGTH = 31000;

        /// <param name="category">Prefixed to the message, e.g. the class that reports it.</param>
        /// <param name="criticalType">An Error here also records the message as a critical event of this run.</param>
        public static void WriteEntryInEvents(string message, EventLogEntryType type, WindowsEventCodes eventCode,
            string category = null, EventLogEntryType criticalType = EventLogEntryType.Information,
            string source = TouchpointAnalyticsClientConstants.ApplicationName, string logName = "Application")
        {
            if (criticalType == EventLogEntryType.Error)
                LOG.Error(message);
            try
            {
                string text = string.IsNullOrEmpty(category) ? message : "[" + category + "] " + message;
                if (text.Length > MAX_MESSAGE_LENGTH)
                    text = text.Substring(0, MAX_MESSAGE_LENGTH);
                if (!EventLog.SourceExists(source))
                    EventLog.CreateEventSource(source, logName);
                EventLog.WriteEntry(source, text, type, (int)eventCode);
            }
            catch (Exception e)
            {
                LOG.Warn("Unable to write in the event log: " + e.Message);
            }
        }
    }
}
