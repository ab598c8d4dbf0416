/*
 * Decides, from the stored opt-in answer, whether consent-gated parts may collect.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Consent.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper
{
    public static class ConsentHelper
    {
        /// <summary>Data is collected and sent only once the user has opted in.</summary>
        public static bool OptedIn
        {
            // Compares with true, so both false and an unanswered (null) opt-in count as not opted
            // in.
            get { return BaseTouchpointAnalyticsClientPropertiesIni.OptIn == true; }
        }

        public static bool ShouldCollect(this IAnalyticsConsentHelper helper, ILog log)
        {
            // Each refused call logs a warning that names the stored answer.
            if (!OptedIn)
            {
                log.Warn("No opt-in for data collection (OptIn: " + (BaseTouchpointAnalyticsClientPropertiesIni.OptIn?.ToString() ?? "not answered") + ")");
                return false;
            }
            return true;
        }
    }
}
