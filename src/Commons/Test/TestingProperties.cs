/*
 * Exposes test switches as properties. Each one reads TaConfigurationFile.Instance on every access
 * rather than caching a value.
 */
using System.Collections.Generic;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Test
{
    /// <summary>
    /// Test-only switches read from the configuration: "test.mode", "test.hashBucket",
    /// "test.providerWhitelist" and "test.providerBlacklist" (data class keys).
    /// </summary>
    public sealed class TestingProperties
    {
        public static TestingProperties Instance { get; } = new TestingProperties();

        public bool TestMode
        {
            // An absent setting reads as false, so test mode is off by default.
            get { return TaConfigurationFile.Instance.ReadBool("test.mode") ?? false; }
        }

        public int? HashBucket
        {
            // Unlike TestMode, no default is applied here: an absent setting stays null.
            get { return TaConfigurationFile.Instance.ReadInt("test.hashBucket"); }
        }

        public List<string> ProviderWhitelist
        {
            get { return TaConfigurationFile.Instance.ReadList<string>("test.providerWhitelist"); }
        }

        public List<string> ProviderBlacklist
        {
            get { return TaConfigurationFile.Instance.ReadList<string>("test.providerBlacklist"); }
        }
    }
}
