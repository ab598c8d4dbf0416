using IXVEVO.TouchpointAnalyticsClient.Commons.Consent.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper
{
    public static class ConsentHelper
    {
        /// <summary>Data is collected and sent only once the user has opted in.</summary>
        public static bool ShouldCollect(this IAnalyticsConsentHelper helper, ILog log)
        {
            var optIn = BaseTouchpointAnalyticsClientPropertiesIni.OptIn;
            if (optIn != true)
            {
                log.Warn("No opt-in for data collection (OptIn: " + (optIn?.ToString() ?? "not answered") + ")");
                return false;
            }
            return true;
        }
    }
}
