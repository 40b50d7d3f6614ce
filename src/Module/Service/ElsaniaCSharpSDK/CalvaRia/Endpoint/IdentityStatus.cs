/*
 * Pairs a request id with its state. The agent prints it and passes State back to CompleteRequest
 * unchanged.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using CalvaRia.Common;

namespace CalvaRia.Endpoint
{
    public class IdentityStatus : RequestScoped
    {
        public IdentityStatus(string request, State state) : base(request)
        {
            State = state;
        }

        [JsonProperty("state")]
        [JsonConverter(typeof(StringEnumConverter))]
        public State State { get; }
    }
}
