using System;

namespace CalvaRia.Security
{
    /// <summary>
    /// Requests OAuth tokens from a token endpoint
    /// </summary>
    public interface IOAuthService
    {
        OAuthToken RequestToken(string url, IClientCredential credential, string scope, TimeSpan? timeout = null);
    }
}
