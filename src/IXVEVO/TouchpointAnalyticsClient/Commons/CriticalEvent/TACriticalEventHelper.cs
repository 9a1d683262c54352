using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using log4net;
using log4net.Appender;
using log4net.Core;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.CriticalEvent
{
    /// <summary>
    /// The run's errors are kept by the "CriticalEvents" memory appender of the log configuration;
    /// CommitEvents appends them to CriticalEvents.log in the data folder.
    /// </summary>
    public class TACriticalEventHelper
    {
        public static readonly string CRITICAL_EVENTS_FILE = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "CriticalEvents.log");

        public void CommitEvents()
        {
            try
            {
                MemoryAppender appender = LogManager.GetRepository().GetAppenders().OfType<MemoryAppender>().FirstOrDefault(a => a.Name == "CriticalEvents");
                if (appender == null)
                    return;
                LoggingEvent[] events = appender.PopAllEvents();
                if (events.Length == 0)
                    return;
                var text = new StringBuilder();
                foreach (LoggingEvent e in events)
                    text.AppendLine(string.Format("{0:o} {1} {2} - {3}", e.TimeStamp, e.Level, e.LoggerName, e.RenderedMessage));
                Directory.CreateDirectory(Path.GetDirectoryName(CRITICAL_EVENTS_FILE));
                File.AppendAllText(CRITICAL_EVENTS_FILE, text.ToString());
            }
            catch (Exception)
            {
                // Nothing can be reported this late in the exit.
            }
        }
    }
}
