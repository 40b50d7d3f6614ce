/*
 * Implements endpoint operations over a device message service. Registering an endpoint sends a
 * single message, while a heartbeat becomes a request whose reply arrives asynchronously.
 * SendHeartbeat creates a pending task keyed by the outgoing message's id before sending. The
 * constructor registers HandleHeartbeatResponse with the message handler, so a HeartbeatResponse
 * completes the task whose id matches its CorrelationId. A heartbeat with no reply within four
 * seconds fails with a TimeoutException.
 */
using System;
using System.Threading.Tasks;
using NLog;
using CalvaRia.Framework;

namespace CalvaRia.Endpoint {
    internal sealed class EndpointOperationMessaging : IEndpointOperation {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        private readonly IDeviceMessageService messageService;
        private readonly IDeviceMessageHandler messageHandler;
        private readonly ExpiringTaskManager<HeartbeatResponse> heartbeatTaskManager =
            new ExpiringTaskManager<HeartbeatResponse>(TimeSpan.FromSeconds(4));

        internal EndpointOperationMessaging(IDeviceMessageService messageService, 
            IDeviceMessageHandler messageHandler) {
            
            this.messageService = messageService;
            
            this.messageHandler = messageHandler.WithHandler(DeviceMessageTypes.HeartbeatResponse,
                HandleHeartbeatResponse);
        }

        public bool IsConnected => messageService.IsRunning;

        public void RegisterEndpoint(Endpoint endpoint) {
            Log.Info($"Register endpoint with service: {endpoint}");
            
            DeviceMessage registerEndpoint = 
                new DeviceMessage(DeviceMessageTypes.EndpointRegister, endpoint);

            messageService.SendMessage(registerEndpoint);
        }

        public Task<HeartbeatResponse> SendHeartbeat() {
            Log.Debug("Sending heartbeat to service");
            
            Heartbeat heartbeat = new Heartbeat();
            
            DeviceMessage heartbeatMessage = new DeviceMessage(DeviceMessageTypes.Heartbeat, heartbeat);
            // The task must exist before the send so that a fast reply can find it; a reply that
            // arrived first would find no entry and be dropped by Complete.
            Task<HeartbeatResponse> task = heartbeatTaskManager.CreateTask(heartbeatMessage.Id);

            messageService.SendMessage(heartbeatMessage);

            return task;
        }

        private void HandleHeartbeatResponse(DeviceMessage deviceMessage) {
            heartbeatTaskManager.Complete(deviceMessage.CorrelationId, deviceMessage.GetMessage<HeartbeatResponse>());
        }
    }
}
