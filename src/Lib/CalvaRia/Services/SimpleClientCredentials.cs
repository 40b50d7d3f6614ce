using CalvaRia.Security;

namespace CalvaRia.Services
{

    /// <summary>
    /// Simple key value lookup for access to client credentials where the source is not a configuration file
    /// </summary>
    public class SimpleClientCredentials : IClientCredential
    {
        /// <summary>
        /// Values are stored exactly as passed. A null or empty id and secret are accepted.
        /// </summary>
        public SimpleClientCredentials(string clientId, string clientSecret)
        {
            ClientId = clientId;
            ClientSecret = clientSecret;
        }

        public string ClientId { get; }

        public string ClientSecret { get; }
    }
}
