/*
 * Heartbeat reply that carries the sent and received times and records the local arrival time when
 * the object is constructed. Latency is local arrival minus the sent time in milliseconds; for
 * example sts 1000 and arrival 1250 give 250. The received time does not enter the calculation,
 * and the difference is cast to int.
 */
using System;
using Newtonsoft.Json;

namespace CalvaRia.Endpoint
{
    public class HeartbeatResponse
    {
        private readonly long localReceivedTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        
        public HeartbeatResponse(long sts, long rts)
        {
            SentTimestamp = sts;
            ReceivedTimestamp = rts;
        }

        [JsonProperty("sts")]
        public long SentTimestamp { get; }

        [JsonProperty("rts")]
        public long ReceivedTimestamp { get; }

        public long LocalReceivedTimestamp => localReceivedTimestamp;

        public int Latency => (int) (localReceivedTimestamp - SentTimestamp);

        public override string ToString()
        {
            return $"[sent: {SentTimestamp}, received: {ReceivedTimestamp}, latency: {Latency}]";
        }
    }
}
