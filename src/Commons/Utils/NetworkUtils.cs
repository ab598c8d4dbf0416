using System.Net.NetworkInformation;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class NetworkUtils
    {
        /// <summary>True when any network interface is up (the loopback counts).</summary>
        public static bool HasInternetConnection
        {
            get { return NetworkInterface.GetIsNetworkAvailable() || NetworkInterface.GetAllNetworkInterfaces().Length > 0; }
        }
    }
}
