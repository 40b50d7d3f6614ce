/*
 * Error message that adds a messageType string to the base error fields. ToString leaves out the
 * details list, and the result is what gets logged when no pending task matches an error.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CalvaRia.Common
{
    public class TypedErrorMessage : ErrorMessage
    {
        public TypedErrorMessage(string messageType, string errorId, string errorCode, string message, IList<ErrorDetail> details = null) : base(errorId, errorCode, message, details)
        {
            MessageType = messageType;
        }

        [JsonProperty("messageType")]
        public string MessageType { get; }

        public override string ToString()
        {
            return $"[id: {ErrorId}, code: {ErrorCode}, messageType: {MessageType}, message: {Message}]";
        }
    }
}
