using System;
using System.Diagnostics;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper
{
    public static class EventLogUtils
    {
        /// <summary>
        /// Writes the entry with the given type to the Application event log under the source;
        /// where the event log can't be written (no rights, or no event log as under Mono on Linux)
        /// the entry goes to the log file at the fallback level instead.
        /// </summary>
        public static void WriteEntryInEvents(string message, EventLogEntryType entryType, WindowsEventCodes eventCode, string source, EventLogEntryType fallbackType, string logger = null)
        {
            try
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                {
                    throw new PlatformNotSupportedException("No Windows event log on this system");
                }

                if (!EventLog.SourceExists(source))
                {
                    EventLog.CreateEventSource(source, "Application");
                }

                EventLog.WriteEntry(source, message, entryType, (int)eventCode);
            }
            catch (Exception exception)
            {
                var level = fallbackType == EventLogEntryType.Error ? "ERROR" : fallbackType == EventLogEntryType.Warning ? "WARN" : "INFO";
                LogManager.Write(level, logger ?? source, string.Format("EventLog {0} ({1}) {2}: {3}", (int)eventCode, eventCode, entryType, message),
                    exception is PlatformNotSupportedException ? null : exception);
            }
        }
    }
}
