/*
 * Heartbeat payload that stamps itself with the current UTC time in Unix milliseconds when
 * constructed, sent under "ts".
 */
using System;
using Newtonsoft.Json;

namespace CalvaRia.Endpoint
{
    public class Heartbeat
    {
        public Heartbeat()
        {
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        [JsonProperty("ts")]
        public long Timestamp { get; }
    }
}
