using System;
using System.Threading;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper
{
    /// <summary>Knows whether the process is shutting down (AppDomain unloading or process exit).</summary>
    public sealed class SystemManager
    {
        public static SystemManager Instance { get; } = new SystemManager();

        private volatile bool _stopping;

        private SystemManager()
        {
            AppDomain.CurrentDomain.ProcessExit += (sender, args) => _stopping = true;
            AppDomain.CurrentDomain.DomainUnload += (sender, args) => _stopping = true;
        }

        /// <summary>True while the process keeps running.</summary>
        public bool NotifyCoreStatus()
        {
            return !_stopping;
        }

        /// <summary>Waits the given time unless the process is shutting down.</summary>
        public void SleepIfNotRunning(int milliseconds)
        {
            if (!_stopping && milliseconds > 0)
            {
                Thread.Sleep(milliseconds);
            }
        }
    }
}
