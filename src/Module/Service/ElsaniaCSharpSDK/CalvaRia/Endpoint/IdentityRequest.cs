/*
 * Immutable identity request payload naming the endpoint, agent version, hostname, session id and
 * iteration id, with an optional principal.
 */
using Newtonsoft.Json;
using CalvaRia.Common;

namespace CalvaRia.Endpoint
{
    public class IdentityRequest
    {
        /// <summary>
        /// Builds a request with no principal, which leaves TypedPrincipal null.
        /// </summary>
        public IdentityRequest(string endpoint, string agentVersion, string hostname, uint agentSessionId, uint iterationId)
            : this(null, endpoint, agentVersion, hostname, agentSessionId, iterationId)
        {
        }

        /// <summary>
        /// Marks the constructor Newtonsoft uses when reading this type, since two are public. Its
        /// parameter names match the JSON names.
        /// </summary>
        [JsonConstructor]
        public IdentityRequest(TypedPrincipal typedPrincipal, string endpoint, string agentVersion, string hostname, uint agentSessionId, uint iterationId)
        {
            TypedPrincipal = typedPrincipal;
            Endpoint = endpoint;
            AgentVersion = agentVersion;
            Hostname = hostname;
            AgentSessionId = agentSessionId;
            IterationId = iterationId;
        }

        [JsonProperty("typedPrincipal")]
        public TypedPrincipal TypedPrincipal { get; }

        [JsonProperty("endpoint")]
        public string Endpoint { get; }

        [JsonProperty("agentVersion")]
        public string AgentVersion { get; }

        [JsonProperty("hostname")]
        public string Hostname { get; }

        /// <summary>
        /// Both ids are unsigned, so negative values cannot be stored.
        /// </summary>
        [JsonProperty("agentSessionId")]
        public uint AgentSessionId { get; }

        [JsonProperty("iterationId")]
        public uint IterationId { get; }
    }
}
