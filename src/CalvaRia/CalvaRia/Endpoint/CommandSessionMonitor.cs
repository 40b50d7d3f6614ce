/*
 * Records device disconnect notifications from an identity transport, so callers can ask for a
 * limited time whether a device, principal and session was disconnected. The constructor
 * subscribes to the transport's DisconnectHandler. Each notification is first re-raised to this
 * class's own DisconnectHandler subscribers. It is then stored in a MemoryCache under a
 * device.principal.session key, which expires after the configured span (20 minutes by default).
 * IsDisconnected and GetDeviceDisconnect read that cache, so they turn false or null once the
 * entry expires.
 */
using System;
using System.Runtime.Caching;
using NLog;
using CalvaRia.Common;

namespace CalvaRia.Endpoint {
    public sealed class CommandSessionMonitor : ICommandSessionMonitor {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        private static readonly TimeSpan DefaultExpireTimeSpan = TimeSpan.FromMinutes(20);

        private readonly TimeSpan expireTimeSpan;

        private readonly MemoryCache deviceRegistry = new MemoryCache("CommandMonitorCache");

        public event Action<DeviceDisconnect> DisconnectHandler;

        public CommandSessionMonitor(IIdentityTransport identityTransport, TimeSpan? expireTimeSpan = null) {
            this.expireTimeSpan = expireTimeSpan ?? DefaultExpireTimeSpan;

            identityTransport.DisconnectHandler += DeviceDisconnectHandler;
        }

        public bool IsDisconnected(string device, string principal, string session) {
            string key = CreateKey(device, principal, session);
            
            return deviceRegistry.Contains(key);
        }

        public DeviceDisconnect GetDeviceDisconnect(string device, string principal, string session) {
            string key = CreateKey(device, principal, session);
            
            return (DeviceDisconnect) deviceRegistry.Get(key);
        }

        public TimeSpan GetExpireTimeSpan() => expireTimeSpan;

        private void DeviceDisconnectHandler(DeviceDisconnect deviceDisconnect) {
            try {
                DisconnectHandler?.Invoke(deviceDisconnect);

                if (deviceRegistry.Contains(CreateKey(deviceDisconnect.Device, deviceDisconnect.Principal,
                    deviceDisconnect.Session))) {
                    Log.Warn("Session monitor already contains and entry for - [device: " + deviceDisconnect.Device + 
                             ", principal: " + deviceDisconnect.Principal + "], session: " +
                             deviceDisconnect.Session + "]");
                }

                // A repeat disconnect for the same key replaces the stored entry and restarts its
                // expiry window; the warning above only logs that it happened.
                deviceRegistry.Set(CreateKey(deviceDisconnect.Device, deviceDisconnect.Principal,
                        deviceDisconnect.Session),
                    deviceDisconnect, DateTimeOffset.Now.AddSeconds(expireTimeSpan.TotalSeconds));
            } catch (Exception ex) {
                Log.Error(ex, "Device {device} session {session} disconnect handler failed",
                    deviceDisconnect.Device, deviceDisconnect.Session);
            }
        }
        
        /// <summary>
        /// For example, device "d1", principal "p" and session "s9" give the key "d1.p.s9".
        /// </summary>
        private static string CreateKey(string device, string principal, string session) =>
            device + "." + principal + "." + session;
    }
}
