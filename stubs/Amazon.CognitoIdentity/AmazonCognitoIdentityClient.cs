// Stand-in for the AWSSDK.CognitoIdentity package, which is not served here: the one call the
// library makes on the Cognito Identity client, GetId.

namespace Amazon.CognitoIdentity
{
    using Amazon.CognitoIdentity.Model;
    using Amazon.Runtime;
    using Newtonsoft.Json.Linq;
    using System.Net;

    public class AmazonCognitoIdentityClient
    {
        private readonly AmazonCognitoIdentityConfig _config;

        /// <summary>
        /// GetId is an unsigned call, so the credentials are not used.
        /// </summary>
        public AmazonCognitoIdentityClient(AWSCredentials credentials, AmazonCognitoIdentityConfig config)
        {
            _config = config ?? new AmazonCognitoIdentityConfig();
        }

        public GetIdResponse GetId(GetIdRequest request)
        {
            var body = new JObject { ["IdentityPoolId"] = request?.IdentityPoolId };
            HttpStatusCode status;
            JObject result = CognitoJsonCall.Post(_config.DetermineServiceURL(), _config.Timeout, "GetId", body, out status);
            return new GetIdResponse
            {
                HttpStatusCode = status,
                IdentityId = (string)result["IdentityId"]
            };
        }
    }
}
