/*
 * Resource kinds; DesktopAgent is written to JSON as "DESKTOP_AGENT".
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CalvaRia.Common
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ResourceTypes
    {
        [EnumMember(Value = "DESKTOP_AGENT")]
        DesktopAgent
    }
}
