/*
 * Names six connection kinds, valued 0 to 5 by position, with INVALID last.
 */
namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud {
    public enum ConnectionType {
        AMAZON_KINESIS, AMAZON_S3, APOLLO, HP_CLOUD, HDFS, INVALID
    }
}
