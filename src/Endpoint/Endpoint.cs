/*
 * Immutable description of this machine as an endpoint, serialized by Newtonsoft.Json under
 * camel-case names, with the endpoint type written as its enum name rather than a number. Host
 * details are optional and stay null when the constructor omits them. ToString leaves out the type
 * and host details.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CalvaRia.Endpoint
{
    public sealed class Endpoint
    {
        public Endpoint(string deviceId, string hostname, EndpointType endpointType, 
            string osVersion, IDictionary<string, string> hostDetails = null)
        {
            DeviceId = deviceId;
            Hostname = hostname;
            EndpointType = endpointType;
            OsVersion = osVersion;
            HostDetails = hostDetails;
        }

        [JsonProperty("deviceId")]
        public string DeviceId { get; }

        [JsonProperty("hostname")]
        public string Hostname { get; }

        [JsonProperty("endpointType")]
        [JsonConverter(typeof(StringEnumConverter))]
        public EndpointType EndpointType { get; }

        [JsonProperty("osVersion")]
        public string OsVersion { get; }

        [JsonProperty("hostDetails")]
        public IDictionary<string, string> HostDetails { get; }

        public override string ToString()
        {
            return $"[deviceId: {DeviceId}, hostname: {Hostname}, osVersion: {OsVersion}]";
        }
    }
}
