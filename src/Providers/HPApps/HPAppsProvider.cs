namespace IXVEVO.TouchpointAnalyticsClient.API.Providers.HPApps
{
    using System.Collections.Generic;
    using Commons.Objects;
    using Meta;

    /// <summary>A provider that collects for several apps; each app keeps its own history file.</summary>
    public abstract class HPAppsProvider : Provider
    {
        public List<HPAppMetadata> AppsMetadata { get; protected set; } = new List<HPAppMetadata>();
    }
}
