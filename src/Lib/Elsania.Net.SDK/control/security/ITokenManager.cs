/*
 * Token operations are keyed by credential and scope, and the token endpoint URL is passed
 * wherever a token may be fetched. GetTokenSession binds all three for later calls.
 */
namespace CalvaRia.Security
{
    /// <summary>
    /// Requests, caches and releases OAuth access tokens
    /// </summary>
    public interface ITokenManager
    {
        Settings Settings { get; }

        AccessToken GetToken(string url, IClientCredential credential, string scope, int retryAttempts);

        AccessToken TryGetToken(string url, IClientCredential credential, string scope);

        void ReleaseToken(IClientCredential credential, string scope);

        AccessToken RequestToken(string url, IClientCredential credential, string scope);

        ITokenSession GetTokenSession(string url, IClientCredential credential, string scope);
    }
}
