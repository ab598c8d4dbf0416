namespace IXVEVO.TouchpointAnalyticsClient.API.Providers.HPApps
{
    using Commons.Objects;

    /// <summary>A data class of one app of an HPAppsProvider.</summary>
    public abstract class HPAppsBaseDataClass : DataClass
    {
        public string AppName { get; set; }
    }
}
