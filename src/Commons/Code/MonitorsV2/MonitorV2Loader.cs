using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.MonitorsV2
{
    /// <summary>The monitors that have left data: one "&lt;monitor&gt;.cache" file each in the monitor history folder.</summary>
    public class MonitorV2Loader
    {
        public List<string> LoadProviders()
        {
            var folder = new DirectoryInfo(TouchpointAnalyticsClientConstants.MONITOR_HISTORY_FOLDER);
            return folder.Exists ? folder.GetFiles("*.cache").Select(file => Path.GetFileNameWithoutExtension(file.Name)).ToList() : new List<string>();
        }
    }
}
