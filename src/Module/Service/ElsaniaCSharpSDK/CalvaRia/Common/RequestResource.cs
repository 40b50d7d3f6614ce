/*
 * Immutable description of the resource making a request: id, name, type, version, hostname, agent
 * session id and iteration id. The type is written as its enum name, and the two counters are
 * unsigned 32-bit values. IdentityTransportMessenger builds one for command sessions, using its
 * endpoint id, the fixed name "DESKTOP_AGENT" and the DesktopAgent type.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CalvaRia.Common
{
    public class RequestResource
    {
        public RequestResource(string id, string name, ResourceTypes type, string version, string hostname, uint agentSessionId, uint iterationId)
        {
            Id = id;
            Name = name;
            Type = type;
            Version = version;
            Hostname = hostname;
            AgentSessionId = agentSessionId;
            IterationId = iterationId;
        }

        [JsonProperty("id")]
        public string Id { get; }

        [JsonProperty("name")]
        public string Name { get; }

        [JsonProperty("type")]
        [JsonConverter(typeof(StringEnumConverter))]
        public ResourceTypes Type { get; }

        [JsonProperty("version")]
        public string Version { get; }

        [JsonProperty("hostname")]
        public string Hostname { get; }

        [JsonProperty("agentSessionId")]
        public uint AgentSessionId { get; }

        [JsonProperty("iterationId")]
        public uint IterationId { get; }
    }
}
