/*
 * Command session kinds; Relay, which the agent uses, is written as "RELAY".
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CalvaRia.Endpoint
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CommandSessionTypes
    {
        [EnumMember(Value = "RELAY")]
        Relay
    }
}
