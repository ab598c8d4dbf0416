/*
 * Pairs an app name with a history file name.
 */
namespace IXVEVO.TouchpointAnalyticsClient.API.Providers.HPApps.Meta
{
    public class HPAppMetadata
    {
        public string AppName { get; set; }

        public string HistoryFileName { get; set; }
    }
}
