using System.Net.NetworkInformation;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class NetworkUtils
    {
        /// <summary>
        /// Reports only that a network interface is up, not that any server can be reached.
        /// </summary>
        public static bool InternetConnectionAvailable => NetworkInterface.GetIsNetworkAvailable();
    }
}
