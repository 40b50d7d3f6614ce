/*
 * Wraps a principal string as a JSON object with one "principal" field.
 */
using Newtonsoft.Json;

namespace CalvaRia.Common
{
    public class TypedPrincipal
    {
        public TypedPrincipal(string principal)
        {
            Principal = principal;
        }

        [JsonProperty("principal")]
        public string Principal { get; }
    }
}
