/*
 * Immutable authenticator descriptor with three strings (name, vendor and category), serialized
 * under camel-case JSON names and deserialized through the matching constructor parameters.
 */
using Newtonsoft.Json;

namespace CalvaRia.Common
{
    public class AuthenticatorType
    {
        public AuthenticatorType(string name, string authenticatorVendor, string authenticatorCategory)
        {
            Name = name;
            AuthenticatorVendor = authenticatorVendor;
            AuthenticatorCategory = authenticatorCategory;
        }

        [JsonProperty("name")]
        public string Name { get; }
        
        [JsonProperty("authenticatorVendor")]
        public string AuthenticatorVendor { get; }

        [JsonProperty("authenticatorCategory")]
        public string AuthenticatorCategory { get; }
    }
}
