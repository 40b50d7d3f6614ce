using System;
using System.Net;
using Newtonsoft.Json;
using NLog;
using CalvaRia.Common;
using CalvaRia.Services;

namespace CalvaRia.Security
{
    /// <summary>
    /// OAuth implementation for Platform using Client Credential for
    /// client credentials grant type
    /// </summary>
    public class PlatformOAuthService : IOAuthService
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The proxy is read once per service instance and reused for every request.
        /// </summary>
        private WebProxy proxy = Utils.GetProxy();
        
        public PlatformOAuthService()
        {
        }

        /// <summary>
        /// Request token implementation for platform. First constructs relevant client credential payload 
        /// for Platform OAuth and requests
        /// </summary>
        /// <param name="url">URI for token endpoint</param>
        /// <param name="credential">client credential</param>
        /// <param name="scope">scope of token request</param>
        /// <param name="timeout">HTTP timeout</param>
        public OAuthToken RequestToken(string url, IClientCredential credential, string scope,
            TimeSpan? timeout = null)
        {
            // The Uri constructor throws for a malformed or relative url before any request is
            // made.
            Uri tokenEndpoint = new Uri(url);
            Log.Info($"Request OAuth token: {tokenEndpoint}");
            WebClientService client = new WebClientService(timeout)
            {
                Headers =
                {
                    [HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded",
                    [HttpRequestHeader.UserAgent] = "elsania.Net SDK"
                }
            };
            if (proxy != null)
            {
                client.Proxy = proxy;
                // Default credentials are set only when a proxy is configured.
                client.UseDefaultCredentials = true;
                Log.Info($"WebClientService with proxy: {proxy.Address}");
            }
            
            // Disposes the client after the request, including when the upload or parsing throws.
            using (client)
            {
                String payload = CreateTokenRequest(credential, scope);
                String text = client.UploadString(tokenEndpoint, payload);
                // The response body must be JSON with the OAuthToken field names.
                return JsonConvert.DeserializeObject<OAuthToken>(text);
            }
        }

        protected internal static string CreateTokenRequest(IClientCredential credential, string scope)
        {
            // Each value is URL-encoded, so '&', '=' or spaces in the id, secret or scope cannot
            // split or merge form fields. For example, scope "a b" is sent as "a+b".
            return $"grant_type=client_credentials&client_id={WebUtility.UrlEncode(credential.ClientId)}&client_secret={WebUtility.UrlEncode(credential.ClientSecret)}&scope={WebUtility.UrlEncode(scope)}";
        }
    }
}
