namespace IXVEVO.TouchpointAnalyticsClient.API.Providers.HPApps
{
    using System.IO;
    using Commons.Properties;
    using History;

    /// <summary>The history file of an HPAppsProvider as a whole (each app also has its own).</summary>
    internal class HPAppsHistoryFileFacade : HistoryFile
    {
        public HPAppsHistoryFileFacade(int maxFileSize)
            : base(Path.Combine(TouchpointAnalyticsClientConstants.HistoryFolder, "HPApps.json"), typeof(HPAppsBaseDataClass), "HPApps", maxFileSize)
        {
        }
    }
}
