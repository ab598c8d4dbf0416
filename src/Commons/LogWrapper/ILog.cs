using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper
{
    /// <summary>
    /// Logger handed out by LogManager; every call writes one line to the library log file.
    /// </summary>
    public interface ILog
    {
        void Debug(object message, Exception exception = null);
        void DebugFormat(string format, params object[] args);
        void Info(object message, Exception exception = null);
        void InfoFormat(string format, params object[] args);
        void Warn(object message, Exception exception = null);
        void WarnFormat(string format, params object[] args);
        void Error(object message, Exception exception = null);
        void ErrorFormat(string format, params object[] args);
    }
}
