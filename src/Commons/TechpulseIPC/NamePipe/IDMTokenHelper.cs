namespace IXVEVO.TouchpointAnalyticsClient.Commons.TechpulseIPC.NamePipe
{
    /// <summary>
    /// Stand-in for the device-management sign-in service that hands out upload tokens. That
    /// service is not part of this library: no token is ever present here, so uploads use the
    /// open gateway URL.
    /// </summary>
    public sealed class IDMTokenHelper
    {
        public static IDMTokenHelper Get { get; } = new IDMTokenHelper();

        public string GetAuthToken()
        {
            return null;
        }

        /// <summary>A SigV4 token is the JSON of temporary AWS credentials.</summary>
        public static bool IsSigv4Token(string token)
        {
            return !string.IsNullOrWhiteSpace(token) && token.TrimStart().StartsWith("{") && token.Contains("AccessKeyId");
        }
    }
}
