/*
 * Request-scoped payload pairing a device id with a typed principal; the request id is passed to
 * the RequestScoped base.
 */
using Newtonsoft.Json;
using CalvaRia.Common;

namespace CalvaRia.Endpoint
{
    public class AnonymousResolution : RequestScoped
    {
        public AnonymousResolution(string request, string deviceId, TypedPrincipal typedPrincipal) : base(request)
        {
            DeviceId = deviceId;
            TypedPrincipal = typedPrincipal;
        }

        [JsonProperty("deviceId")]
        public string DeviceId { get; }

        [JsonProperty("typedPrincipal")]
        public TypedPrincipal TypedPrincipal { get; }
    }
}
