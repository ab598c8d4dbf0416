namespace IXVEVO.TouchpointAnalyticsClient.API.Providers.HPApps
{
    using System;
    using Commons.Json;
    using Newtonsoft.Json;

    /// <summary>
    /// JSON names are short codes ("V", "DT", "1" to "8"). Renaming a C# property does not change
    /// the payload, but changing a JsonProperty value does.
    /// </summary>
    public class AppSession
    {
        [JsonProperty("V")]
        public string Version { get; set; }

        /// <summary>
        /// The date uses the client's own converter, so its wire format follows that converter
        /// rather than the Json.NET default.
        /// </summary>
        [JsonProperty("DT")]
        [JsonConverter(typeof(TouchpointAnalyticsClientDateTimeConverter))]
        public DateTime Date { get; set; }

        /// <summary>
        /// Application name
        /// </summary>
        [JsonProperty("1")]
        public string ApplicationName { get; set; }

        /// <summary>
        /// Application version
        /// </summary>
        [JsonProperty("2")]
        public string ApplicationVersion { get; set; }

        /// <summary>
        /// Session ID
        /// </summary>
        [JsonProperty("3")]
        public string SessionId { get; set; }

        /// <summary>
        /// Session duration
        /// </summary>
        [JsonProperty("4")]
        public int SessionDuration { get; set; }

        /// <summary>
        /// Local user id
        /// </summary>
        [JsonProperty("5")]
        public string UserID { get; set; }

        /// <summary>
        /// Operating system name
        /// </summary>
        [JsonProperty("6")]
        public string OperatingSystemName { get; set; }

        /// <summary>
        /// AppAnalytics TestFlag
        /// Indicates the environment of the payload
        /// </summary>
        [JsonProperty("7")]
        public string TestFlag { get; set; }

        /// <summary>
        /// AppAnalytics initiated default setting
        /// </summary>
        [JsonProperty("8")]
        public string initiated { get; set; } = "initiated_default_setting";
    }
}
