/*
 * Pairs a deployer with a prefix; Newtonsoft.Json uses the lowercase keys "deployer" and "prefix".
 */
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud.Amazon {
    class DeployerPrefixMap {
        [JsonProperty("deployer")]
        public string Deployer { get; set; }

        [JsonProperty("prefix")]
        public string Prefix { get; set; }
    }
}
