// Stand-in for the AWSSDK.CognitoIdentity package, which is not served here: identity-pool
// credentials that get an identity id (GetId) and then temporary keys for it
// (GetCredentialsForIdentity) from the Cognito service, and hand them to the AWS SDK clients.

namespace Amazon.CognitoIdentity
{
    using System;
    using System.Net;
    using System.Threading.Tasks;
    using Amazon.CognitoIdentity.Model;
    using Amazon.Runtime;
    using Newtonsoft.Json.Linq;

    public class CognitoAWSCredentials : AWSCredentials
    {
        // Keys are fetched again when less than this is left before they expire.
        private static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(5);

        private readonly object _lock = new object();
        private readonly AmazonCognitoIdentityConfig _config;
        private string _identityId;
        private ImmutableCredentials _current;
        private DateTime _currentExpiresUtc;

        public CognitoAWSCredentials(string identityPoolId, RegionEndpoint region)
        {
            if (string.IsNullOrEmpty(identityPoolId))
                throw new ArgumentNullException(nameof(identityPoolId));
            IdentityPoolId = identityPoolId;
            _config = new AmazonCognitoIdentityConfig { RegionEndpoint = region ?? RegionEndpoint.USEast1 };
        }

        public string IdentityPoolId { get; }

        /// <summary>Forgets the identity id and keys, then gets a new identity id.</summary>
        public Task RefreshIdentityAsync()
        {
            return Task.Run(() =>
            {
                lock (_lock)
                {
                    _identityId = null;
                    _current = null;
                    FetchIdentityId();
                }
            });
        }

        public override ImmutableCredentials GetCredentials()
        {
            lock (_lock)
            {
                if (_current == null || DateTime.UtcNow + RefreshMargin >= _currentExpiresUtc)
                {
                    if (_identityId == null)
                        FetchIdentityId();
                    FetchCredentials();
                }
                return _current.Copy();
            }
        }

        public override Task<ImmutableCredentials> GetCredentialsAsync()
        {
            return Task.Run(() => GetCredentials());
        }

        private void FetchIdentityId()
        {
            // The identity id comes from the stub client's GetId, which posts straight to the
            // endpoint that DetermineServiceURL picks, so the stubs.cognitoServiceURL setting can
            // redirect it; the AWS SDK never reads that setting.
            var id = new AmazonCognitoIdentityClient(this, _config).GetId(new GetIdRequest { IdentityPoolId = IdentityPoolId }).IdentityId;
            if (string.IsNullOrEmpty(id))
                throw new AmazonServiceException("Cognito GetId answered without an IdentityId");
            _identityId = id;
        }

        private void FetchCredentials()
        {
            HttpStatusCode status;
            // Posts through CognitoJsonCall rather than an SDK client, so this call also follows
            // the stubs.cognitoServiceURL setting when it is set; the AWS SDK's own credentials do
            // not.
            var result = CognitoJsonCall.Post(_config.DetermineServiceURL(), _config.Timeout, "GetCredentialsForIdentity",
                new JObject { ["IdentityId"] = _identityId }, out status);
            var creds = result["Credentials"] as JObject;
            var accessKey = (string)creds?["AccessKeyId"];
            var secretKey = (string)creds?["SecretKey"];
            if (string.IsNullOrEmpty(accessKey) || string.IsNullOrEmpty(secretKey))
                throw new AmazonServiceException("Cognito GetCredentialsForIdentity answered without credentials");

            // Expiration is epoch seconds; a missing value means one hour.
            var expiration = creds["Expiration"];
            _currentExpiresUtc = expiration != null && expiration.Type != JTokenType.Null
                ? new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds((double)expiration)
                : DateTime.UtcNow.AddHours(1);
            _current = new ImmutableCredentials(accessKey, secretKey, (string)creds["SessionToken"]);
            Expiration = _currentExpiresUtc;

            var returnedId = (string)result["IdentityId"];
            if (!string.IsNullOrEmpty(returnedId))
                _identityId = returnedId;
        }
    }
}
