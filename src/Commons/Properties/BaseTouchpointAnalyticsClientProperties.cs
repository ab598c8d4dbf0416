namespace IXVEVO.TouchpointAnalyticsClient.Commons.Properties
{
    /// <summary>
    /// Read side of the general settings for the upload path; the values live in
    /// <see cref="BaseTouchpointAnalyticsClientPropertiesIni"/>.
    /// </summary>
    public static class BaseTouchpointAnalyticsClientProperties
    {
        public static bool TransmissionEnabled
        {
            get { return BaseTouchpointAnalyticsClientPropertiesIni.TransmissionEnabled; }
        }
    }
}
