/*
 * Checks that an error logged through LogManager and one logged through the event-log wrapper both
 * reach the text TestEnv.LogText returns. Each must appear in the layout the regexes expect: date,
 * time with milliseconds, a bracketed number, level, logger type name, and then the message.
 */
using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using Xunit;

namespace IXVEVO.TouchpointAnalyticsClient.API.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void ErrorAndEventLogErrorReachTheLogFile()
        {
            TestEnv.Reset();
            // A fresh GUID in both messages ties the matches to lines written by this run, not to
            // older ones in the same log.
            var mark = Guid.NewGuid().ToString("N");

            LogManager.GetLogger(typeof(LoggingTests)).ErrorFormat("logged {0}", mark);
            EventLogManager.GetEventLogWrapper(typeof(LoggingTests)).LogWindowsEventError("event " + mark, WindowsEventCodes.TRANSFER_ERROR);

            var log = TestEnv.LogText();
            Assert.Matches(@"\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} \[\d+\] ERROR IXVEVO\.TouchpointAnalyticsClient\.API\.Tests\.LoggingTests - logged " + mark, log);
            Assert.Matches(@"ERROR IXVEVO\.TouchpointAnalyticsClient\.API\.Tests\.LoggingTests - EventLog \d+ \(TRANSFER_ERROR\) Error: event " + mark, log);
        }
    }
}
