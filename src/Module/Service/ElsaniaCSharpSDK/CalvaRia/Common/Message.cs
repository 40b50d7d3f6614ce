/*
 * Immutable base for routed messages that carry an id, a correlation id, a body, a source and a
 * destination. Each subclass names its type through GetMessageType.
 */
using Newtonsoft.Json;

namespace CalvaRia.Common
{
    public abstract class Message
    {
        protected Message(string id, string cid, string body, string source, string destination)
        {
            Id = id;
            CorrelationId = cid;
            Body = body;
            Source = source;
            Destination = destination;
        }

        [JsonProperty("id")]
        public string Id { get; }

        /// <summary>
        /// Serialized under the short name "cid", not the property name.
        /// </summary>
        [JsonProperty("cid")]
        public string CorrelationId { get; }

        [JsonProperty("body")]
        public string Body { get; }

        [JsonProperty("source")]
        public string Source { get; }

        [JsonProperty("destination")]
        public string Destination { get; }

        public abstract string GetMessageType();
    }
}
