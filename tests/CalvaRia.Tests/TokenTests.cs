/*
 * Exercises token handling against the shared service: AccessTokenManager's per credential and
 * scope cache, its background refresh and timed sessions, AuthTokenService's cached token and
 * retries, and AccessToken's expiry checks. Tokens from the manager are stored in the process-wide
 * ExpiringCache under CreateKey(client id, scope), so each test uses its own scope to stay apart
 * from the others. The fixture's ten-second token lifetime lets refresh behaviour show up within
 * Eventually's wait.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CalvaRia.Exceptions;
using CalvaRia.Framework;
using CalvaRia.Security;
using CalvaRia.Services;
using Xunit;
using static CalvaRia.Tests.IdentityServerFixture;

namespace CalvaRia.Tests
{
    [Collection("identity server")]
    public class AccessTokenManagerTests
    {
        private static readonly Settings ShortDelays = new Settings(5000, 10, 100, 3600000, 60);
        private static readonly IClientCredential Credential = new SimpleClientCredentials(ClientId, Secret);

        private readonly string url;

        public AccessTokenManagerTests(IdentityServerFixture fixture)
        {
            url = fixture.Host.GetOAuthServiceUrl();
        }

        [Fact]
        public void CachesRefreshesInTheBackgroundAndReleasesTokens()
        {
            var manager = new AccessTokenManager(Settings.Default);
            var first = manager.TryGetToken(url, Credential, "cache");
            // A second request for the same credential and scope returns the cached instance, not
            // a new token.
            Assert.Same(first, manager.TryGetToken(url, Credential, "cache"));

            // Waits until the token is inside its refresh buffer but still valid.
            Assert.True(Eventually(() => first.IsExpiredBy(Settings.Default.TokenBufferPercentage)));
            // Inside the buffer the manager still hands back the cached token rather than fetching
            // one itself.
            Assert.Same(first, manager.TryGetToken(url, Credential, "cache"));
            // A background refresh then replaces the cached token, while the old one has not yet
            // fully expired.
            Assert.True(Eventually(() => manager.TryGetToken(url, Credential, "cache") != first));
            Assert.False(first.IsExpired);

            var refreshed = manager.TryGetToken(url, Credential, "cache");
            manager.ReleaseToken(Credential, "cache");
            // Releasing drops the cache entry, so the next request fetches a token with a
            // different value.
            Assert.NotEqual(refreshed.Token, manager.TryGetToken(url, Credential, "cache").Token);
        }

        [Fact]
        public void GetTokenGivesUpAfterItsRetries()
        {
            var manager = new AccessTokenManager(ShortDelays);

            Assert.NotNull(manager.GetToken(url, Credential, "retries", 2));
            // A wrong secret is refused on every attempt, and after its retries GetToken throws
            // rather than returning null.
            Assert.Throws<PlatformNotAvailableException>(() =>
                manager.GetToken(url, new SimpleClientCredentials(ClientId, "wrong"), "refused", 2));
        }

        [Fact]
        public void SecretAndScopeWithFormCharactersReachTheServiceIntact()
        {
            var credential = new SimpleClientCredentials(ReservedClientId, ReservedSecret);

            // The scope holds &, +, space, so receiving it back unchanged shows it was
            // form-encoded, here through the manager's cache.
            Assert.Equal("a&b+c d", new AccessTokenManager(Settings.Default).TryGetToken(url, credential, "a&b+c d")?.Scope);
            // The same round trip made directly with TokenRequestService, bypassing the manager.
            Assert.Equal("a&b+c d", new TokenRequestService(url, credential, "a&b+c d").GetPlatformToken().Scope);
        }

        [Fact]
        public void DisposingASessionDuringItsTimedRefreshLeavesNoTokenBehind()
        {
            var manager = new BlockingManager(ShortDelays);
            var session = manager.GetTokenSession(url, Credential, "disposed");
            // Entered is set once the session's timer has called TryGetToken, which is now held on
            // Release.
            Assert.True(manager.Entered.Wait(TimeSpan.FromSeconds(5)));

            var disposing = Task.Run(session.Dispose);
            // Gives Dispose time to start while the refresh is still blocked.
            Thread.Sleep(200);
            manager.Release.Set();
            Assert.True(manager.Left.Wait(TimeSpan.FromSeconds(5)));
            disposing.Wait();

            // Dispose raced with a refresh that finished afterwards, yet no token may remain
            // cached for this scope.
            Assert.Null(ExpiringCache.Instance.Get<AccessToken>(AccessTokenManager.CreateKey(ClientId, "disposed")));
        }

        [Fact]
        public void TokenSessionFetchesATokenOnItsTimer()
        {
            // The session is never asked for a token; only its own timer can put one in the cache.
            using var session = new AccessTokenManager(ShortDelays).GetTokenSession(url, Credential, "timer");

            Assert.True(Eventually(() =>
                ExpiringCache.Instance.Get<AccessToken>(AccessTokenManager.CreateKey(ClientId, "timer")) != null));
        }

        /// <summary>Holds the session's timed refresh until the test releases it</summary>
        private sealed class BlockingManager : AccessTokenManager
        {
            public BlockingManager(Settings settings) : base(settings)
            {
            }

            public ManualResetEventSlim Entered { get; } = new ManualResetEventSlim();

            public ManualResetEventSlim Release { get; } = new ManualResetEventSlim();

            public ManualResetEventSlim Left { get; } = new ManualResetEventSlim();

            /// <summary>
            /// The session calls this override, so holding it here holds the timed refresh.
            /// </summary>
            public override AccessToken TryGetToken(string url, IClientCredential credential, string scope)
            {
                Entered.Set();
                Release.Wait();
                var token = base.TryGetToken(url, credential, scope);
                Left.Set();
                return token;
            }
        }
    }

    [Collection("identity server")]
    public class AuthTokenServiceTests
    {
        private readonly string url;

        public AuthTokenServiceTests(IdentityServerFixture fixture)
        {
            url = fixture.Host.GetOAuthServiceUrl();
        }

        [Fact]
        public void GetsCachesAndExpiresTokens()
        {
            var service = new AuthTokenService(new TokenRequestService(url, new SimpleClientCredentials(ClientId, Secret), Scope));
            // Clears any token held from before so the first GetToken has to fetch one.
            service.ExpireToken();
            var token = service.GetToken();
            Assert.NotNull(token);
            Assert.False(service.IsTokenExpired());
            // A second GetToken returns the cached token while it is not expired.
            Assert.Equal(token, service.GetToken());
            Assert.Equal(ClientId, service.GetClientId());

            service.ExpireToken();
            Assert.True(service.IsTokenExpired());
            // After ExpireToken the service fetches a new token instead of reusing the old one.
            Assert.NotEqual(token, service.GetToken());

            service.ExpireToken();
            var refused = new AuthTokenService(new TokenRequestService(url, ClientId, "wrong", Scope));
            // Unlike AccessTokenManager.GetToken, a refused request ends in null after its
            // retries; zero delay keeps the test fast.
            Assert.Null(refused.GetToken(retryAttempts: 2, retryDelaySeconds: 0));
        }

        [Fact]
        public void RejectsAnEarlyExpiryPercentOutsideTwoToNinetyEight()
        {
            var requests = new TokenRequestService(url, ClientId, Secret, Scope);

            // The bounds are inclusive: 1 and 99 are rejected, 2 and 98 accepted.
            Assert.Throws<ArgumentOutOfRangeException>(() => new AuthTokenService(requests, 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => new AuthTokenService(requests, 99));
            new AuthTokenService(requests, 2);
            new AuthTokenService(requests, 98);
        }
    }

    public class AccessTokenTests
    {
        [Fact]
        public void ExpiryAndItsBufferBounds()
        {
            var token = new AccessToken(new OAuthToken("token", "bearer", 3600, "scope"));
            Assert.False(token.IsExpired);
            // A buffer of 1.0 is accepted, so the valid range runs from above 0 up to and
            // including 1.0; 0 and 1.01 throw.
            Assert.False(token.IsExpiredBy(1.0f));
            Assert.Throws<InvalidOperationException>(() => token.IsExpiredBy(0f));
            Assert.Throws<InvalidOperationException>(() => token.IsExpiredBy(1.01f));
            // A lifetime of 0 seconds makes the token expired as soon as it is created.
            Assert.True(new AccessToken(new OAuthToken("token", "bearer", 0, "scope")).IsExpired);
        }

        [Fact]
        public void SessionRefreshIsDueAtTheBufferOfTheTokensLifetime()
        {
            var manager = new AccessTokenManager(new Settings(5000, 10, 300000, 7000, 60));
            using var session = new AccessTokenSession(manager, "http://localhost/oauth/token",
                new SimpleClientCredentials("client", "secret"), "due");

            // With no token lifetime known, the due time falls back to 7000, the fourth setting.
            Assert.Equal(7000, session.CalculateDueTime(null));
            // 60000 ms is 60 percent of a 100-second lifetime, the share given as the last
            // setting.
            Assert.Equal(60000, session.CalculateDueTime(100));
        }
    }
}
