/*
 * Base payload tied to one request id, serialized as "request".
 */
using Newtonsoft.Json;

namespace CalvaRia.Common
{
    public class RequestScoped
    {
        public RequestScoped(string request)
        {
            Request = request;
        }

        [JsonProperty("request")]
        public string Request { get; }
    }
}
