/*
 * Keeps one client, scope and token url and refreshes its token in the background with a one-shot
 * timer that re-arms itself after each run. GetToken and TryGetToken only forward to the token
 * manager. The manager uses this object as the lock for its own refreshes, so the timer callback
 * and Dispose, which lock this, serialize with them.
 */
using System.Threading;
using NLog;

namespace CalvaRia.Security
{
    public class AccessTokenSession : ITokenSession
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly ITokenManager _tokenManager;
        private readonly IClientCredential _credential;
        private readonly string _scope;
        private readonly string _url;
        private readonly Timer _tokenRefreshTimer;
        private bool _disposed;

        public AccessTokenSession(ITokenManager tokenManager, string url, IClientCredential credential, string scope)
        {
            _tokenManager = tokenManager;
            _credential = credential;
            _scope = scope;
            _url = url;
            _tokenRefreshTimer = new Timer(RefreshToken, "Timed Refresh",
                tokenManager.Settings.FirstTokenRequestDelayMs, Timeout.Infinite);
        }

        public string ClientId => _credential.ClientId;

        public void Dispose()
        {
            lock (this)
            {
                _disposed = true;
                Release();
                _tokenRefreshTimer.Dispose();
            }
        }

        public AccessToken TryGetToken()
        {
            return _tokenManager.TryGetToken(_url, _credential, _scope);
        }

        public AccessToken GetToken(int retryAttempts)
        {
            return _tokenManager.GetToken(_url, _credential, _scope, retryAttempts);
        }

        public ITokenSession Release()
        {
            _tokenManager.ReleaseToken(_credential, _scope);
            return this;
        }

        private void RefreshToken(object reason)
        {
            lock (this)
            {
                // Dispose holds the same lock, so a callback that starts after disposal returns
                // without touching the disposed timer.
                if (_disposed) return;
                AccessToken accessToken = null;
                try
                {
                    Log.Info($"Refreshing OAuth token with reason: {reason}");
                    accessToken = TryGetToken();
                }
                finally
                {
                    // Re-armed in finally, so a throwing TryGetToken still schedules the next run;
                    // with no token the wait is BackgroundTokenRequestDelayMs.
                    _tokenRefreshTimer.Change(CalculateDueTime(accessToken?.ExpiresIn), Timeout.Infinite);
                }
            }
        }

        // determine the next token timer due time (in milliseconds) based on token expiry
        protected internal long CalculateDueTime(int? expiresIn)
        {
            if (expiresIn == null) return _tokenManager.Settings.BackgroundTokenRequestDelayMs;
            
            // Example: ExpiresIn 3600 with a 0.6 fraction gives 3,600,000 × 0.6 = 2,160,000 ms,
            // the point where TryGetToken starts background refreshes.
            float? expiresInMs = expiresIn * 1000L;
            float bufferPercentage = _tokenManager.Settings.TokenBufferPercentage;
            return (long) (expiresInMs * bufferPercentage);
        }
    }
}
