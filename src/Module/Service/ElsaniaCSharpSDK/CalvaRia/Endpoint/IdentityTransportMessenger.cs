/*
 * Sends identity, command and command-session requests through the device message service and
 * turns their replies into tasks. Each outgoing message gets a new GUID id, and a pending task is
 * created under that id before sending, so a reply that arrives at once still finds it. Handlers
 * registered on the shared subscriber in the constructor complete the task whose key equals the
 * reply's correlation id. Identity status updates are the exception: they are keyed by request id
 * and are also raised as an event. Error replies fail whichever pending task holds their
 * correlation id.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Threading.Tasks;
using NLog;
using CalvaRia.Common;
using CalvaRia.Framework;

namespace CalvaRia.Endpoint
{
    internal sealed class IdentityTransportMessenger : IIdentityTransport
    {
        /// <summary>
        /// Resolved once per process and sent in every identity request and request resource.
        /// </summary>
        private static readonly string Hostname = Dns.GetHostName();
        /// <summary>
        /// Default for all four task managers and for SendCommand and StartCommandSession when no
        /// timeout is given.
        /// </summary>
        private static readonly TimeSpan DefaultRequestTimeout = TimeSpan.FromSeconds(10);
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        private readonly string endpointId;
        private readonly IDeviceMessageHandler messageHandler;
        private readonly IDeviceMessageService messageService;
        /// <summary>
        /// The command-session, command and request managers are keyed by the outgoing
        /// DeviceMessage id. The status manager is keyed by the request id given to
        /// ResolveIdentity.
        /// </summary>
        private readonly ExpiringTaskManager<CommandSession> commandSessionTaskManager = new ExpiringTaskManager<CommandSession>(DefaultRequestTimeout);
        private readonly ExpiringTaskManager<CommandResponse> commandTaskManager = new ExpiringTaskManager<CommandResponse>(DefaultRequestTimeout);
        private readonly ExpiringTaskManager<RequestOperationStatus> requestTaskManager = new ExpiringTaskManager<RequestOperationStatus>(DefaultRequestTimeout);
        private readonly ExpiringTaskManager<IdentityStatus> statusTaskManager = new ExpiringTaskManager<IdentityStatus>(DefaultRequestTimeout);

        /// <summary>
        /// Raised for every status update, including ones no ResolveIdentity call is waiting for,
        /// and before any matching task is completed.
        /// </summary>
        public event Action<string, IdentityStatus> ResolutionHandler;
        /// <summary>
        /// Disconnect messages reach callers only through this event; no task is involved.
        /// </summary>
        public event Action<DeviceDisconnect> DisconnectHandler;

        internal IdentityTransportMessenger(string endpointId, IDeviceMessageService messageService, IDeviceMessageHandler messageHandler)
        {
            this.endpointId = endpointId;
            this.messageService = messageService;
            this.messageHandler = messageHandler;
            CommandSessionMonitor = new CommandSessionMonitor(this);
            // Handlers are registered here rather than lazily, so replies are routed for as long
            // as the messenger exists.
            RegisterHandlers();
        }

        public ICommandSessionMonitor CommandSessionMonitor { get; }

        /// <summary>
        /// Fire-and-forget: nothing is awaited and no pending task is created for this message.
        /// </summary>
        public void CompleteRequest(string request, AssertionType assertionType, State state)
        {
            Log.Debug($"Completing request - [request: {request}, state: {state}]");
            var requestCompletion = new RequestCompletion(request, assertionType, state);
            messageService.SendMessage(new DeviceMessage(DeviceMessageTypes.IdentityRequestCompletion, requestCompletion));
        }

        /// <summary>
        /// Sends nothing; it only waits for a later status update whose Request equals this id,
        /// completed by HandleIdentityStatus within the given timeout.
        /// </summary>
        public Task<IdentityStatus> ResolveIdentity(string request, TimeSpan timeout)
        {
            Log.Debug("Resolving identity request: " + request);
            return statusTaskManager.CreateTask(request, timeout);
        }

        /// <summary>
        /// A null timeout becomes 10 s. The task is registered under the message id before
        /// SendMessage, and HandleCommandResponse completes it by the reply's correlation id.
        /// </summary>
        public Task<CommandResponse> SendCommand(Command command, TimeSpan? timeout)
        {
            Log.Debug("Sending command for request: " + command.Request);
            var deviceMessage = new DeviceMessage(DeviceMessageTypes.Command, command);
            var commandTask = commandTaskManager.CreateTask(deviceMessage.Id, timeout ?? DefaultRequestTimeout);
            messageService.SendMessage(deviceMessage);
            return commandTask;
        }

        /// <summary>
        /// Notifications are always suppressed here. The TTL is the timeout truncated to whole
        /// seconds, so 90.7 s is sent as 90. The pending task itself is created without the timeout
        /// argument.
        /// </summary>
        public Task<RequestOperationStatus> StartAnonymousRequest(string agentVersion, uint agentSessionId, uint iterationId, TimeSpan timeout)
        {
            Log.Debug("Starting an anonymous identity request");
            var idRequest = new IdentityRequest(endpointId, agentVersion, Hostname, agentSessionId, iterationId);
            var idStart = new IdentityStartRequest(idRequest, true, (int) timeout.TotalSeconds);
            var deviceMessage = new DeviceMessage(DeviceMessageTypes.AnonymousRequest, idStart);
            var requestTask = requestTaskManager.CreateTask(deviceMessage.Id);
            messageService.SendMessage(deviceMessage);
            return requestTask;
        }

        /// <summary>
        /// Same flow as the anonymous request, with the principal and an optional target device
        /// added and notification suppression chosen by the caller.
        /// </summary>
        public Task<RequestOperationStatus> StartRequest(TypedPrincipal typedPrincipal, string agentVersion, uint agentSessionId, uint iterationId, TimeSpan timeout, bool suppressNotifications = false, string device = null)
        {
            Log.Debug("Starting an identity request for principal: " + typedPrincipal.Principal);
            var idRequest = new IdentityRequest(typedPrincipal, endpointId, agentVersion, Hostname, agentSessionId, iterationId);
            var idStart = new IdentityStartRequest(idRequest, suppressNotifications, (int) timeout.TotalSeconds, device);
            var deviceMessage = new DeviceMessage(DeviceMessageTypes.IdentityStartRequest, idStart);
            var requestTask = requestTaskManager.CreateTask(deviceMessage.Id);
            messageService.SendMessage(deviceMessage);
            return requestTask;
        }

        /// <summary>
        /// Describes this agent as the requesting resource. A null timeout becomes 10 s, and the
        /// reply is matched by HandleCommandSession through its correlation id.
        /// </summary>
        public Task<CommandSession> StartCommandSession(TypedPrincipal principal, string agentVersion, string device, uint agentSessionId, uint iterationId, TimeSpan? timeout = null)
        {
            Log.Debug($"Starting command session - [principal: {principal.Principal}, device: {device}]");
            var resource = new RequestResource(endpointId, "DESKTOP_AGENT", ResourceTypes.DesktopAgent, agentVersion, Hostname, agentSessionId, iterationId);
            var commandSessionRequest = new CommandSessionRequest(device, principal, resource);
            var deviceMessage = new DeviceMessage(DeviceMessageTypes.CommandSession, commandSessionRequest);
            var sessionTask = commandSessionTaskManager.CreateTask(deviceMessage.Id, timeout ?? DefaultRequestTimeout);
            messageService.SendMessage(deviceMessage);
            return sessionTask;
        }

        /// <summary>
        /// Anonymous and principal-based variants share the same start and status handlers, because
        /// both reply with the same payload shapes.
        /// </summary>
        private void RegisterHandlers()
        {
            messageHandler
                .WithHandler(DeviceMessageTypes.AnonymousRequestResponse, HandleRequestStart)
                .WithHandler(DeviceMessageTypes.AnonymousResolutionResponse, HandleIdentityStatus)
                .WithHandler(DeviceMessageTypes.IdentityStartResponse, HandleRequestStart)
                .WithHandler(DeviceMessageTypes.IdentityRequestResolutionResponse, HandleIdentityStatus)
                .WithHandler(DeviceMessageTypes.CommandResponse, HandleCommandResponse)
                .WithHandler(DeviceMessageTypes.CommandSessionResponse, HandleCommandSession)
                .WithHandler(DeviceMessageTypes.Disconnect, HandleDisconnect)
                .WithHandler(DeviceMessageTypes.Error, HandleErrorMessage);
        }

        /// <summary>
        /// Keyed by the payload's Request field rather than the correlation id. Unsolicited updates
        /// are common, so the Contains check lets a status arrive with no waiter and still reach
        /// the event.
        /// </summary>
        private void HandleIdentityStatus(DeviceMessage deviceMessage)
        {
            var idStatus = deviceMessage.GetMessage<IdentityStatus>();
            Log.Debug($"Received status update - [request: {idStatus.Request}, state: {idStatus.State}]");
            ResolutionHandler?.Invoke(idStatus.Request, idStatus);
            if (statusTaskManager.Contains(idStatus.Request))
            {
                statusTaskManager.Complete(idStatus.Request, idStatus);
            }
        }

        /// <summary>
        /// Completes the task created by StartRequest or StartAnonymousRequest, whose key is the id
        /// of the original start message.
        /// </summary>
        private void HandleRequestStart(DeviceMessage deviceMessage)
        {
            var idResponse = deviceMessage.GetMessage<RequestOperationStatus>();
            Log.Debug("Processing identity request - [request: " + idResponse.Request + ", status: " + idResponse.Status + "]");
            requestTaskManager.Complete(deviceMessage.CorrelationId, idResponse);
        }

        /// <summary>
        /// The correlation id equals the id of the DeviceMessage created in SendCommand.
        /// </summary>
        private void HandleCommandResponse(DeviceMessage deviceMessage)
        {
            var commandResponse = deviceMessage.GetMessage<CommandResponse>();
            Log.Debug("Completing command response for message: " + deviceMessage.CorrelationId);
            commandTaskManager.Complete(deviceMessage.CorrelationId, commandResponse);
        }

        /// <summary>
        /// The correlation id equals the id of the DeviceMessage created in StartCommandSession.
        /// </summary>
        private void HandleCommandSession(DeviceMessage deviceMessage)
        {
            var commandSession = deviceMessage.GetMessage<CommandSession>();
            Log.Debug($"Received command session - [cid: {deviceMessage.CorrelationId}, device: {commandSession.Device}, session: {commandSession.Session}]");
            commandSessionTaskManager.Complete(deviceMessage.CorrelationId, commandSession);
        }

        private void HandleDisconnect(DeviceMessage deviceMessage)
        {
            var deviceDisconnect = deviceMessage.GetMessage<DeviceDisconnect>();
            Log.Debug($"Received disconnect message - [device: {deviceDisconnect.Device}, source: {deviceDisconnect.MessageSource}, session: {deviceDisconnect.Session}]");
            DisconnectHandler?.Invoke(deviceDisconnect);
        }

        /// <summary>
        /// Wraps the error in an ErrorSourceException and fails the first manager holding the
        /// correlation id, checked in the order command, command session, request, status. An error
        /// matching no pending task is only logged.
        /// </summary>
        private void HandleErrorMessage(DeviceMessage deviceMessage)
        {
            var errorMessage = deviceMessage.GetMessage<TypedErrorMessage>();
            Log.Warn($"Received error message - [cid: {deviceMessage.CorrelationId}, messageType: {errorMessage.MessageType}, error: {errorMessage.Message}]");
            var exception = new ErrorSourceException(errorMessage);
            if (commandTaskManager.Contains(deviceMessage.CorrelationId))
            {
                commandTaskManager.CompleteExceptionally(deviceMessage.CorrelationId, exception);
            }
            else if (commandSessionTaskManager.Contains(deviceMessage.CorrelationId))
            {
                commandSessionTaskManager.CompleteExceptionally(deviceMessage.CorrelationId,  exception);
            }
            else if (requestTaskManager.Contains(deviceMessage.CorrelationId))
            {
                requestTaskManager.CompleteExceptionally(deviceMessage.CorrelationId, exception);
            }
            else if (statusTaskManager.Contains(deviceMessage.CorrelationId))
            {
                statusTaskManager.CompleteExceptionally(deviceMessage.CorrelationId, exception);
            }
            else
            {
                Log.Error($"Unable to handle error: {errorMessage}");
            }
        }
    }
}
