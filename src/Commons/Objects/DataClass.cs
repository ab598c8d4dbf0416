using System;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>One record collected by a provider; its key comes from its DataClassKey attribute.</summary>
    public abstract class DataClass
    {
        [JsonProperty("ClassVersion")]
        public abstract string ClassVersion { get; }

        [JsonProperty("DateTime")]
        public abstract DateTime DateTime { get; set; }

        [JsonProperty("Instance")]
        public int Instance { get; set; }
    }
}
