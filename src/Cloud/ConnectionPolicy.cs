/*
 * Names three connection policies, valued 0 to 2 by position, so reordering changes their
 * integers.
 */
namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud {
    public enum ConnectionPolicy {
        AMAZON_KINESIS, APOLLO, HADOOP
    }
}
