/*
 * Downloads the external IP address as text from the URL in the ExternalIpUrl app setting and
 * trims surrounding whitespace.
 */
using System.Configuration;
using System.Net;

namespace TCPHandlerWinService
{
    public static class IPHelper
    {
        public static string GetExternalIp()
        {
            using (var client = new WebClient())
            {
                return client.DownloadString(ConfigurationManager.AppSettings["ExternalIpUrl"]).Trim();
            }
        }
    }
}
