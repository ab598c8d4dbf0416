/*
 * Chooses which proxies an upload may try for a URL and reads the related switches from the
 * configuration. GetAllProxyURLList yields at most two lists, in this order: the system proxy
 * tagged User, then the configured proxies tagged GPO. The auth switches and the 407 check let a
 * caller decide whether to retry with credentials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Enums;
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class Proxy
    {
        /// <summary>
        /// The proxies to try for the URL: the system proxy (when it does not bypass the URL) and
        /// the "transfer.proxies" setting. Empty when there is none, so the caller goes direct.
        /// </summary>
        public static List<ProxyList> GetAllProxyURLList(string url)
        {
            var lists = new List<ProxyList>();
            var target = new Uri(url);
            var systemProxy = WebRequest.GetSystemWebProxy();
            // A bypassed URL is skipped, since GetProxy would then hand back the target URL itself
            // rather than a proxy.
            if (systemProxy != null && !systemProxy.IsBypassed(target))
            {
                lists.Add(new ProxyList { ListOfProxy = new List<string> { systemProxy.GetProxy(target).ToString() }, ProxyMethod = DevicePolicyEnums.PolicyEnum.User });
            }
            var configured = TaConfigurationFile.Instance.ReadList<string>("transfer.proxies");
            if (configured != null && configured.Count > 0)
            {
                lists.Add(new ProxyList { ListOfProxy = configured, ProxyMethod = DevicePolicyEnums.PolicyEnum.GPO });
            }
            // Drops any list whose entries are all blank. For example, a configured list holding
            // one empty string is removed, so an empty result means going direct.
            return lists.Where(list => list.ListOfProxy.Any(proxy => !string.IsNullOrWhiteSpace(proxy))).ToList();
        }

        public static bool IsEnableUserAuthProxy()
        {
            return TaConfigurationFile.Instance.ReadBool("transfer.userAuthProxy") ?? false;
        }

        public static bool IsEnableComputerAuthProxy()
        {
            return TaConfigurationFile.Instance.ReadBool("transfer.computerAuthProxy") ?? false;
        }

        /// <summary>True when the proxy asked for NTLM or Negotiate authentication (407).</summary>
        public static bool CheckValidNTMLAuthProxyProtocol(HttpWebResponse response)
        {
            if (response == null || response.StatusCode != HttpStatusCode.ProxyAuthenticationRequired)
            {
                return false;
            }
            // GetValues gives null when the header is absent; the empty array then makes the check
            // false.
            var methods = response.Headers.GetValues("Proxy-Authenticate") ?? new string[0];
            // Only the scheme prefix is matched, ignoring case, so both "Negotiate abc" and "ntlm"
            // count, while "Basic" does not.
            return methods.Any(method => method.StartsWith("NTLM", StringComparison.OrdinalIgnoreCase) || method.StartsWith("Negotiate", StringComparison.OrdinalIgnoreCase));
        }
    }
}
