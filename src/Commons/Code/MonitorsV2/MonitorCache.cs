using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.MonitorsV2
{
    /// <summary>The records a monitor has cached (encrypted JSON lines) since they were last taken.</summary>
    public class MonitorCache : SerializedCache
    {
        private MonitorCache(string monitor)
            : base(Path.Combine(TouchpointAnalyticsClientConstants.MONITOR_HISTORY_FOLDER, monitor + ".cache"), typeof(MonitorDataClass), monitor, 10485760)
        {
        }

        public static MonitorCache ForMonitor(string monitor)
        {
            return new MonitorCache(monitor);
        }

        /// <summary>Takes every record whose file is unchanged since the monitor wrote it, and empties the cache.</summary>
        public List<MonitorDataClass> PopAll()
        {
            LoadFromFile(true);
            BackingFile.Delete();
            return DeserealizedList.Cast<MonitorDataClass>().ToList();
        }
    }
}
