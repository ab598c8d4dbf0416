/*
 * Hands out IEventLog objects bound to a type. Each writes Error, Warning or Information entries
 * to the Application log through EventLogUtils, which falls back to the log file at the same level
 * when the event log can't be written.
 */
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

        /// <summary>The wrapper for the type of the given object (e.g. a provider).</summary>
        public static IEventLog GetEventLogWrapper(object owner)
        {
            // Uses the runtime type, so a subclass instance logs under the subclass name; a null
            // owner throws NullReferenceException.
            return new EventLogWrapper(owner.GetType());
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
                // The type's full name goes in as logSource, so the event source, created in
                // Application on first use, is that name and not ApplicationName; the same entry
                // type is passed as the fallback level.
                EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Error, code, TouchpointAnalyticsClientConstants.ApplicationName, EventLogEntryType.Error, "Application", _type.FullName);
            }

            public void LogWindowsEventWarning(string message, WindowsEventCodes code)
            {
                EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Warning, code, TouchpointAnalyticsClientConstants.ApplicationName, EventLogEntryType.Warning, "Application", _type.FullName);
            }

            public void LogWindowsEventInformation(string message, WindowsEventCodes code)
            {
                EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Information, code, TouchpointAnalyticsClientConstants.ApplicationName, EventLogEntryType.Information, "Application", _type.FullName);
            }
        }
    }
}
