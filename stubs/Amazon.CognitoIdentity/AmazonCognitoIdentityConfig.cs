// Stand-in for the AWSSDK.CognitoIdentity package, which is not served here: the client settings
// the library uses (timeout, region, service URL) and how the Cognito endpoint URL is chosen.

namespace Amazon.CognitoIdentity
{
    using System;
    using Amazon;
    using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;

    public class AmazonCognitoIdentityConfig
    {
        public const string ServiceUrlSetting = "stubs.cognitoServiceURL";

        public TimeSpan? Timeout { get; set; }

        public RegionEndpoint RegionEndpoint { get; set; }

        public string ServiceURL { get; set; }

        /// <summary>
        /// ServiceURL if set, else the "stubs.cognitoServiceURL" configuration setting if set,
        /// else the public endpoint of the region (us-east-1 when no region is given).
        /// </summary>
        public string DetermineServiceURL()
        {
            if (!string.IsNullOrEmpty(ServiceURL))
                return ServiceURL;

            string configured = null;
            try
            {
                configured = TaConfigurationFile.Instance.ReadString(ServiceUrlSetting);
            }
            catch (Exception)
            {
                // An unreadable configuration file means the default endpoint.
            }
            if (!string.IsNullOrEmpty(configured))
                return configured;

            string region = RegionEndpoint != null ? RegionEndpoint.SystemName : "us-east-1";
            return "https://cognito-identity." + region + ".amazonaws.com/";
        }
    }
}
