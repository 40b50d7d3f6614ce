/*
 * Contract for a reconnecting web socket client. It offers start, stop and reconnect control, text
 * and binary sends, and events for disconnection and reconnection. Subscribe takes a callback that
 * receives incoming messages as Websocket.Client ResponseMessage values.
 */
using System;
using Websocket.Client;

namespace CalvaRia.Services
{
    public interface IWebSocketClient : IDisposable
    {
        event Action DisconnectionHappened;

        event Action ReconnectionHappened;

        string ClientId { get; }

        bool IsRunning { get; }

        bool IsStarted { get; }

        bool IsReconnectEnable { get; set; }

        TimeSpan ReconnectTimeout { get; set; }

        TimeSpan ErrorReconnectTimeout { get; set; }

        void Start();

        void Reconnect();

        void Stop();

        void Send(string message);

        void Send(byte[] message);

        void SendInstant(string message);

        void Subscribe(Action<ResponseMessage> messenger);
    }
}
