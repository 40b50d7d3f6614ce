/*
 * Reply to a Command, with its content as a Base64 string under "resp".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CalvaRia.Endpoint
{
    public class CommandResponse : CommandBase
    {
        [JsonConstructor]
        public CommandResponse(string request, CommandSessionTypes sessionType, string resp) : base(request, sessionType)
        {
            Resp = resp;
        }

        public CommandResponse(string request, CommandSessionTypes sessionType, byte[] command)
            : this(request, sessionType, CommandUtilities.Encode(command))
        {
        }

        [JsonProperty("resp")]
        public string Resp { get; }

        /// <summary>
        /// Decoded again on every read; when the default encoding is not UTF-8, Decode first
        /// re-encodes the text through ConvertUtf8.
        /// </summary>
        public byte[] RespBytes => CommandUtilities.Decode(Resp);
    }
}
