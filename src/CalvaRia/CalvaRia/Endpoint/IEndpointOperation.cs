/*
 * Registers an endpoint and sends heartbeats, and reports whether it is connected.
 */
using System.Threading.Tasks;

namespace CalvaRia.Endpoint {
    public interface IEndpointOperation {
        bool IsConnected { get; }

        void RegisterEndpoint(Endpoint endpoint);

        Task<HeartbeatResponse> SendHeartbeat();
    }
}
