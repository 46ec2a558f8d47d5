/*
 * Reports connectivity by opening a download stream from a configured probe URL and closing it at
 * once; any exception yields false, and the call blocks until the request succeeds or fails.
 */
using System.Net;

namespace QuaveRia.Core.Helpers
{
    public static class NetworkHelper
    {
        public static bool CheckForInternetConnection()
        {
            try
            {
                using (var client = new WebClient())
                {
                    using (client.OpenRead(HostSettings.ConnectivityProbeUrl))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
