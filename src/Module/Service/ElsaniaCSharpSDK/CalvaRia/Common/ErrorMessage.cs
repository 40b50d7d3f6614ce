/*
 * Immutable error payload with an id, a code, a message and optional details.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CalvaRia.Common
{
    public class ErrorMessage
    {
        /// <summary>
        /// The parameter names match the JSON names, so Newtonsoft can fill the get-only properties
        /// through this constructor. Omitted details leave Details null.
        /// </summary>
        public ErrorMessage(string errorId, string errorCode, string message, IList<ErrorDetail> details = null)
        {
            ErrorId = errorId;
            ErrorCode = errorCode;
            Message = message;
            Details = details;
        }

        [JsonProperty("errorId")]
        public string ErrorId { get; }

        [JsonProperty("errorCode")]
        public string ErrorCode { get; }

        [JsonProperty("message")]
        public string Message { get; }

        [JsonProperty("details")]
        public IList<ErrorDetail> Details { get; }
    }
}
