/*
 * Exposes read-only settings for a Cognito identity pool and an AWS region endpoint.
 */
namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud.Amazon {
    public interface IAmazonProperties {
        string AwsCognitoIdentityPool { get; }
        string AwsRegionEndpoint { get; }
    }
}
