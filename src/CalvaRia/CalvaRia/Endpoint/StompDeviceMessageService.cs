/*
 * Sends device messages over a shared STOMP session to a destination built once from the device id
 * with Constants.EPDestination. It reports the session's connected state as IsRunning and logs
 * each check at debug level.
 */
using NLog;
using CalvaRia.Framework;
using CalvaRia.Stomp;

namespace CalvaRia.Endpoint {
    public sealed class StompDeviceMessageService : IDeviceMessageService {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        private readonly string _destination;
        private readonly IStompSession _stompSession;

        public StompDeviceMessageService(string deviceId, IStompSession stompSession) {
            _stompSession = stompSession;
            _destination = string.Format(Constants.EPDestination, deviceId);
        }

        public bool IsRunning {
            get {
                var connected = _stompSession.IsConnected;
                Log.Debug($"Checking device messaging connected state: {connected}");
                return connected;
            }
        }

        public void SendMessage(DeviceMessage deviceMessage) {
            _stompSession.SendMessage(_destination, deviceMessage);
        }
    }
}
