using System.Configuration;
using System.Net;

namespace CalvaRia.Common
{
    public static class Utils
    {
        /// <summary>
        /// Proxy for the address set as ProxyAddress in the app's settings, else null
        /// </summary>
        public static WebProxy GetProxy()
        {
            var address = ConfigurationManager.AppSettings["ProxyAddress"];
            return string.IsNullOrEmpty(address) ? null : new WebProxy(address);
        }
    }
}
