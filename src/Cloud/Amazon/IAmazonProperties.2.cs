using System.Net.Http;

namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud.Amazon
{
    /// <summary>
    /// Read-only getters; implementers supply both values.
    /// </summary>
    public interface IAmazonProperties
    {
        string AwsCognitoIdentityPool { get; }

        string AwsRegionEndpoint { get; }
    }
}
