/*
 * Runs a STOMP session over a websocket client. Each reconnection event tries to send CONNECT and
 * then a SUBSCRIBE for every registered subscriber, so subscriptions added while offline are sent
 * later. A disconnection event clears the connected flag and the session. Incoming text frames are
 * parsed and routed: a subscribed destination goes to its subscriber, CONNECTED sets the session
 * name and ERROR raises ErrorMessageHandler. The volatile connection and dispose flags are checked
 * by CheckState before sends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NLog;
using CalvaRia.Stomp;
using Websocket.Client;

namespace CalvaRia.Services
{
    public sealed class StompWebSocketClient : IStompClient
    {
        /// <summary>
        /// A lone newline is a STOMP heartbeat frame.
        /// </summary>
        private static readonly byte[] HeartbeatMessage = Encoding.UTF8.GetBytes("\n");
        
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// One subscriber per topic; the topic is also the destination that incoming frames are
        /// matched against.
        /// </summary>
        private readonly ConcurrentDictionary<string, IStompSubscriber> _subscriptions =
            new ConcurrentDictionary<string, IStompSubscriber>();

        private volatile bool _connected;
        private volatile bool _disposing;
        private volatile string _session;

        public StompWebSocketClient(IWebSocketClient websocket)
        {
            websocket.DisconnectionHappened += OnDisconnect;
            websocket.ReconnectionHappened += OnReconnect;
            websocket.Subscribe(HandleResponseMessage);
            WebSocket = websocket;
        }

        public IWebSocketClient WebSocket { get; }

        public void Connect()
        {
            // Starts only once. After that, a started but stopped socket is reconnected and a
            // running one is left alone.
            if (!WebSocket.IsStarted)
            {
                Log.Info("Connecting Stomp websocket client");
                WebSocket.Start();
            }
            else if (!WebSocket.IsRunning)
            {
                Log.Info("Reconnecting STOMP websocket client");
                WebSocket.Reconnect();
            }
        }

        public void Disconnect()
        {
            Log.Info("Disconnecting STOMP websocket client");
            // DISCONNECT goes out while _connected is still true, since SendInstant requires a
            // connection.
            if (_connected) DisconnectSession();
            _connected = false;
            WebSocket.Stop();
        }

        public void Dispose()
        {
            // Must come before _disposing is set, because CheckState rejects every send once
            // disposing.
            if (_connected) DisconnectSession();
            _disposing = true;
            // Unhooked so that later socket events do not run ConnectSession or clear state on a
            // disposed client.
            WebSocket.DisconnectionHappened -= OnDisconnect;
            WebSocket.ReconnectionHappened -= OnReconnect;
            _subscriptions.Clear();
            WebSocket.Dispose();
        }

        public event Action<StompErrorMessage> ErrorMessageHandler;

        public bool IsConnected => _connected;

        public string Session => _session;

        public void SendMessage<T>(string destination, T message)
        {
            SendMessage(new StompMessage<T>(StompFrame.SEND, message) {Destination = destination});
        }

        public void SendMessage<T>(StompMessage<T> message)
        {
            SendMessage(StompMessageSerializer<T>.Serialize(SetMessageDefaults(message)), true);
        }

        public void SendMessages(IList<StompMessage> messages)
        {
            // Iterates a copy, so changes to the caller's list during sending do not break the
            // loop.
            new List<StompMessage>(messages).ForEach(SendMessage);
        }

        public void SendHeartbeat()
        {
            // Bypasses CheckState, so it sends even when not connected or disposing.
            WebSocket.Send(HeartbeatMessage);
        }

        public void Subscribe(IStompSubscriber subscriber)
        {
            CheckState(false);

            // A second subscriber for the same topic throws instead of replacing the first.
            if (!_subscriptions.TryAdd(subscriber.SubscriptionTopic, subscriber))
            {
                throw new InvalidOperationException(
                    $"Cannot add subscription for topic that already exists: {subscriber.SubscriptionTopic}");
            }

            // When not connected, the subscription is only stored; SubscribeSession sends it on
            // the next reconnection.
            if (_connected)
            {
                Log.Info($"Subscribing to topic: {subscriber.SubscriptionTopic}");
                SendMessage((StompMessage<string>) subscriber.SubscribeMessage());
            }
        }

        public bool Unsubscribe(string topic)
        {
            CheckState(false);

            if (_subscriptions.TryRemove(topic, out IStompSubscriber removedSubscriber))
            {
                Log.Debug($"Unsubscribing from topic: {removedSubscriber.SubscriptionTopic}");
                // UNSUBSCRIBE is sent only when connected; the local removal happens either way.
                if (_connected) SendMessage((StompMessage<string>) removedSubscriber.UnsubscribeMessage());
                return true;
            }

            Log.Warn($"Failed to remove subscription for topic: {topic}");
            return false;
        }

        private void ConnectSession()
        {
            Log.Info("Sending Stomp CONNECT message");
            // HeartBeat "0,0" asks for no heartbeats in either direction. The frame is sent
            // without the connection check because _connected only becomes true afterwards,
            // without waiting for the server's CONNECTED frame.
            StompMessage connectMessage = new StompMessage(StompFrame.CONNECT) {HeartBeat = "0,0"};
            SendMessage(StompMessageSerializer<string>.Serialize(SetMessageDefaults(connectMessage)), false);
            _connected = true;
        }

        private void DisconnectSession()
        {
            Log.Info("Sending Stomp disconnect message");

            try
            {
                // Send failures are logged, and _connected is cleared regardless.
                SendInstant(new StompMessage(StompFrame.DISCONNECT));
            }
            catch (Exception e)
            {
                Log.Error(e, "Failed to send message");
            }

            _connected = false;
        }

        private void SubscribeSession()
        {
            Log.Info($"Subscribing to all registered topics: {_subscriptions.Count}");

            // ToList takes a snapshot, so concurrent Subscribe or Unsubscribe calls do not affect
            // the loop.
            _subscriptions.Values.ToList().ForEach(sub =>
            {
                Log.Info($"Subscribing topic: {sub.SubscriptionTopic}");
                SendMessage((StompMessage<string>) sub.SubscribeMessage());
            });
        }

        private void HandleResponseMessage(ResponseMessage responseMessage)
        {
            // Heartbeats are filtered out before deserialization.
            if (responseMessage.Text.Equals("\n"))
            {
                Log.Debug("Received STOMP heartbeat from server");
                return;
            }

            StompMessage<string> message = StompMessageSerializer<string>.Deserialize(responseMessage.ToString());
            // The destination is matched before the command, so a subscribed destination wins.
            // Subscribers get the raw ResponseMessage, not the parsed frame.
            if (_subscriptions.TryGetValue(message.Destination, out IStompSubscriber subscriber))
            {
                Log.Debug($"Processing messaging for topic: {message.Destination}");
                subscriber.Receive(responseMessage);
            }
            else if (message.Command.Equals(StompFrame.CONNECTED))
            {
                Log.Info($"Received CONNECTED command for session: {message.UserName}");
                // The session name comes from the frame's UserName.
                _session = message.UserName;
            }
            else if (message.Command.Equals(StompFrame.ERROR))
            {
                Log.Debug($"Received an error - [session: {Session}, message: {message.Message}]");
                ErrorMessageHandler?.Invoke(new StompErrorMessage(Session, message.Message));
            }
            else
            {
                Log.Warn($"No subscription found for message - [command: {message.Command}, destination: {message.Destination}]");
            }
        }

        internal T SetMessageDefaults<T>(T message) where T : IStompMessageMeta
        {
            if (string.IsNullOrEmpty(message.ContentType)) message.ContentType = "application/json;charset=UTF-8";
            // Example: ClientId "42" with no Id gives "sub-42". An existing Id or content type is
            // kept, but AcceptVersion is always overwritten.
            if (WebSocket.ClientId != null && string.IsNullOrEmpty(message.Id)) message.Id = $"sub-{WebSocket.ClientId}";
            message.AcceptVersion = "1.1";
            return message;
        }

        private void SendInstant(StompMessage message)
        {
            CheckState(true);
            WebSocket.SendInstant(StompMessageSerializer<string>.Serialize(SetMessageDefaults(message)));
        }

        private void SendMessage(string message, bool checkConnection)
        {
            Log.Debug($"Sending message: {message}");
            CheckState(checkConnection);
            WebSocket.Send(message);
        }

        private void OnReconnect()
        {
            // Exceptions are caught so that a failed CONNECT or SUBSCRIBE is logged instead of
            // escaping into the websocket's event.
            try
            {
                Log.Debug("STOMP websocket connecting");
                ConnectSession();
                SubscribeSession();
            }
            catch (Exception e)
            {
                Log.Error(e, "Reconnect failed");
            }
        }

        private void OnDisconnect()
        {
            try
            {
                Log.Debug("STOMP websocket disconnected");
                _connected = false;
                _session = null;
            }
            catch (Exception e)
            {
                Log.Error(e, "Disconnect failed");
            }
        }

        private void CheckState(bool checkConnected)
        {
            // && binds tighter: disposing always throws, and a missing connection throws only when
            // checkConnected is true.
            if (_disposing || checkConnected && !_connected)
            {
                throw new InvalidOperationException("ClientId is closed or not connected - cannot send message");
            }
        }
    }
}
