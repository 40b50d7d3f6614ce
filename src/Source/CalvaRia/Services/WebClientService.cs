/*
 * WebClient subclass that puts a timeout, five seconds unless one is given, on each WebRequest the
 * base class creates.
 */
using System;
using System.Net;

namespace CalvaRia.Services
{
    class WebClientService : WebClient
    {
        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);
        private readonly TimeSpan _timeout;

        internal WebClientService(TimeSpan? timeout = null)
        {
            _timeout = timeout ?? DefaultTimeout;
        }

        protected override WebRequest GetWebRequest(Uri uri)
        {
            var webRequest = base.GetWebRequest(uri);
            // WebRequest.Timeout is in milliseconds, e.g. five seconds becomes 5000.
            webRequest.Timeout = (int)_timeout.TotalMilliseconds;
            return webRequest;
        }
    }
}
