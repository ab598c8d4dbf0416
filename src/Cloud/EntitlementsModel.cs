using IXVEVO.TouchpointAnalyticsClient.API.Cloud.Amazon;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud
{
    /// <summary>
    /// Represents connectivity policy types to AWS technologies.
    /// </summary>
    public enum ConnectionPolicy
    {
        AMAZON_KINESIS,
        APOLLO,
        HADOOP
    }
    /// <summary>
    /// Represents the types of connectivity types through which an EIP can upload data.
    /// </summary>
    public enum ConnectionType 
    {
        /// <summary>
        /// Values are implicit and follow declaration order, so inserting or reordering members
        /// changes their numeric values.
        /// </summary>
        AMAZON_KINESIS,
        AMAZON_S3,
        APOLLO,
        HP_CLOUD,
        HDFS,
        /// <summary>
        /// INVALID is the only member that names no upload channel.
        /// </summary>
        INVALID
    }
}
