/*
 * Checks ConfigService against this test project's settings. It covers values read as stored,
 * service URLs derived from the identity host name, and fallbacks to the caller's default when a
 * value is absent or rejected.
 */
using System;
using CalvaRia.Services;
using Xunit;

namespace CalvaRia.Tests
{
    /// <summary>Settings from this project's App.config</summary>
    public class ConfigServiceTests
    {
        [Fact]
        public void ReadsSettingsAndBuildsTheServiceUrls()
        {
            // An empty argument is accepted here; only null is refused, as the other test's last
            // assertion shows.
            var config = new ConfigService("");

            Assert.Equal("identity.example.test", config.GetIdentiyServerHostname());
            Assert.Equal("https://identity.example.test/oauth/token", config.GetAuthTokenEndpoint());
            Assert.Equal("https://identity.example.test/api/info", config.GetIdsHealthEndpoint());
            Assert.Equal("wss://identity.example.test/msb", config.GetWebSocketEndpoint());
            Assert.Equal("desktop-agent-1", config.GetClientId());
            Assert.Equal("agent-secret-1", config.GetClientSecret());
        }

        [Fact]
        public void FallsBackOnMissingOrInvalidValues()
        {
            var config = new ConfigService("");

            // GetInt returns 8443 for Port but the default 1 for the next three keys, whose values
            // it rejects or cannot find.
            Assert.Equal(8443, ConfigService.GetInt("Port", 1));
            Assert.Equal(1, ConfigService.GetInt("NegativePort", 1));
            Assert.Equal(1, ConfigService.GetInt("TextPort", 1));
            Assert.Equal(1, ConfigService.GetInt("Missing", 1));
            // Flag's stored false wins over the default; TextFlag and the missing key both leave
            // the default true.
            Assert.False(config.GetBool("Flag", true));
            Assert.True(config.GetBool("TextFlag", true));
            Assert.True(config.GetBool("Missing", true));
            Assert.Throws<ArgumentNullException>(() => new ConfigService(null));
        }
    }
}
