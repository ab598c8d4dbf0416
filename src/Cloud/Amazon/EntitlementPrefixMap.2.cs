using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud.Amazon
{
    class EntitlementPrefixMap
    {
        /// <summary>
        /// The JSON keys are fixed here, so renaming these properties does not change the wire
        /// format.
        /// </summary>
        [JsonProperty(PropertyName = "entitlement")]
        public string Entitlement { get; set; }

        [JsonProperty(PropertyName = "prefix")]
        public string Prefix { get; set; }
    }
}
