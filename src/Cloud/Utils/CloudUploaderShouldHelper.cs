/*
 * Combines the consent check with the handler's transmission, authorization and throttling gates
 * into one upload decision, evaluated in that order and stopping at the first gate that says no.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Consent.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils
{
    public static class CloudUploaderShouldHelper
    {
        public static bool ShouldUpload(this IAnalyticsConsentHelper helper, CloudUploaderHandler handler, ILog log)
        {
            if (!helper.ShouldCollect(log))
            {
                return false;
            }

            // Short-circuits, so IsTransmissionDisabled logs its warning whenever consent is given
            // and transmission is off.
            if ((handler.IsTransmissionDisabled() || handler._transferDisabledByAuthorization || Throttling.IsThrottled(Unit.CreateDefault())))
            {
                return false;
            }

            return true;
        }
    }
}
