using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Providers
{
    public static class ProviderFilterFuncUtils
    {
        /// <summary>
        /// Whether a provider may collect: the user opted in, no deployer refused consent, the
        /// "providers" configuration does not mark it unavailable, and on a device that is not
        /// enrolled its data class key is not among the keys disabled there. console traces the decision.
        /// </summary>
        public static bool GetProviderAllowedToCollectData(ProviderDataCollector collector, ConcurrentDictionary<string, bool> availableFlags,
            OwnerShipUtils.ConsentEnum deployerConsent, bool deviceEnrolled, List<string> nonEnrolledDisabledKeys, bool shouldCollect,
            List<string> deployers, out StringBuilder console)
        {
            console = new StringBuilder();
            console.AppendFormat("[{0}] key {1}, deployers [{2}]: ", collector.Name, collector.DataClassKey, string.Join(",", deployers ?? new List<string>()));
            bool available;
            if (!shouldCollect)
            {
                console.Append("no opt-in");
                return false;
            }
            if (deployerConsent == OwnerShipUtils.ConsentEnum.CONSENT_FALSE)
            {
                console.Append("deployer consent refused");
                return false;
            }
            if (availableFlags != null && availableFlags.TryGetValue(collector.Name.ToLower(), out available) && !available)
            {
                console.Append("not available by configuration");
                return false;
            }
            if (!deviceEnrolled && nonEnrolledDisabledKeys != null && nonEnrolledDisabledKeys.Contains(collector.DataClassKey.Key))
            {
                console.Append("disabled on devices that are not enrolled");
                return false;
            }
            console.Append("allowed");
            return true;
        }
    }
}
