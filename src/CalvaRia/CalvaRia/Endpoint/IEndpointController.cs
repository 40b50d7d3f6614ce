/*
 * Contract for a connected endpoint: connection state, latency, its transport, operations and web
 * socket, plus suspend and resume.
 */
using CalvaRia.Services;

namespace CalvaRia.Endpoint {
    public interface IEndpointController {
        bool IsConnected { get; }

        Latency Latency { get; }

        IIdentityTransport GetIdentityTransport();

        IEndpointOperation GetEndpointOperation();

        IWebSocketClient GetWebSocket();

        void Suspend();

        void Resume();
    }
}
