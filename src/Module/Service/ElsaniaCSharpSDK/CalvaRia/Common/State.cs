/*
 * Request states, written to JSON by name; Accepted is the only one.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CalvaRia.Common
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum State
    {
        Accepted
    }
}
