/*
 * Request-scoped command whose content is a string under "cmd". The byte-array constructor
 * Base64-encodes the bytes first. JSON deserialization uses the string constructor, so the text
 * arrives as sent.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CalvaRia.Endpoint
{
    public class Command : CommandBase
    {
        [JsonConstructor]
        public Command(string request, CommandSessionTypes sessionType, string command) : base(request, sessionType)
        {
            Cmd = command;
        }

        public Command(string request, CommandSessionTypes sessionType, byte[] command)
            : this(request, sessionType, CommandUtilities.Encode(command))
        {
        }

        [JsonProperty("cmd")]
        public string Cmd { get; }
    }
}
