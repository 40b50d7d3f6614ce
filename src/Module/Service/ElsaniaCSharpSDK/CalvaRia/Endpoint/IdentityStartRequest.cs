/*
 * Immutable start request that wraps an identity request with a notification flag, a TTL in whole
 * seconds and an optional device, which stays null when omitted.
 */
using Newtonsoft.Json;
using CalvaRia.Common;

namespace CalvaRia.Endpoint
{
    public class IdentityStartRequest
    {
        public IdentityStartRequest(IdentityRequest identityRequest, bool suppressNotifications, int ttl, string device = null)
        {
            IdentityRequest = identityRequest;
            SuppressNotifications = suppressNotifications;
            TTL = ttl;
            Device = device;
        }

        [JsonProperty("identityRequest")]
        public IdentityRequest IdentityRequest { get; }

        [JsonProperty("suppressNotifications")]
        public bool SuppressNotifications { get; }

        [JsonProperty("ttl")]
        public int TTL { get; }

        [JsonProperty("device")]
        public string Device { get; }

    }
}
