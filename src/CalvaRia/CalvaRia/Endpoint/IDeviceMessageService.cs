/*
 * Contract for sending device messages and reporting whether the sender runs.
 */
namespace CalvaRia.Endpoint {
    public interface IDeviceMessageService {
        bool IsRunning { get; }

        void SendMessage(DeviceMessage deviceMessage);
    }
}
