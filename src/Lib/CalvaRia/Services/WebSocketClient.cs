/*
 * Wraps a Websocket.Client WebsocketClient so that each native socket the library creates carries
 * a Bearer token from the ITokenSession and, when a proxy is set, goes through it. Start, Stop,
 * Reconnect and the error-disconnect handler all serialize on _lock. On error disconnects the
 * library's own reconnection is cancelled and InternalReconnect runs on a background task. After a
 * failed attempt InternalReconnect waits ErrorReconnectTimeout, and Start, Stop, Reconnect or a
 * new ErrorReconnectTimeout can cut that wait short through reconnectCancellationToken.
 * CheckDisconnecting holds operations back for up to two seconds after Stop.
 */
using NLog;
using System;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using CalvaRia.Common;
using CalvaRia.Security;
using Websocket.Client;

namespace CalvaRia.Services
{

    /// <summary>
    /// High level websocket wrapper
    /// </summary>
    public class WebSocketClient : IWebSocketClient, IDisposable
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();
        private static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan DefaultErrorTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// _lock serializes connection state changes; _lockInstant only serializes SendInstant, so
        /// instant sends don't queue behind a reconnect.
        /// </summary>
        private readonly object _lock = new object();
        private readonly object _lockInstant = new object();

        private readonly bool _asyncMessageProcessing;
        private readonly ITokenSession _tokenSession;
        private readonly Uri _uri;
        private readonly WebsocketClient _websocket;
        /// <summary>
        /// Unix seconds of the last Stop, read by CheckDisconnecting; it stays zero until the first
        /// Stop, so the computed delay is then negative and nothing waits.
        /// </summary>
        private long _disconnectTimestamp;
        private WebProxy proxy = Utils.GetProxy();
        public event Action DisconnectionHappened;

        public event Action ReconnectionHappened;

        public string ClientId => _tokenSession.ClientId;

        /// <summary>
        /// True only when the library reports running and the native socket is Open.
        /// </summary>
        public bool IsRunning => _websocket.IsRunning && _websocket.NativeClient.State == WebSocketState.Open;
        public bool IsStarted => _websocket.IsStarted;
        /// <summary>
        /// Checked before InternalReconnect is started from the error handler or Reconnect, and
        /// cleared in InternalReconnect's finally block.
        /// </summary>
        private bool IsReconnecting { get; set; }
        /// <summary>
        /// Recreated before each post-failure wait; cancelling it makes Task.Delay throw
        /// OperationCanceledException in InternalReconnect, ending the wait.
        /// </summary>
        private CancellationTokenSource reconnectCancellationToken;

        public bool IsReconnectEnable
        {
            get => _websocket.IsReconnectionEnabled;
            set => _websocket.IsReconnectionEnabled = value;
        }

        public TimeSpan ReconnectTimeout
        {
            get => _websocket?.ReconnectTimeout ?? DefaultTimeout;
            set => _websocket.ReconnectTimeout = value;
        }

        public TimeSpan ErrorReconnectTimeout
        {
            get => _websocket?.ErrorReconnectTimeout ?? DefaultErrorTimeout;
            set
            {
                _websocket.ErrorReconnectTimeout = value;
                // Ends any post-failure wait that is running instead of letting the old timeout
                // run out.
                reconnectCancellationToken?.Cancel();
            }
        }

        /// <param name="reconnectTimespan">The timeout to reconnect</param>
        /// <param name="errorReconnectTimespan">The timeout to try after reconnect fails</param>
        public WebSocketClient(
            string url,
            ITokenSession tokenSession,
            TimeSpan? reconnectTimespan = null,
            TimeSpan? errorReconnectTimespan = null,
            bool asyncMessageProcessing = false)
        {
            _uri = new Uri(url);
            _tokenSession = tokenSession;
            _asyncMessageProcessing = asyncMessageProcessing;

            // The library calls the factory for each connection it opens, so each connect or
            // reconnect reads a token from the session again.
            _websocket = new WebsocketClient(_uri, ClientWebSocketFactory)
            {
                ReconnectTimeout = reconnectTimespan ?? DefaultTimeout,
                ErrorReconnectTimeout = errorReconnectTimespan ?? DefaultErrorTimeout,
            };

            _websocket.MessageReceived.Subscribe(message => 
            {
                Log.Debug($"Message received: {message}");
            });

            _websocket.ReconnectionHappened.Subscribe(info =>
            {
                Log.Info($"Reconnecting websocket: {_uri} due to {info.Type}");
                ReconnectionHappened?.Invoke();
            });

            _websocket.DisconnectionHappened.Subscribe(info =>
            {
                Log.Error($"Socket communication lost: {info.Exception?.Message ?? info.ToString()} due to {info.Type}");
                // Only error disconnects are handled here: the library's reconnection is cancelled
                // and InternalReconnect runs on a pool thread, so this callback returns without
                // waiting for _lock.
                if (info.Type == DisconnectionType.Error)
                {
                    Log.Info($"Cancel ongoing reconnection due to {info.Type}");
                    info.CancelReconnection = true;
                    Task.Run(() =>
                    {
                        lock (_lock)
                        {
                            if (!IsReconnecting)
                                InternalReconnect((ReconnectionType)info.Type);
                        }
                    });
                }
                // Raised for every disconnect type, after any error reconnect has been scheduled.
                DisconnectionHappened?.Invoke();
           });
        }

