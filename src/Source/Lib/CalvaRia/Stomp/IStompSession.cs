/*
 * One STOMP session: whether it is connected, its session id, and sending typed messages to a
 * destination.
 */
namespace CalvaRia.Stomp
{
    public interface IStompSession
    {
        bool IsConnected { get; }

        string Session { get; }

        void SendMessage<T>(string destination, T message);
    }
}
