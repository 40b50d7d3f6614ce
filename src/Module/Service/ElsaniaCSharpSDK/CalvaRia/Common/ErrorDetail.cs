/*
 * Immutable name/detail pair serialized under "name" and "detail", used as an entry in error
 * message detail lists.
 */
using Newtonsoft.Json;

namespace CalvaRia.Common
{
    public class ErrorDetail
    {
        public ErrorDetail(string name, string detail)
        {
            Name = name;
            Detail = detail;
        }

        [JsonProperty("name")]
        public string Name { get; }

        [JsonProperty("detail")]
        public string Detail { get; }
    }
}
