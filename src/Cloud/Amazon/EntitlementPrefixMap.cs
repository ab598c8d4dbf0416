/*
 * Pairs an entitlement with a prefix; Newtonsoft.Json uses the lowercase keys "entitlement" and
 * "prefix".
 */
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud.Amazon {
    class EntitlementPrefixMap {
        [JsonProperty("entitlement")]
        public string Entitlement { get; set; }

        [JsonProperty("prefix")]
        public string Prefix { get; set; }
    }
}
