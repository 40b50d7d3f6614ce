/*
 * Topic subscriber that builds its own subscribe and unsubscribe messages and receives raw socket
 * messages.
 */
using Websocket.Client;

namespace CalvaRia.Stomp
{
    public interface IStompSubscriber
    {
        string SubscriptionTopic { get; }

        StompMessage SubscribeMessage();

        StompMessage UnsubscribeMessage();

        void Receive(ResponseMessage responseMessage);
    }
}
