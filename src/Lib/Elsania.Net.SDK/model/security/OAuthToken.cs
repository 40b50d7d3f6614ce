/*
 * Token response model: JsonProperty maps the endpoint's snake_case fields, and the get-only
 * properties are set only through the constructor. ExpiresIn is in seconds, as AccessToken
 * compares it with elapsed seconds.
 */
using Newtonsoft.Json;

namespace CalvaRia.Security
{
    public sealed class OAuthToken
    {
        public OAuthToken(string accessToken, string tokenType, int expiresIn, string scope)
        {
            this.AccessToken = accessToken;
            TokenType = tokenType;
            ExpiresIn = expiresIn;
            Scope = scope;
        }

        [JsonProperty("access_token")]
        public string AccessToken { get;  }
        [JsonProperty("expires_in")]
        public int ExpiresIn { get;  }
        [JsonProperty("scope")]
        public string Scope { get;  }
        [JsonProperty("token_type")]
        public string TokenType { get;  }
    }
}
