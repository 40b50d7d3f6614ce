/*
 * Hands out OAuth access tokens per client id and scope, caching them in ExpiringCache under a key
 * from CreateKey and requesting new ones through the platform OAuth service when a token is
 * missing or expired. Each client/scope pair also gets an AccessTokenSession, stored in
 * tokenSessions. That session object is the monitor that TryGetToken and RefreshToken lock, and
 * the session's timer callback locks it too, so refreshes for one pair run one at a time. GetToken
 * wraps TryGetToken with retries and exponential backoff.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using NLog;
using CalvaRia.Exceptions;
using CalvaRia.Framework;

namespace CalvaRia.Security
{
    /// <summary>
    /// Interface for requesting, caching and handling OAuth access tokens
    /// </summary>
    public class AccessTokenManager : ITokenManager
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        
        private readonly IOAuthService _authService;

        /// <summary>
        /// Keyed by CreateKey; the url is not part of the key, so the first url given for a
        /// client/scope pair stays with its session.
        /// </summary>
        private readonly IDictionary<string, ITokenSession> tokenSessions =
            new ConcurrentDictionary<string, ITokenSession>();

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="settings">OAuth settings</param>
        public AccessTokenManager(Settings settings)
        {
            Settings = settings;
            _authService = new PlatformOAuthService();
        }
        
        /// <summary>
        /// OAuth settings
        /// </summary>
        public virtual Settings Settings { get; }
        
        /// <summary>
        /// Attempt to get a valid OAuth token by url, client credential and scope
        /// </summary>
        /// <param name="url">token endpoint</param>
        /// <param name="credential">client credential</param>
        /// <param name="scope">token scope</param>
        /// <param name="retryAttempts">number of retries to use</param>
        /// <returns>access token</returns>
        public AccessToken GetToken(string url, IClientCredential credential, string scope, int retryAttempts)
        {
            AccessToken token = null;
            int retryWaitMs = Settings.InitialRetryDelayMs;
            // The post-decrement gives retryAttempts + 1 tries. With retryAttempts 2 and a 3000 ms
            // initial delay there are three tries, with waits of 3000 then 6000 ms between them.
            // There is no wait after the last failure, because the break fires once the count is
            // below zero.
            while (retryAttempts-- >= 0)
            {
                Log.Info($"Attemping to obtain Platform Token. Tries remaining: {retryAttempts}");
                token = TryGetToken(url, credential, scope);
                if (token != null || retryAttempts < 0) break;
                Log.Info($"Waiting {retryWaitMs} milliseconds before trying to obtain Platform Token again");
                Task.Delay(retryWaitMs).Wait();
                retryWaitMs *= 2;
            }

            if (token == null)
            {
                Log.Error("Failed to obtain Platform Token: Max retries exceeded");
                throw new PlatformNotAvailableException();
            }

            return token;
        }

        public virtual AccessToken TryGetToken(string url, IClientCredential credential, string scope)
        {
            // Locking the session, which RefreshToken locks again re-entrantly, makes concurrent
            // callers for one pair wait for a single refresh instead of each requesting a token.
            lock (GetTokenSession(url, credential, scope))
            {
                AccessToken accessToken = ExpiringCache.Instance.Get<AccessToken>(CreateKey(credential.ClientId, scope));

                if (accessToken == null || accessToken.IsExpired)
                {
                    Log.Debug($"Attempting to refresh token - [client: {credential.ClientId}, scope: {scope}]");
                    accessToken = RefreshToken(url, credential, scope);
                }
                else if (accessToken.IsExpiredBy(Settings.TokenBufferPercentage))
                {
                    // Fire-and-forget: the current, still valid token is returned at once, and the
                    // background refresh waits for this lock. TokenBufferPercentage is a fraction,
                    // so with 0.6 a 120 s token triggers this after 72 s; IsExpiredBy throws for a
                    // fraction outside (0, 1].
                    Log.Debug($"Attempting to refresh token in the background - [client: {credential.ClientId}, scope: {scope}]");
                    Task.Run(() => RefreshToken(url, credential, scope));
                }
                
                Log.Debug($"Access token - [{accessToken}]");
                return accessToken;
            }
        }

        public void ReleaseToken(IClientCredential credential, string scope)
        {
            Log.Debug($"Releasing token - [client: {credential.ClientId}, scope: {scope}]");

            string key = CreateKey(credential.ClientId, scope);
            // Removing both means the next TryGetToken creates a new session and requests a fresh
            // token.
            tokenSessions.Remove(key);
            ExpiringCache.Instance.Remove<AccessToken>(key);
        }

        public virtual AccessToken RequestToken(string url, IClientCredential credential, string scope)
        {
            TimeSpan timeout = TimeSpan.FromMilliseconds(Settings.WebRequestTimeoutMs);
            // AccessToken records the current time as Issued, so its lifetime is measured from
            // receipt.
            OAuthToken token = _authService.RequestToken(url, credential, scope, timeout);
            Log.Debug($"Retrieved new access token - [client: {credential.ClientId}, expiresIn: {token.ExpiresIn}]");
            return new AccessToken(token);
        }

        protected internal virtual AccessToken RefreshToken(string url, IClientCredential credential, string scope)
        {
            string key = CreateKey(credential.ClientId, scope);
            lock (GetTokenSession(url, credential, scope))
            {
                try
                {
                    AccessToken accessToken = RequestToken(url, credential, scope);
                    ExpiringCache.Instance.Set(key, accessToken, TimeSpan.FromSeconds(accessToken.ExpiresIn));
                }
                catch (Exception e)
                {
                    // The exception is only logged; the method then returns whatever the cache
                    // still holds, so callers see null instead of an exception when nothing is
                    // cached.
                    AccessToken stale = ExpiringCache.Instance.Get<AccessToken>(key);
                    Log.Error(e, $"Failed to request/refresh token. Issued: {stale?.Issued} Expires in: {stale?.ExpiresIn}");
                }

                return ExpiringCache.Instance.Get<AccessToken>(key);
            }
        }

        public virtual ITokenSession GetTokenSession(string url, IClientCredential credential, string scope)
        {
            string key = CreateKey(credential.ClientId, scope);
            // The lock makes check and insert one step, so two callers cannot create two sessions,
            // and two timers, for one key.
            lock (tokenSessions)
            {
                if (!tokenSessions.ContainsKey(key))
                {
                    tokenSessions[key] = new AccessTokenSession(this, url, credential, scope);
                }

                return tokenSessions[key];
            }
        }

        protected internal static string CreateKey(string clientId, string scope)
        {
            // Example: client "abc" and scope "read" give "access-token:abc|read"; the same key
            // names both the session and the cache entry.
            return "access-token:" + clientId + "|" + scope;
        }
    }
}
