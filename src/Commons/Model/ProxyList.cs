/*
 * Pairs the proxy addresses found for a URL with the policy source that offered them. The source's
 * enum name is the string callers match on.
 */
using System.Collections.Generic;
using IXVEVO.TouchpointAnalyticsClient.Commons.Enums;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Model
{
    /// <summary>The proxies one source (ProxyMethod) offers for a URL.</summary>
    public class ProxyList
    {
        public List<string> ListOfProxy { get; set; }

        public DevicePolicyEnums.PolicyEnum ProxyMethod { get; set; }

        public string GetDeviceProxyMethodValue()
        {
            return ProxyMethod.ToString();
        }
    }
}
