/*
 * Registers a callback per device message type; returning the handler lets calls chain.
 */
using System;

namespace CalvaRia.Endpoint {
    public interface IDeviceMessageHandler {
        IDeviceMessageHandler WithHandler(DeviceMessageTypes messageType, Action<DeviceMessage> handler);
    }
}
