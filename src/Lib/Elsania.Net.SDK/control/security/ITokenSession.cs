using System;

namespace CalvaRia.Security
{
    /// <summary>
    /// Access tokens of one client credential and scope
    /// </summary>
    public interface ITokenSession : IDisposable
    {
        string ClientId { get; }

        AccessToken TryGetToken();

        AccessToken GetToken(int retryAttempts);

        ITokenSession Release();
    }
}
