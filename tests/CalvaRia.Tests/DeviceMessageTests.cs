using CalvaRia.Endpoint;
using CalvaRia.Stomp;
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
        public void CommandSessionTypeNamesItsEnumMember()
        {
            Assert.Equal("RELAY", CommandSessionTypes.Relay.ToEnumMemberString());
        }
    }
}
