namespace IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper
{
    /// <summary>
    /// Writes entries to the Windows event log under the library's source.
    /// </summary>
    public interface IEventLog
    {
        void LogWindowsEventError(string message, WindowsEventCodes code);
        void LogWindowsEventWarning(string message, WindowsEventCodes code);
        void LogWindowsEventInformation(string message, WindowsEventCodes code);
    }
}