        public void Start()
        {
            // Cancelled before taking the lock because InternalReconnect holds _lock while it
            // waits; cancelling ends that wait so the lock is released sooner.
            reconnectCancellationToken?.Cancel();
            lock (_lock)
            {
                CheckDisconnecting();
                // Only warns; the library's Start is still called.
                if (IsStarted)
                {
                    Log.Warn("WebSocket client is already started");
                }
                // Turns reconnection back on after Stop disabled it; Wait blocks until the
                // library's Start task completes.
                _websocket.IsReconnectionEnabled = true;
                _websocket.Start().Wait();
            }
        }

        private void InternalReconnect(ReconnectionType type)
        {
            lock (_lock){
                Log.Debug($"Reconnect due to {type}");
                IsReconnecting = true;
                try
                {
                    CheckDisconnecting();
                    // Does nothing if already open, reconnects an already started client, and
                    // starts one that was never started.
                    if (IsRunning)
                    {
                        Log.Debug("Socket is already running");
                    }
                    else if (IsStarted)
                    {
                        Log.Debug("Trying to reconnect socket");
                        _websocket.Reconnect().Wait();
                    }
                    else
                    {
                        Log.Warn("Websocket not properly initialized. Calling Start()");
                        Start();
                    }

                    // Still not open: waits ErrorReconnectTimeout while holding _lock, so other
                    // Start, Stop and Reconnect calls block until the wait ends or is cancelled.
                    if (!IsRunning)
                    {
                        reconnectCancellationToken = new CancellationTokenSource();
                        Task.Delay(ErrorReconnectTimeout, reconnectCancellationToken.Token).GetAwaiter().GetResult();
                    }
                }
                catch (OperationCanceledException e)
                {
                    Log.Info(e, $"Cancelled operation");
                }
                catch(Exception e)
                {
                    Log.Error(e, "Reconnect failed");
                }finally
                {
                    // Cleared even after a failure or cancellation, so later reconnects are not
                    // skipped.
                    IsReconnecting = false;
                }
            }
        }

        public void Reconnect()
        {
            // Cancelled before locking for the same reason as in Start.
            reconnectCancellationToken?.Cancel();
            lock (_lock) {
                if (!IsReconnecting)
                {
                    InternalReconnect(ReconnectionType.ByUser);
                }
            }
        }

        public void Stop()
        {
            reconnectCancellationToken?.Cancel();
            lock (_lock)
            {
                // Returns early when not started, so _disconnectTimestamp is not updated.
                if (!IsStarted)
                {
                    Log.Warn("Websocket is not started. Aborting stop operation");
                    return;
                }
                Log.Debug("Stopping websocket client");
                _websocket.IsReconnectionEnabled = false;
                _websocket.Stop(WebSocketCloseStatus.NormalClosure, "Closing WebSocket Gracefully");
                // Starts the two-second window that CheckDisconnecting enforces.
                _disconnectTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }
        }

        /// <summary>
        /// Send a message to the website through the websocket connection. The ws connection
        /// must be instantiated first.
        /// </summary>
        public void Send(string message)
        {
            _websocket.Send(message);
        }

        /// <summary>
        /// Send a binary message to the website through the websocket connection. 
        /// The ws connection must be instantiated first.
        /// </summary>
        public void Send(byte[] message)
        {
            _websocket.Send(message);
        }

        public void SendInstant(string message)
        {
            lock (_lockInstant)
            {
                _websocket.SendInstant(message);
            }
        }

        /// <summary>
        /// Subscribe to the websocket connection. All messages received 
        /// through the websocket connection will be sent to the specified
        /// action.
        /// </summary>
        public void Subscribe(Action<ResponseMessage> messenger)
        {
            // Each call adds another subscriber. With async processing each message goes to its
            // own pool task, so handlers may run concurrently and out of order, and their
            // exceptions are logged inside that task; the outer catch covers synchronous handlers.
            _websocket.MessageReceived.Subscribe(m =>
            {
                try
                {
                    if (_asyncMessageProcessing)
                        Task.Run(() =>
                        {
                            try
                            {
                                messenger.Invoke(m);
                            }
                            catch (Exception factoryEx)
                            {
                                Log.Error(factoryEx, $"Message receiver failed to process message of type: {m.MessageType}");
                            }
                        });
                    else
                        messenger.Invoke(m);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, $"Message receiver failed to process message of type: {m.MessageType}");
                }
            });
        }

        public void Dispose()
        {
            _websocket.Dispose();
        }

        private void CheckDisconnecting()
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Example: Stop at second 100 and a call at 101 give a one-second wait; at 102 or
            // later, none. Min keeps the wait at two seconds even if now is earlier than the
            // recorded timestamp.
            var delayInSeconds = 2 - (now - _disconnectTimestamp);
            if (delayInSeconds > 0)
            {
                delayInSeconds = Math.Min(delayInSeconds, 2);
                Log.Debug($"Delaying opeation until disconnect finishes processing: {delayInSeconds}s");
                Thread.Sleep(TimeSpan.FromSeconds(delayInSeconds));
            }
        }

        private ClientWebSocket ClientWebSocketFactory()
        {
            Log.Info($"Creating websocket: {_uri}");
            var token = _tokenSession.TryGetToken();
            // Throws when the session yields no token, so no socket is created without an
            // Authorization header.
            if (token != null)
            {
                ClientWebSocket ws = new ClientWebSocket
                {
                    Options =
                    {
                        KeepAliveInterval = KeepAliveInterval,
                    }
                };
                if (proxy != null)
                {
                    ws.Options.Proxy = proxy;
                    // Proxy requests use the process's default credentials.
                    ws.Options.UseDefaultCredentials = true;
                    Log.Info($"ClientWebSocket with proxy: {proxy.Address}");
                }

                ws.Options.SetRequestHeader("Authorization", "Bearer " + token.Token);

                return ws;
            }
            throw new Exception("Failed to get token");
        }
    }
}
