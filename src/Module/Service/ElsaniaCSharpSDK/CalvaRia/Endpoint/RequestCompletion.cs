/*
 * Request-scoped payload telling the service how a request ended, with the assertion type and
 * state written as enum names.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using CalvaRia.Common;

namespace CalvaRia.Endpoint
{
    public class RequestCompletion : RequestScoped
    {
        public RequestCompletion(string request, AssertionType assertionType, State state) : base(request)
        {
            AssertionType = assertionType;
            State = state;
        }

        [JsonProperty("assertionType")]
        [JsonConverter(typeof(StringEnumConverter))]
        public AssertionType AssertionType { get; }

        [JsonProperty("state")]
        [JsonConverter(typeof(StringEnumConverter))]
        public State State { get; }
    }
}
