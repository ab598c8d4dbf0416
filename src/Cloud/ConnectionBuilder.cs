/*
 * Turns a connection policy into a CloudClient through a fluent builder; only the Kinesis policy
 * is supported, and it needs Amazon properties set first. Building runs the authorization checks,
 * so a configuration that requests uninstall, disable, stop or hold throws before any client
 * exists. GetConnectionType maps an instance back to its connection type.
 */
using System;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud.Amazon;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;


namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud
{
    public class ConnectionBuilder
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ConnectionBuilder));

        private IAmazonProperties _amazonProperties;

        public ConnectionBuilder SetAmazonProperties(IAmazonProperties properties)
        {
            _amazonProperties = properties;
            return this;
        }

        /// <summary>
        /// Any policy other than AMAZON_KINESIS throws ArgumentException.
        /// </summary>
        public CloudClient Build(ConnectionPolicy policy)
        {
            if (policy == ConnectionPolicy.AMAZON_KINESIS)
            {
                return BuildAwsKinesisClient();
            }
            else
            {
                throw new ArgumentException("Unkown cloud connection policy!");
            }
        }

        private CloudClient BuildAwsKinesisClient()
        {
            if (_amazonProperties == null)
                throw new ArgumentNullException("Amazon properties weren't set");

            AuthorizationController.DoAuthorization();
            return new AwsKinesisClient(_amazonProperties);
        }

        /// <summary>
        /// Matches the exact runtime type, so a subclass of AwsKinesisClient is not recognized and
        /// throws; null gives INVALID.
        /// </summary>
        public static ConnectionType GetConnectionType(CloudClient cloudStorageInstance)
        {
            if (cloudStorageInstance == null)
            {
                return ConnectionType.INVALID;
            }
            
            if (cloudStorageInstance.GetType().Equals(typeof(AwsKinesisClient)))
            {
                return ConnectionType.AMAZON_KINESIS;
            }
            
            throw new Exception("Unknown cloud storage instance");
        }
    }
}
