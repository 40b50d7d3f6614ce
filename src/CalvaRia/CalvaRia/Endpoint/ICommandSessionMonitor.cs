/*
 * Contract for tracking device disconnects by device, principal and session, with a disconnect
 * event and an expiry span.
 */
using System;

namespace CalvaRia.Endpoint {
    public interface ICommandSessionMonitor {
        event Action<DeviceDisconnect> DisconnectHandler;

        bool IsDisconnected(string device, string principal, string session);

        DeviceDisconnect GetDeviceDisconnect(string device, string principal, string session);

        TimeSpan GetExpireTimeSpan();
    }
}
