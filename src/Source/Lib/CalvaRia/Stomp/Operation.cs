/*
 * Generic JSON envelope with id, cid, timestamp and body fields. The three-argument constructor
 * stamps Ts with the current Unix time in seconds; Json.NET uses the four-argument one, so a
 * deserialized Ts is kept as received.
 */
using System;
using Newtonsoft.Json;

namespace CalvaRia.Stomp
{
    /// <summary>
    /// Operation message body holder
    /// </summary>
    /// <typeparam name="T">Message type</typeparam>
    public class Operation<T>
    {
        [JsonProperty("id")]
        public readonly string Id;

        [JsonProperty("cid")]
        public readonly string Cid;

        [JsonProperty("ts")]
        public readonly long Ts;

        [JsonProperty("body")]
        public readonly T Body;

        public Operation(
            string id,
            string cid,
            T body) : this(id, cid,
            DateTimeOffset.UtcNow.ToUnixTimeSeconds(), body)
        {

        }

        [JsonConstructor]
        public Operation(
            string id,
            string cid,
            long ts,
            T body)
        {
            Id = id;
            Cid = cid;
            Ts = ts;
            Body = body;
        }
    }
}
