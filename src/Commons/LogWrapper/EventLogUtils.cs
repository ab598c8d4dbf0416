using System;
using System.Diagnostics;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper
{
    public static class EventLogUtils
    {
        /// <summary>
        /// Writes the entry with the given type to the event log (Application unless logName names
        /// another) under the source (or logSource when given);
        /// where the event log can't be written (no rights, or no event log as under Mono on Linux)
        /// the entry goes to the log file at the fallback level instead.
        /// </summary>
        public static void WriteEntryInEvents(string message, EventLogEntryType entryType, WindowsEventCodes eventCode, string source, EventLogEntryType fallbackType, string logName = "Application", string logSource = null)
        {
            try
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                {
                    throw new PlatformNotSupportedException("No Windows event log on this system");
                }

                source = logSource ?? source;
                if (!EventLog.SourceExists(source))
                {
                    EventLog.CreateEventSource(source, logName);
                }

                EventLog.WriteEntry(source, message, entryType, (int)eventCode);
            }
            catch (Exception exception)
            {
                var level = fallbackType == EventLogEntryType.Error ? "ERROR" : fallbackType == EventLogEntryType.Warning ? "WARN" : "INFO";
                LogManager.Write(level, logSource ?? source, string.Format("EventLog {0} ({1}) {2}: {3}", (int)eventCode, eventCode, entryType, message),
                    exception is PlatformNotSupportedException ? null : exception);
            }
        }
    }
}
