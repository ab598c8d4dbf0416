// Stand-in for the AWSSDK.CognitoIdentity package, which is not served here: GetId request model.
namespace Amazon.CognitoIdentity.Model
{
    public class GetIdRequest
    {
        public string IdentityPoolId { get; set; }
    }
}
