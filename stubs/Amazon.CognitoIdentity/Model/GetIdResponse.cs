// Stand-in for the AWSSDK.CognitoIdentity package, which is not served here: GetId response model.

namespace Amazon.CognitoIdentity.Model
{
    using System.Net;

    public class GetIdResponse
    {
        public HttpStatusCode HttpStatusCode { get; set; }

        public string IdentityId { get; set; }
    }
}
