/*
 * Pairs a request id with a status string; the agent uses only Request, to resolve the identity.
 */
using Newtonsoft.Json;
using CalvaRia.Common;

namespace CalvaRia.Endpoint
{
    public class RequestOperationStatus : RequestScoped
    {
        public RequestOperationStatus(string request, string status) : base(request)
        {
            Status = status;
        }

        [JsonProperty("status")]
        public string Status { get; }
    }
}
