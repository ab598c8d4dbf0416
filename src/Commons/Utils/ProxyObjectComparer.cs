using System.Collections.Generic;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>Two proxy lists are the same when they come from the same source with the same proxies.</summary>
    public class ProxyObjectComparer : IEqualityComparer<ProxyList>
    {
        public bool Equals(ProxyList x, ProxyList y)
        {
            return x != null && y != null && x.ProxyMethod == y.ProxyMethod
                && (x.ListOfProxy ?? new List<string>()).SequenceEqual(y.ListOfProxy ?? new List<string>());
        }

        public int GetHashCode(ProxyList obj)
        {
            return obj.ProxyMethod.GetHashCode() ^ string.Join("|", obj.ListOfProxy ?? new List<string>()).GetHashCode();
        }
    }
}
