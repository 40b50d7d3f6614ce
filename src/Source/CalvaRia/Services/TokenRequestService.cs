/*
 * Requests an OAuth platform token by posting a form-encoded body, built by PlatformOAuthService
 * from the client id, secret and scope, to Url, then deserializes the JSON reply into an
 * OAuthToken. The first constructor only unpacks an IClientCredential into the second. Each call
 * uses a new WebClientService with its short timeout, routed through the proxy from Utils.GetProxy
 * when there is one.
 */
using Newtonsoft.Json;
using NLog;
using System.Net;
using CalvaRia.Common;
using CalvaRia.Security;

namespace CalvaRia.Services
{
    public class TokenRequestService : ITokenRequestService
    {
        public TokenRequestService(string url, IClientCredential clientCredential, string scope) 
            : this(url, clientCredential.ClientId, clientCredential.ClientSecret, scope)
        {
        }
        private static readonly ILogger log = LogManager.GetCurrentClassLogger();
        private readonly WebProxy proxy = Utils.GetProxy();
        public TokenRequestService(string url, string clientId, string clientSecret, string scope)
        {
            Url = url;
            ClientId = clientId;
            ClientSecret = clientSecret;
            Scope = scope;
        }

        public string Url { get; }

        public string ClientId { get; }

        public string ClientSecret { get; }

        public string Scope { get; }

        public OAuthToken GetPlatformToken()
        {
            using var client = new WebClientService();
            if (proxy != null)
            {
                client.Proxy = proxy;
                client.UseDefaultCredentials = true;
                log.Info($"WebClientService with proxy: {proxy.Address}");
            }

            client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
            client.Headers[HttpRequestHeader.UserAgent] = "elsania.Net SDK";
            var requestBody = PlatformOAuthService.CreateTokenRequest(new SimpleClientCredentials(ClientId, ClientSecret), Scope);
            log.Info("Perforing web request for platform token at url: " + Url);
            // UploadString sends a POST and throws WebException on network errors or error status
            // codes, which AuthTokenService.FetchToken retries.
            return JsonConvert.DeserializeObject<OAuthToken>(client.UploadString(Url, requestBody));
        }
    }
}
