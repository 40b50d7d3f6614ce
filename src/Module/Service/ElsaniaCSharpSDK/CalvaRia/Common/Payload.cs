/*
 * Immutable payload holding a session header id, a maximum supported protocol version and two BLE
 * UUID strings. The two numeric fields go through FloatConverter, so JSON numbers written with a
 * fraction part are narrowed into ushort and byte instead of failing deserialization.
 */
using Newtonsoft.Json;

namespace CalvaRia.Common
{
    public class Payload
    {
        /// <summary>
        /// The narrow parameter types bound the values: the session header id is 0–65535 and the
        /// protocol version is 0–255.
        /// </summary>
        public Payload(ushort sessionHeaderId, byte maxSupportedProtocolVersion, string bleUuid,
            string bleBackgroundUuid)
        {
            SessionHeaderId = sessionHeaderId;
            MaxSupportedProtocolVersion = maxSupportedProtocolVersion;
            BleUuid = bleUuid;
            BleBackgroundUuid = bleBackgroundUuid;
        }

        // Convert this: "sessionHeaderId": 1.0
        // Into this: ushort sessionHeaderId = 1;
        [JsonProperty("sessionHeaderId")]
        [JsonConverter(typeof(FloatConverter<ushort>))]
        public ushort SessionHeaderId { get; }

        // Convert this: "maxSupportedProtocolVersion": 1.0
        // Into this: byte maxSupportedProtocolVersion = 1;
        [JsonProperty("maxSupportedProtocolVersion")]
        [JsonConverter(typeof(FloatConverter<byte>))]
        public byte MaxSupportedProtocolVersion { get; }

        /// <summary>
        /// Both UUIDs are carried as plain strings; nothing here checks their format.
        /// </summary>
        [JsonProperty("bleUuid")]
        public string BleUuid { get; }

        [JsonProperty("bleBackgroundUuid")]
        public string BleBackgroundUuid { get; }
    }
}
