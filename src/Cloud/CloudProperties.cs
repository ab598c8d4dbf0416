/*
 * Supplies the Amazon settings for the Kinesis client: a fixed region constant, and a Cognito
 * identity pool read from the configuration file and decrypted with CryptoUtils.DecryptWithXor,
 * keyed by the CryptoUtils type's full name.
 */
using IXVEVO.TouchpointAnalyticsClient.API.Cloud.Amazon;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;

namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud
{
    public class CloudProperties : IAmazonProperties
    {
        public string AwsRegionEndpoint
        {
            get { return TouchpointAnalyticsClientConstants.AwsRegion_UsWest2; }
        }

        /// <summary>
        /// Read and decrypted again on every access; no value is cached.
        /// </summary>
        public string AwsCognitoIdentityPool
        {
            get
            {
                return CryptoUtils
                    .DecryptWithXor(TaConfigurationFile.Instance.ReadString("transfer.cognitoIdentityPool"), typeof(CryptoUtils).FullName);
            }
        }
    }
}
