/*
 * Unit tests of the wire format: device messages inside STOMP frames, whole numbers sent as
 * floats, enum wire names, frame serialization and parsing, and the heart-beat header.
 */
using System.ComponentModel;
using System.IO;
using CalvaRia.Common;
using CalvaRia.Endpoint;
using CalvaRia.Framework;
using CalvaRia.Stomp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalvaRia.Tests
{
    public class DeviceMessageTests
    {
        [Fact]
        public void DeviceMessageCrossesStompFrameWithTypeAndBodyAsStrings()
        {
            var sent = new DeviceMessage("request-1", DeviceMessageTypes.HeartbeatResponse, new HeartbeatResponse(5, 7));
            var frame = StompMessageSerializer<DeviceMessage>.Serialize(new StompMessage<DeviceMessage>("SEND", sent));

            // The JSON body starts after the blank line that ends the headers, without its NUL
            // terminator. Its type is the wire name, and its body is a JSON string that must be
            // parsed again to reach rts 7.
            var json = JObject.Parse(frame.Substring(frame.IndexOf("\n\n") + 2).TrimEnd('\0'));
            Assert.Equal("HEARTBEAT_RESPONSE", (string) json["type"]);
            Assert.Equal(JTokenType.String, json["body"].Type);
            Assert.Equal(7, (long) JObject.Parse((string) json["body"])["rts"]);

            var received = StompMessageSerializer<DeviceMessage>.Deserialize(frame).Body;
            Assert.Equal(sent.Id, received.Id);
            Assert.Equal("request-1", received.CorrelationId);
            Assert.Equal(DeviceMessageTypes.HeartbeatResponse, received.DeviceMessageType);
            var response = received.GetMessage<HeartbeatResponse>();
            Assert.Equal(5, response.SentTimestamp);
            Assert.Equal(7, response.ReceivedTimestamp);
        }

        [Fact]
        public void PayloadTakesWholeNumbersSentAsFloats()
        {
            // 1.0 and 2.0 land in integer properties, and FloatConverter turns 3.0 into the ushort
            // 3.
            var payload = JsonConvert.DeserializeObject<Payload>(
                "{\"sessionHeaderId\":1.0,\"maxSupportedProtocolVersion\":2.0,\"bleUuid\":\"a\",\"bleBackgroundUuid\":\"b\"}");
            Assert.Equal(1, payload.SessionHeaderId);
            Assert.Equal(2, payload.MaxSupportedProtocolVersion);
            Assert.Equal((ushort) 3, JsonConvert.DeserializeObject<ushort>("3.0", new FloatConverter<ushort>()));
        }

        [Fact]
        public void EnumMembersNameTheWireValues()
        {
            Assert.Equal("RELAY", CommandSessionTypes.Relay.ToEnumMemberString());
            // DisconnectType's member carries no wire-name attribute, so the lookup throws rather
            // than using the member name.
            Assert.Throws<InvalidEnumArgumentException>(() => EnumExtensions.ToEnumMemberString(DisconnectType.IdleTimeout));
        }

        [Fact]
        public void StompFramesCarryHeadersBodyAndTerminator()
        {
            var frame = StompMessageSerializer<string>.Serialize(new StompMessage<string>("SEND", "hi") { Destination = "/broker/ep/a" });
            // content-length counts bytes of the JSON body: quoted hi is 4 bytes, and quoted é is
            // also 4 because é takes two UTF-8 bytes.
            Assert.Equal("SEND\ndestination:/broker/ep/a\ncontent-length:4\n\n\"hi\"\0", frame);
            Assert.Contains("content-length:4\n", StompMessageSerializer<string>.Serialize(new StompMessage<string>("SEND", "é")));

            // Header values are trimmed and split at their first colon only, so user-name keeps
            // x:y. The newline before the NUL is dropped, and an absent message header reads as
            // empty.
            var parsed = StompMessageSerializer<string>.Deserialize("MESSAGE\ndestination: /user/queue/ep/a \nuser-name:x:y\n\n{\"a\":1}\n\0");
            Assert.Equal("MESSAGE", parsed.Command);
            Assert.Equal("/user/queue/ep/a", parsed.Destination);
            Assert.Equal("x:y", parsed.UserName);
            Assert.Equal("{\"a\":1}", parsed.Body);
            Assert.Equal(string.Empty, parsed.Message);
        }

        [Fact]
        public void HeartBeatHeaderGivesBothDelays()
        {
            // The header holds two comma-separated delays, outgoing first. With no header the
            // outgoing delay is 0, and a single value throws when the incoming delay is read.
            var message = new StompMessage("CONNECTED") { HeartBeat = "10000,5000" };
            Assert.Equal(10000, message.HeartBeatOutgoing);
            Assert.Equal(5000, message.HeartBeatIncoming);
            Assert.Equal(0, new StompMessage("CONNECTED").HeartBeatOutgoing);
            Assert.Throws<InvalidDataException>(() => new StompMessage("CONNECTED") { HeartBeat = "10000" }.HeartBeatIncoming);
        }
    }
}
