/*
 * Keeps this machine's endpoint connected to the service. The constructor gets a token session,
 * opens a WebSocket that carries STOMP, and shares one DeviceMessageSubscriber between the STOMP
 * client and both messengers before connecting. Each reconnection event re-registers the endpoint
 * on a background task. A timer sends a heartbeat every 45 seconds while STOMP is connected and
 * feeds each response to the latency calculator. Network-available events reconnect STOMP only
 * when the WebSocket is not running. Suspend and Resume only disconnect and reconnect STOMP; the
 * timer keeps firing, but heartbeats are skipped while disconnected.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using CalvaRia.Common;
using CalvaRia.Framework;
using CalvaRia.Security;
using CalvaRia.Services;
using TimeoutException = System.TimeoutException;

namespace CalvaRia.Endpoint
{
    internal sealed class EndpointController : IEndpointController
    {
        /// <summary>
        /// The first two intervals are handed to the WebSocketClient constructor as its two
        /// reconnect delays, 60 s and 5 s.
        /// </summary>
        private static readonly TimeSpan DefaultReconnect = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan DefaultErrorReconnect = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan DisconnectedErrorReconnect = TimeSpan.FromSeconds(60);
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        private readonly string _endpointId;
        private readonly EndpointOperationMessaging _endpointOperation;
        private readonly IdentityTransportMessenger _identityTransport;
        private readonly NetworkEventManager _networkManager = new NetworkEventManager();
        private readonly LatencyCalculator _latencyCalculator = new LatencyCalculator(10);
        private readonly StompWebSocketClient _stompClient;
        private readonly Timer _timer;
        private readonly IWebSocketClient _websocket;

        /// <summary>
        /// Both values are read live: connection state comes from the operation messenger, and
        /// Latency is recalculated from the collected heartbeat responses on every read.
        /// </summary>
        public bool IsConnected => _endpointOperation.IsConnected;
        public Latency Latency => _latencyCalculator.Calculate();

        internal EndpointController(ITokenManager tokenManager, IClientCredential credential,
            ServiceHostInfo serviceHost, string endpointId)
        {
            // A null or empty endpointId falls back to the credential's client id, so passing ""
            // gives ClientId.
            _endpointId = string.IsNullOrEmpty(endpointId)
                ? credential.ClientId
                : endpointId;
            var tokenSession = tokenManager.GetTokenSession(serviceHost.GetOAuthServiceUrl(), credential, "desktop-agent");
            _websocket = new WebSocketClient(serviceHost.GetWebsocketUrl(), tokenSession, DefaultReconnect, DefaultErrorReconnect);
            // The handler is attached before Connect is called further down, so it is in place for
            // the first connection.
            _websocket.ReconnectionHappened += ReconnectionHandler;
            // This single subscriber is subscribed to the STOMP client and passed to both
            // messengers, so the handlers each messenger registers on it all see messages from the
            // same subscription.
            var messageHandler = new DeviceMessageSubscriber(_endpointId);
            _stompClient = new StompWebSocketClient(_websocket);
            _stompClient.Subscribe(messageHandler);
            var messageService = new StompDeviceMessageService(_endpointId, _stompClient);
            // Building the messengers registers their message handlers (IdentityTransportMessenger
            // does so in its constructor), which must happen before the Connect call below.
            _identityTransport = new IdentityTransportMessenger(credential.ClientId, messageService, messageHandler);
            _endpointOperation = new EndpointOperationMessaging(messageService, messageHandler);
            Log.Info($"Starting Endpoint Controller - [endpointId: {_endpointId}, serviceHost: {serviceHost.Hostname}]");
            // Connecting comes after all wiring, so replies to early messages find their handlers.
            _stompClient.Connect();
            _networkManager.NetworkAvailable += NetworkAvailable;
            // The first heartbeat fires 45 000 ms after construction, then every 45 000 ms; the
            // timer is never paused by Suspend.
            _timer = new Timer(Heartbeat, null, 45000, 45000);
        }

        public IIdentityTransport GetIdentityTransport()
        {
            return _identityTransport;
        }

        public IEndpointOperation GetEndpointOperation()
        {
            return _endpointOperation;
        }

        public IWebSocketClient GetWebSocket()
        {
            return _websocket;
        }

        /// <summary>
        /// Only STOMP is disconnected; Heartbeat checks the connection and returns early, so the
        /// still-running timer sends nothing.
        /// </summary>
        public void Suspend()
        {
            Log.Debug("Endpoint controller suspending");
            _stompClient.Disconnect();
        }

        public void Resume()
        {
            Log.Debug("Endpoint controller resuming");
            _stompClient.Connect();
        }

        /// <summary>
        /// Called from the WebSocket's ReconnectionHappened event. Because the registration work
        /// runs on its own task, this catch only covers failures to start it.
        /// </summary>
        private void ReconnectionHandler()
        {
            try
            {
                InternalRegisterEndpoint();
            }
            catch (Exception e)
            {
                Log.Error(e, "Reconnection handler failed");
            }
        }

        /// <summary>
        /// Runs on the thread pool so the reconnection event returns at once. Nobody awaits the
        /// task, so failures are caught and logged inside it. Host details come from ComputerInfo
        /// build lab, edition and release id, and the type is always Windows.
        /// </summary>
        private void InternalRegisterEndpoint()
        {
            Task.Run(() =>
            {
                try
                {
                    var hostDetails = new Dictionary<string, string>
                    {
                        { "BuildLab", ComputerInfo.BuildLab },
                        { "Edition", ComputerInfo.Edition },
                        { "ReleaseId", ComputerInfo.ReleaseId }
                    };
                    var hostname = Dns.GetHostName();
                    var endpoint = new Endpoint(_endpointId, hostname, EndpointType.Windows,
                        System.Environment.OSVersion.VersionString, hostDetails);
                    _endpointOperation.RegisterEndpoint(endpoint);
                }
                catch (Exception e)
                {
                    Log.Error(e, "Endpoint registration failed");
                }
            });
        }

        /// <summary>
        /// Timer callback; the connection check avoids sending while suspended or offline. A
        /// response is added to the latency calculator only when SendHeartbeat succeeds; timeouts
        /// and service errors are logged as warnings and that tick is dropped.
        /// </summary>
        private async void Heartbeat(object state)
        {
            if (!_stompClient.IsConnected)
            {
                return;
            }
            try
            {
                var heartbeatResponse = await _endpointOperation.SendHeartbeat();
                Log.Debug($"Received heartbeat response - {heartbeatResponse}");
                _latencyCalculator.Add(heartbeatResponse);
            }
            catch (Exception e) when (e is TimeoutException || e is ErrorSourceException)
            {
                Log.Warn(e, "Failed to process heartbeat");
            }
        }
        
        /// <summary>
        /// Takes no action while the WebSocket is running; otherwise it asks STOMP to connect
        /// again, whatever the interface count is.
        /// </summary>
        private void NetworkAvailable(IList<NetworkInterface> interfaces)
        {
            Log.Debug($"Network available called with {interfaces.Count} interfaces");
            
            if (_websocket.IsRunning)
            {
                Log.Debug("WebSocket is already connected. No action on network change");
                return;
            }

            Log.Debug("Trying to reconnect STOMP client on network change");
            _stompClient.Connect();
        }
    }
}
