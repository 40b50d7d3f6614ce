/*
 * Immutable JSON payload carrying only a session identifier under "session".
 */
using Newtonsoft.Json;

namespace CalvaRia.Common
{
    public class SessionScoped
    {
        public SessionScoped(string session)
        {
            Session = session;
        }

        [JsonProperty("session")]
        public string Session { get; }
    }
}
