namespace IXVEVO.TouchpointAnalyticsClient.API.Providers.HPApps
{
    using System;

    /// <summary>
    /// Last collection date of an application
    /// </summary>
    public class AppCollectionStatus
    {
        /// <summary>
        /// Application name
        /// </summary>
        public string AppName { get; set; }

        /// <summary>
        /// Date of the last collection
        /// </summary>
        public DateTime LastCollectionDate { get; set; }
    }
}
