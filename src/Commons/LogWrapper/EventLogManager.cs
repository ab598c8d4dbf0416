using System;
using System.Diagnostics;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper
{
    public static class EventLogManager
    {
        public static IEventLog GetEventLogWrapper(Type type)
        {
            return new EventLogWrapper(type);
        }

        private sealed class EventLogWrapper : IEventLog
        {
            private readonly Type _type;

            public EventLogWrapper(Type type)
            {
                _type = type;
            }

            public void LogWindowsEventError(string message, WindowsEventCodes code)
            {
                EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Error, code, TouchpointAnalyticsClientConstants.ApplicationName, EventLogEntryType.Error, _type.FullName);
            }

            public void LogWindowsEventWarning(string message, WindowsEventCodes code)
            {
                EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Warning, code, TouchpointAnalyticsClientConstants.ApplicationName, EventLogEntryType.Warning, _type.FullName);
            }

            public void LogWindowsEventInformation(string message, WindowsEventCodes code)
            {
                EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Information, code, TouchpointAnalyticsClientConstants.ApplicationName, EventLogEntryType.Information, _type.FullName);
            }
        }
    }
}
