/*
 * Endpoint platforms, written to JSON by name; Windows is the only one.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CalvaRia.Endpoint
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum EndpointType
    {
        Windows
    }
}
