/*
 * Device-level message envelope. The body object is turned into a JSON string once at
 * construction, with null properties left out, and the resulting string is stored as the message
 * body. Each new message gets a fresh GUID id unless one is supplied, and the reply's correlation
 * id is how callers match responses. GetMessage expects the received Body to be a JSON string
 * token whose text is the payload JSON, so it parses twice; a null token throws
 * InvalidOperationException.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using CalvaRia.Common;

namespace CalvaRia.Endpoint
{
    public class DeviceMessage : Message
    {
        /// <summary>
        /// Used for outbound messages that answer nothing, so the correlation id, source and
        /// destination are all null.
        /// </summary>
        public DeviceMessage(DeviceMessageTypes type, object body) : this(Guid.NewGuid().ToString(), null, type, body, null, null)
        {
        }

        public DeviceMessage(string cid, DeviceMessageTypes type, object body, string source = null, string destination = null)
            : this(Guid.NewGuid().ToString(), cid, type, body, source, destination)
        {
        }

        [JsonConstructor]
        public DeviceMessage(string id, string cid, DeviceMessageTypes type, object body, string source = null, string destination = null)
            : base(id, cid, Serialize(body), source, destination)
        {
            DeviceMessageType = type;
        }

        [JsonProperty("type")]
        [JsonConverter(typeof(StringEnumConverter))]
        public DeviceMessageTypes DeviceMessageType { get; }

        public T GetMessage<T>()
        {
            return JsonConvert.DeserializeObject<T>((string) JToken.Parse(Body) ?? throw new InvalidOperationException());
        }

        /// <summary>
        /// Returns the wire name of the type enum via the extension helper, not the C# member name.
        /// </summary>
        public override string GetMessageType()
        {
            return DeviceMessageType.ToEnumMemberString();
        }

        private static string Serialize(object body)
        {
            return JsonConvert.SerializeObject(body, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });
        }
    }
}
