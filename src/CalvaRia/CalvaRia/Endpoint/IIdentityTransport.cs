/*
 * Contract for identity requests and command sessions with a principal's device. In the agent
 * example a request is started, and its returned Request id is then resolved and completed with an
 * assertion. A command session is then opened and commands are sent. Resolutions and disconnects
 * also arrive as events, and CommandSessionMonitor answers disconnect queries.
 */
using System;
using System.Threading.Tasks;
using CalvaRia.Common;

namespace CalvaRia.Endpoint {
    public interface IIdentityTransport {
        event Action<string, IdentityStatus> ResolutionHandler;

        event Action<DeviceDisconnect> DisconnectHandler;

        ICommandSessionMonitor CommandSessionMonitor { get; }

        void CompleteRequest(string request, AssertionType assertionType, State state);

        Task<IdentityStatus> ResolveIdentity(string request, TimeSpan timeout);

        Task<CommandResponse> SendCommand(Command command, TimeSpan? timeout);

        Task<RequestOperationStatus> StartAnonymousRequest(string agentVersion, uint agentSessionId, uint iterationId, TimeSpan timeout);

        Task<RequestOperationStatus> StartRequest(TypedPrincipal typedPrincipal, string agentVersion, uint agentSessionId,
            uint iterationId, TimeSpan timeout, bool suppressNotifications = false, string device = null);

        Task<CommandSession> StartCommandSession(TypedPrincipal principal, string agentVersion, string device,
            uint agentSessionId, uint iterationId, TimeSpan? timeout = null);
    }
}
