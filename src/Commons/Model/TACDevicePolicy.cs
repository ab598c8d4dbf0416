using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Enums;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Model
{
    /// <summary>
    /// How the last upload reached the cloud (which proxy policy, which value, which error), saved
    /// as TACDevicePolicy.json in the common data folder for the device's management to read.
    /// </summary>
    public class TACDevicePolicy
    {
        public DevicePolicyEnums.PolicyEnum Policy { get; set; }
        public string PolicyValue { get; set; }
        public string CurrentValue { get; set; }
        public string Method { get; set; }
        public long PolicyErrorCode { get; set; }
        public DevicePolicyEnums.PolicyErrorStatusEnum PolicyErrorMsg { get; set; }
        public DevicePolicyEnums.ActionEnum Action { get; set; }
        public DevicePolicyEnums.ActionStatusEnum ActionStatus { get; set; }

        /// <summary>The proxies joined by the separator, or the used proxy alone; missing when both are empty.</summary>
        public string GetCurrentValue(List<string> proxies, string usedProxy, string separator, string missing)
        {
            if (!string.IsNullOrWhiteSpace(usedProxy))
            {
                return usedProxy;
            }
            return proxies != null && proxies.Count > 0 ? string.Join(separator, proxies) : missing;
        }

        /// <summary>All proxies of the lists from the given source joined by the separator; missing when none.</summary>
        public string GetPolicyValue(List<ProxyList> lists, string separator, string missing, string method)
        {
            var proxies = (lists ?? new List<ProxyList>())
                .Where(list => list.GetDeviceProxyMethodValue() == method && list.ListOfProxy != null)
                .SelectMany(list => list.ListOfProxy).ToList();
            return proxies.Count > 0 ? string.Join(separator, proxies) : missing;
        }

        public void Save()
        {
            Directory.CreateDirectory(TouchpointAnalyticsClientConstants.CommonDataFolderPath);
            File.WriteAllText(Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "TACDevicePolicy.json"), JsonConvert.SerializeObject(this));
        }
    }
}
