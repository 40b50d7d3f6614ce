/*
 * Contract for getting the platform OAuth token, exposing the token URL and client id.
 */
using CalvaRia.Security;

namespace CalvaRia.Services
{
    public interface ITokenRequestService
    {
        string Url { get; }

        string ClientId { get; }

        OAuthToken GetPlatformToken();
    }
}
