/*
 * Base for command messages: adds a session type, serialized as its enum name under the short key
 * "st", to the request id kept by RequestScoped.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using CalvaRia.Common;

namespace CalvaRia.Endpoint
{
    public class CommandBase : RequestScoped
    {
        public CommandBase(string request, CommandSessionTypes sessionType) : base(request)
        {
            SessionType = sessionType;
        }

        [JsonProperty("st")]
        [JsonConverter(typeof(StringEnumConverter))]
        public CommandSessionTypes SessionType { get; }
    }
}
