/*
 * Base for topic subscribers: it builds SUBSCRIBE and UNSUBSCRIBE frames that use the topic as
 * both destination and subscription id, and turns each websocket message into a typed body for
 * Process.
 */
using Websocket.Client;

namespace CalvaRia.Stomp
{
    public abstract class StompSubscriber<T> : IStompSubscriber
    {
        public abstract string SubscriptionTopic { get; }
        public abstract void Process(T message);

        public StompMessage SubscribeMessage()
        {
            return new StompMessage(StompFrame.SUBSCRIBE) { Destination = SubscriptionTopic, Id = SubscriptionTopic };
        }

        public StompMessage UnsubscribeMessage()
        {
            return new StompMessage(StompFrame.UNSUBSCRIBE) { Destination = SubscriptionTopic, Id = SubscriptionTopic };
        }

        /// <summary>
        /// Receive message for Websocket Subscriber
        /// </summary>
        /// <param name="responseMessage"></param>
        public void Receive(ResponseMessage responseMessage)
        {
            // The body is parsed as JSON unless T is string, so a malformed body throws here,
            // before Process runs.
            var stompMessage = StompMessageSerializer<T>.Deserialize(responseMessage.ToString());
            Process(stompMessage.Body);
        }
    }
}
