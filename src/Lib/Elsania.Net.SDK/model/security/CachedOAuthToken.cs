using Newtonsoft.Json;

namespace CalvaRia.Models
{
    /// <summary>
    /// Minimum required values for a cached Platform OAuth Token
    /// </summary>
    public class CachedOAuthToken
    {
        /// <summary>
        /// Serialized access token string
        /// </summary>
        [JsonProperty("rawToken")]
        public string RawToken { get; set; }
        
        /// <summary>
        /// Unix epoch in utc seconds
        /// </summary>
        [JsonProperty("expiresUtcSeconds")]
        public long ExpiresUtcSeconds { get; set; }

        /// <summary>
        /// Create a new instance of cached OAuth token
        /// </summary>
        /// <param name="rawToken">serialized access token string</param>
        /// <param name="expiresUtcSeconds">utc seconds since epoch</param>
        public CachedOAuthToken(string rawToken, long expiresUtcSeconds)
        {
            // ExpiresUtcSeconds is an absolute Unix time. OAuthToken.ExpiresIn, by contrast, is
            // seconds relative to issue.
            this.RawToken = rawToken;
            this.ExpiresUtcSeconds = expiresUtcSeconds;
        }
    }
}
