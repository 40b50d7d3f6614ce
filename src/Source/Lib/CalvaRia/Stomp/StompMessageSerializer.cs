using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using NLog;

namespace CalvaRia.Stomp
{

    /// <summary>
    /// Generic serializer for Stomp messages over websocket client
    /// </summary>
    /// <remarks>
    /// When de-serializing a message, the type contract for the message body can
    /// be specified as generic argument.  If you don't know the body type, you should
    /// specify the method of type 'string', and then cast the body payload as needed.
    /// </remarks>
    public static class StompMessageSerializer<T>
    {
        /// <summary>
        /// Serializes STOMP message to string
        /// </summary>
        /// <param name="message">Object to serialize</param>
        /// <returns>STOMP formatted string</returns>
        public static string Serialize(StompMessage<T> message)
        {
            var stompFrame = new System.Text.StringBuilder(message.Command + "\n");
            string jsonBody = null;
            
            // For T = string the body is written as a quoted JSON string, while Deserialize
            // returns string bodies raw.
            if(message.Body != null)
                jsonBody = JsonConvert.SerializeObject(message.Body, new JsonSerializerSettings 
                { NullValueHandling = NullValueHandling.Ignore });

            // content-length counts UTF-8 bytes, not characters: "é" with its quotes is 3
            // characters but 4 bytes.
            var contHeader = new Dictionary<string, string> { { "content-length", jsonBody == null ? "0" : System.Text.Encoding.UTF8.GetByteCount(jsonBody).ToString() } };
            var allHeaders = message.Headers?.Union(contHeader) ?? contHeader;
            foreach (var header in allHeaders)
                stompFrame.Append(header.Key + ":" + header.Value + "\n");

            // A blank line ends the headers; the NUL appended below ends the frame.
            stompFrame.Append("\n");

            if (jsonBody != null)
                stompFrame.Append(jsonBody);

            stompFrame.Append('\0');

            return stompFrame.ToString();
        }

        /// <summary>
        /// Deserialize string to stomp message
        /// </summary>
        /// <param name="message">STOMP string to deserialize</param>
        /// <returns>Deserialized STOMP message object</returns>
        public static StompMessage<T> Deserialize(string message)
        {
            var reader = new StringReader(message);
            var command = reader.ReadLine();

            var headers = new Dictionary<string, string>();
            var line = reader.ReadLine();
            while (!string.IsNullOrEmpty(line))
            {
                // Splits at the first colon only, so values may contain colons. Lines without a
                // colon are skipped, and a repeated header keeps its last value.
                var headerComponents = line.Split(new[] { ':' }, 2);
                if (headerComponents.Length == 2)
                    headers[headerComponents[0].Trim()] = headerComponents[1].Trim();
                line = reader.ReadLine();
            }

            // The body is everything after the blank line, with trailing CR, LF and NUL stripped.
            // content-length is not consulted.
            var body = reader.ReadToEnd()?.TrimEnd('\r', '\n', '\0') ?? string.Empty;
            var deserializedBody = typeof(T) != typeof(string) ? JsonConvert.DeserializeObject<T>(body) : (T)(object)body;

            return new StompMessage<T>(command, deserializedBody, headers);
        }
    }
}
