/*
 * Obtains OAuth access tokens through an ITokenRequestService and keeps the latest one in
 * ExpiringCache.Instance under a fixed key, so callers reuse it until an early expiry point.
 * GetToken serves the cached token under a lock and otherwise calls FetchToken, which retries
 * WebException failures with doubling delays and caches the result. A timer started in the
 * constructor calls GetToken every five minutes, and that call fetches only once the cached token
 * has passed its early expiry.
 */
using System;
using System.Net;
using System.Threading;
using NLog;
using CalvaRia.Exceptions;
using CalvaRia.Framework;
using CalvaRia.Models;
using CalvaRia.Security;

namespace CalvaRia.Services
{
    public class AuthTokenService
    {
        /// <summary>
        /// Static, so each new AuthTokenService replaces the request service and early-expiry
        /// percent seen by every instance.
        /// </summary>
        public static ITokenRequestService TokenRequestService { get; private set; }

        public static int TokenExpireEarlyPercent { get; private set; }

        readonly object TokenLock = new object();
        readonly TimeSpan AuthTokenCheckInterval = TimeSpan.FromMinutes(5);
        private Timer ReAuthCheckTimer;

        public AuthTokenService(ITokenRequestService tokenRequestService, int tokenExpireEarlyPercent = 50)
        {
            // Keeps the early-expiry share between 2 and 98 percent, so GetBufferExpiresSeconds
            // yields a lifetime strictly shorter than, and still a fraction of, the server's.
            if (tokenExpireEarlyPercent < 2 || tokenExpireEarlyPercent > 98) {
                throw new ArgumentOutOfRangeException(
                    $"Invalid argument: {nameof(tokenExpireEarlyPercent)}: {tokenExpireEarlyPercent}");
            }

            TokenRequestService = tokenRequestService;
            TokenExpireEarlyPercent = tokenExpireEarlyPercent;

            // First fires five minutes after construction, then every five minutes; the state
            // string is what RefreshToken logs as the reason.
            ReAuthCheckTimer = new Timer(RefreshToken, "Timed Refresh", AuthTokenCheckInterval, AuthTokenCheckInterval);
        }

        /// <summary>
        /// Thread safe method for fetching the auth token. If the token is not in cache or expired, it will fetch
        /// a new one from identity server.
        /// </summary>
        /// <param name="retryAttempts"></param>
        /// <param name="retryDelaySeconds"></param>
        /// <returns></returns>
        public virtual string GetToken(int retryAttempts = 3, int retryDelaySeconds = 3)
        {
            // Check and fetch both run under the lock, so concurrent callers wait, including
            // through retry sleeps, instead of sending parallel token requests.
            lock (TokenLock) {
                var cachedToken = GetCachedToken();
                if (cachedToken != null) {
                    return cachedToken.RawToken;
                }
                
                try {
                    cachedToken = FetchToken(retryAttempts, retryDelaySeconds);
                }
                catch (Exception ex) {
                    // Any failure, including PlatformNotAvailableException once retries run out,
                    // is logged and not thrown, so the caller receives null.
                    log.Error(ex);
                }

                return cachedToken?.RawToken;
            }
        }

        public string GetClientId()
        {
            return TokenRequestService.ClientId;
        }

        public bool IsTokenExpired()
        {
            return GetCachedToken() == null;
        }
        
        private CachedOAuthToken GetCachedToken()
        {
            var cachedToken = ExpiringCache.Instance.Get<CachedOAuthToken>(TokenCacheKey);
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            // A token counts as valid only until its shortened ExpiresUtcSeconds, e.g. 1800 s into
            // a 3600 s token at the default 50 percent.
            if (cachedToken != null && cachedToken.ExpiresUtcSeconds > now) {
                return cachedToken;
            }

            return null;
        }

        public void ExpireToken()
        {
            ExpiringCache.Instance.Remove(TokenCacheKey);
        }

        /// <summary>
        /// Fetch a new oauth token from identity server
        /// </summary>
        /// <param name="retryAttempts"></param>
        /// <param name="retryDelaySeconds"></param>
        /// <returns></returns>
        private CachedOAuthToken FetchToken(int retryAttempts = 5, int retryDelaySeconds = 3)
        {
            // With GetToken's defaults (3 attempts, 3 s), a persistent WebException leads to
            // sleeps of 3, 6 and 12 seconds before this throws.
            if (retryAttempts < 1) {
                log.Error("Failed to obtain Platform Token: Max retries exceeded");
                throw new PlatformNotAvailableException();
            }

            log.Info($"Attemping to obtain Platform Token. Tries remaining: {retryAttempts}");

            try {
                var oAuthToken = TokenRequestService.GetPlatformToken();
                var bufferExpiresIn = GetBufferExpiresSeconds(oAuthToken.ExpiresIn);
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                
                var cachedToken = new CachedOAuthToken(oAuthToken.AccessToken, now + bufferExpiresIn);
                // The token object keeps the shortened expiry, while the cache is given the full
                // ExpiresIn as its lifetime.
                ExpiringCache.Instance.Set(TokenCacheKey, cachedToken, TimeSpan.FromSeconds(oAuthToken.ExpiresIn));
                log.Info("Platform Token successfully obtained!");
                return cachedToken;
            }
            catch (WebException ex) {
                log.Error($"Failed to obtain Platform Token: {ex.Message} from URL: {TokenRequestService.Url}");
                log.Info($"Waiting {retryDelaySeconds} seconds before trying to obtain Platform Token again");
                Thread.Sleep(retryDelaySeconds * 1000);
                // Only WebException is retried; each retry has one fewer attempt and twice the
                // delay.
                return FetchToken(--retryAttempts, retryDelaySeconds * 2);
            }
        }

        private void RefreshToken(object reason)
        {
            log.Info($"Refreshing OAuth token with reason: {reason}");
            GetToken(retryDelaySeconds: 3);
        }

        private int GetBufferExpiresSeconds(int expiresIn)
        {
            var expireEarlyPercent = TokenExpireEarlyPercent / 100d;

            // Lifetimes of two seconds or less give one second; otherwise the result is truncated,
            // e.g. 3600 * (1 - 0.5) = 1800, or 3600 * 0.98 = 3528 at 2 percent.
            if (expiresIn <= 2)
                return 1;

            return (int)(expiresIn * (1 - expireEarlyPercent));
        }

        /// <summary>
        /// One key shared through ExpiringCache.Instance; GetCachedToken, FetchToken and
        /// ExpireToken all use it.
        /// </summary>
        public static readonly string TokenCacheKey = "auth-token";
        private static readonly ILogger log = LogManager.GetCurrentClassLogger();
    }
}
