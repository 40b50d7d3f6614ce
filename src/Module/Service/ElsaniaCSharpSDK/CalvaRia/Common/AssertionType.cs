/*
 * Assertion kinds for completing a request; Proximity is written to JSON as "PROXIMITY".
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CalvaRia.Common
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum AssertionType
    {
        [EnumMember(Value = "PROXIMITY")]
        Proximity
    }
}
