using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Helper
{
    /// <summary>Whether the device is enrolled in device management ("install.deviceEnrolled").</summary>
    public static class DaasHelper
    {
        public static bool DeviceIsEnrolled
        {
            get { return TaConfigurationFile.Instance.ReadBool("install.deviceEnrolled") ?? false; }
        }
    }
}
