using System;
using System.Collections.Generic;
using System.Linq;

namespace CalvaRia.Stomp
{
    /// <summary>
    /// String message frame
    /// </summary>
    public class StompMessage : StompMessage<string>
    {
        public StompMessage(string command)
            : base(command, new Dictionary<string, string>())
        {
        }

        /// <summary>
        /// The dictionary passed in is used directly, so later changes by the caller show in
        /// Headers.
        /// </summary>
        public StompMessage(string command, Dictionary<string, string> headers)
            : base(command, headers)
        {

        }
    }

    /// <summary>
    /// Generic message frame
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class StompMessage<T> : IStompMessageMeta
    {
        /// <summary>
        /// Body is default(T), which is null for reference types.
        /// </summary>
        public StompMessage(string command, Dictionary<string, string> headers) : this(command, default, headers)
        {
        }

        public StompMessage(string command, T body) : this(command, body, new Dictionary<string, string>())
        {
        }

        internal StompMessage(string command, T body, Dictionary<string, string> headers)
        {
            Command = command;
            Body = body;
            Headers = headers;
        }

        /// <summary>
        /// Message body (payload)
        /// </summary>
        public T Body { get; }

        #region STOMP + ELSANIA HEADERS

        // ReSharper disable InconsistentNaming

        /// <summary>
        /// Stomp headers dictionary
        /// </summary>
        public Dictionary<string, string> Headers { get; }

        /// <summary>
        /// STOMP topic that the message is meant for
        /// </summary>
        public string Destination
        {
            get => this["destination"];
            set => Headers["destination"] = value;
        }

        /// <summary>
        /// The id of the message.  Is used when subscribing to topics and other actions where the server
        /// must know which destination for a particular response or other action. 
        /// </summary>
        public string Id
        {
            get => this["id"];
            set => Headers["id"] = value;
        }

        /// <summary>
        /// Content-type header.  Currently only supports JSON from the SDK
        /// </summary>
        public string ContentType
        {
            get => this["content-type"];
            set => Headers["content-type"] = value;
        }

        /// <summary>
        /// Stomp Version
        /// </summary>
        public string AcceptVersion
        {
            get => this["accept-version"];
            set => Headers["accept-version"] = value;
        }

        /// <summary>
        /// Heartbeat
        /// Format: integer,integer
        /// </summary>
        public string HeartBeat
        {
            get => this["heart-beat"];
            set => Headers["heart-beat"] = value;
        }

        /// <summary>
        /// Server STOMP heartbeat delay
        /// </summary>
        public long HeartBeatOutgoing => ParseHeartbeatIndex(0);

        /// <summary>
        /// Client SDK STOMP Heartbeat Delay
        /// </summary>
        public long HeartBeatIncoming => ParseHeartbeatIndex(1);

        /// <summary>
        /// Username set by the server in connected frame
        /// </summary>
        public string UserName => this["user-name"];

        /// <summary>
        /// Message string
        /// </summary>
        public string Message => this["message"];
        // ReSharper restore InconsistentNaming

        #endregion

        /// <summary>
        /// The STOMP frame command
        /// </summary>
        public string Command { get; }

        public string this[string header]
        {
            // A missing header reads as an empty string, never null. The named header properties
            // therefore return "" when absent.
            get => Headers.TryGetValue(header, out var value) ? value : string.Empty;
            set => Headers[header] = value;
        }

        private long ParseHeartbeatIndex(int index)
        {
            // A missing heart-beat gives 0 for both directions.
            if (string.IsNullOrEmpty(HeartBeat))
                return 0;

            // "10000,5000" gives HeartBeatOutgoing 10000 and HeartBeatIncoming 5000. A part count
            // other than two throws InvalidDataException, and a non-numeric part makes long.Parse
            // throw FormatException.
            var hb = HeartBeat.Split(new[] { ',' });
            if (hb.Length != 2)
                throw new System.IO.InvalidDataException("Invalid heartbeat format");

            return long.Parse(hb[index]);
        }
    }
}
