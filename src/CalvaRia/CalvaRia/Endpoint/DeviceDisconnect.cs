/*
 * Immutable record of one device disconnect: where the message came from, what kind of disconnect
 * it was, and which device, session and principal it concerns. Both enum properties are written to
 * JSON by name through StringEnumConverter rather than as numbers. CommandSessionMonitor keys its
 * cache on Device, Principal and Session.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CalvaRia.Endpoint {
    public class DeviceDisconnect {
        public DeviceDisconnect(DeviceMessageSource messageSource, DisconnectType disconnectType, 
            string device, string session, string principal) {
            MessageSource = messageSource;
            DisconnectType = disconnectType;
            Device = device;
            Session = session;
            Principal = principal;
        }
        
        [JsonProperty("messageSource")]
        [JsonConverter(typeof(StringEnumConverter))]
        public DeviceMessageSource MessageSource { get; }
        
        [JsonProperty("disconnectType")]
        [JsonConverter(typeof(StringEnumConverter))]
        public DisconnectType DisconnectType { get; }
        
        [JsonProperty("device")]
        public string Device { get; }
        
        [JsonProperty("session")]
        public string Session { get; }
        
        [JsonProperty("principal")]
        public string Principal { get; }
    }
}
