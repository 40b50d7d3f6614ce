/*
 * Contract for a STOMP client on top of the session contract: connect and disconnect, typed and
 * batch sends, heartbeats, topic subscription, and an event for STOMP error messages.
 */
using System;
using System.Collections.Generic;

namespace CalvaRia.Stomp
{
    public interface IStompClient : IStompSession, IDisposable
    {
        event Action<StompErrorMessage> ErrorMessageHandler;

        void Connect();

        void Disconnect();

        void SendMessage<T>(StompMessage<T> message);

        void SendMessages(IList<StompMessage> messages);

        void SendHeartbeat();

        void Subscribe(IStompSubscriber subscriber);

        bool Unsubscribe(string topic);
    }
}
