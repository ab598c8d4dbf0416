using Amazon;
using Amazon.Kinesis;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;

namespace TouchpointAnalyticsClientAPI.Code.Cloud.Amazon
{
    /// <summary>Kinesis client settings for the region; "transfer.kinesisServiceURL", when set, replaces the regional endpoint.</summary>
    public class AwsKinesisConfig : AmazonKinesisConfig
    {
        public AwsKinesisConfig(RegionEndpoint region)
        {
            RegionEndpoint = region;
            var serviceUrl = TaConfigurationFile.Instance.ReadString("transfer.kinesisServiceURL");
            if (!string.IsNullOrEmpty(serviceUrl))
            {
                ServiceURL = serviceUrl;
                AuthenticationRegion = region.SystemName;
            }
        }
    }
}

namespace TouchpointAnalyticsClientAPI.Code.Cloud.Amazon
{
    using global::Amazon.Runtime;

    public static class ClientConfigExtensions
    {
        /// <summary>The URL requests go to: the set ServiceURL, else the region's Kinesis endpoint.</summary>
        public static string DetermineServiceURL(this IClientConfig config)
        {
            return config.ServiceURL ?? string.Format("https://kinesis.{0}.amazonaws.com/", config.RegionEndpoint.SystemName);
        }
    }
}
