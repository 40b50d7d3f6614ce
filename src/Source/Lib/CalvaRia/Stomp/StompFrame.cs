// ReSharper disable UnusedMember.Global

namespace CalvaRia.Stomp
{
    /// <summary>
    /// Stomp message frame
    /// </summary>
    public class StompFrame
    {
        /// <summary>
        /// Client STOMP frames
        /// </summary>
        public const string CONNECT = "CONNECT";
        /// <summary>
        /// Each value is written verbatim as the first line of a frame by
        /// StompMessageSerializer.Serialize and read back into Command by Deserialize.
        /// </summary>
        public const string DISCONNECT = "DISCONNECT";
        /// <summary>
        /// StompSubscriber builds SUBSCRIBE and UNSUBSCRIBE frames, setting both destination and id
        /// to its topic.
        /// </summary>
        public const string SUBSCRIBE = "SUBSCRIBE";
        public const string UNSUBSCRIBE = "UNSUBSCRIBE";
        public const string SEND = "SEND";
        public const string BEGIN = "BEGIN";
        public const string COMMIT = "COMMIT";
        public const string ABORT = "ABORT";
        public const string ACK = "ACK";
        public const string NACK = "NACK";

        /// <summary>
        /// Server STOMP frames
        /// </summary>
        public const string STOMP = "STOMP";
        /// <summary>
        /// The user-name header that StompMessage exposes is set by the server in this frame.
        /// </summary>
        public const string CONNECTED = "CONNECTED";
        public const string MESSAGE = "MESSAGE";
        public const string ERROR = "ERROR";
        public const string RECEIPT = "RECEIPT";

    }
}
