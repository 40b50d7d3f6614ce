/*
 * Receives device messages from a STOMP subscription on a per-device queue and dispatches each one
 * to the handler registered for its message type. Handlers are registered through WithHandler,
 * which returns the same instance so that calls can be chained. Process looks up the message's
 * DeviceMessageType and logs a warning, rather than failing, when no handler is registered.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using NLog;
using CalvaRia.Framework;
using CalvaRia.Stomp;

namespace CalvaRia.Endpoint {
    public class DeviceMessageSubscriber : StompSubscriber<DeviceMessage>, IDeviceMessageHandler {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        private readonly String _deviceId;

        private readonly IDictionary<DeviceMessageTypes, Action<DeviceMessage>> _handlers = new ConcurrentDictionary<DeviceMessageTypes, Action<DeviceMessage>>();

        public DeviceMessageSubscriber(string deviceId) {
            _deviceId = deviceId;
        }

        public override string SubscriptionTopic =>
            string.Format(Constants.EPUserQueue, _deviceId);

        public override void Process(DeviceMessage message) {
            Log.Debug("Handling device message - [id: " + message.Id + ", type: " + message.GetMessageType() +"]");

            Action<DeviceMessage> messageAction = _handlers.Get(message.DeviceMessageType);
            if (messageAction != null) {
                messageAction(message);
            } else {
                Log.Warn("No handler configured for device message type: " + message.GetMessageType());
            }
        }

        public IDeviceMessageHandler WithHandler(DeviceMessageTypes messageType, Action<DeviceMessage> handler) {
            // Add throws if a handler for this type already exists, so each type has at most one
            // handler.
            _handlers.Add(messageType, handler);
            return this;
        }
    }
}
