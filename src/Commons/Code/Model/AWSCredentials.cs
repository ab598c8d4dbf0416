namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Model
{
    /// <summary>Temporary AWS credentials as carried in a SigV4 upload token.</summary>
    public class AWSCredentials
    {
        public string AccessKeyId { get; set; }
        public string SecretAccessKey { get; set; }
        public string SessionToken { get; set; }
    }
}
