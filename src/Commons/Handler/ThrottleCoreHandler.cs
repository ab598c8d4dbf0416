/*
 * Measures this process's share of all processors between successive calls and pauses the caller
 * for a second when that share exceeds the configured limit. Each call compares total processor
 * time and wall time with the readings left by the previous call or by construction, then takes
 * new readings, so each instance keeps its own baseline.
 */
using System;
using System.Diagnostics;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Handler
{
    /// <summary>
    /// Keeps provider runs from loading the machine: when "general.providerCpuLimitPercent" is set
    /// and this process used more CPU than that since the last check, the next provider waits.
    /// </summary>
    public class ThrottleCoreHandler
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ThrottleCoreHandler));

        /// <summary>
        /// The baseline is taken at construction, so the first check covers the time since the
        /// handler was made.
        /// </summary>
        private TimeSpan _lastCpu = Process.GetCurrentProcess().TotalProcessorTime;
        private DateTime _lastCheck = DateTime.UtcNow;

        public bool Enable
        {
            get { return LimitPercent.HasValue; }
        }

        public string ProviderName { get; set; }

        private static int? LimitPercent
        {
            get { return TaConfigurationFile.Instance.ReadInt("general.providerCpuLimitPercent"); }
        }

        public void CheckThrottleRequired()
        {
            var cpu = Process.GetCurrentProcess().TotalProcessorTime;
            var wall = DateTime.UtcNow - _lastCheck;
            // Share of all cores: for example, 2000 ms of CPU over 1000 ms of wall time on 4
            // processors gives 2000*100/(1000*4) = 50. A zero or negative interval counts as 0.
            var used = wall.TotalMilliseconds <= 0 ? 0 : (cpu - _lastCpu).TotalMilliseconds * 100 / (wall.TotalMilliseconds * Environment.ProcessorCount);
            // With no limit configured, LimitPercent is null and the lifted comparison is false,
            // so nothing waits.
            if (used > LimitPercent)
            {
                LOG.InfoFormat("CPU use {0:0}% above limit, {1} waits", used, ProviderName);
                Thread.Sleep(1000);
            }
            // New readings are taken after any sleep, so the pause itself isn't counted in the
            // next interval.
            _lastCpu = Process.GetCurrentProcess().TotalProcessorTime;
            _lastCheck = DateTime.UtcNow;
        }
    }
}
