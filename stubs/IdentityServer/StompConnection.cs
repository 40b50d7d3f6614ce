// Part of the stand-in identity service (not the real service): the STOMP side of one agent's WebSocket.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using CalvaRia.Endpoint;
using CalvaRia.Stomp;

namespace CalvaRia.Stubs
{
    public sealed class StompConnection
    {
        private static readonly string EndpointDestinationPrefix = string.Format(Constants.EPDestination, "");

        private readonly WebSocket socket;
        private readonly string clientId;
        private readonly DeviceRelay relay;
        private readonly ConcurrentDictionary<string, bool> subscriptions = new ConcurrentDictionary<string, bool>();
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);

        public StompConnection(WebSocket socket, string clientId, DeviceRelay relay)
        {
            this.socket = socket;
            this.clientId = clientId;
            this.relay = relay;
        }

        public async Task Run(CancellationToken stopping)
        {
            var buffer = new byte[8192];
            var frame = new MemoryStream();
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(buffer, stopping);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                        return;
                    }

                    frame.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;

                    var text = Encoding.UTF8.GetString(frame.ToArray());
                    frame.SetLength(0);
                    if (result.MessageType == WebSocketMessageType.Text && text != "\n")
                    {
                        await Handle(StompMessageSerializer<string>.Deserialize(text));
                    }
                }
            }
            catch (Exception e) when (e is OperationCanceledException || e is WebSocketException)
            {
                Console.WriteLine($"stomp connection dropped: client {clientId} ({e.GetType().Name})");
            }
        }

        /// <summary>Sends a device message as a MESSAGE frame to the endpoint's subscribed queue</summary>
        public Task Send(string endpointId, DeviceMessage message)
        {
            var topic = string.Format(Constants.EPUserQueue, endpointId);
            if (!subscriptions.ContainsKey(topic))
            {
                Console.WriteLine($"not sent, no subscription to {topic}: {message.GetMessageType()}");
                return Task.CompletedTask;
            }

            return Send(StompMessageSerializer<DeviceMessage>.Serialize(
                new StompMessage<DeviceMessage>(StompFrame.MESSAGE, message) { Destination = topic }));
        }

        private async Task Handle(StompMessage<string> frame)
        {
            switch (frame.Command)
            {
                case StompFrame.CONNECT:
                    Console.WriteLine($"stomp connected: client {clientId}");
                    await Send(StompMessageSerializer<string>.Serialize(
                        new StompMessage(StompFrame.CONNECTED) { ["version"] = "1.1", ["user-name"] = clientId }));
                    break;
                case StompFrame.SUBSCRIBE:
                    Console.WriteLine($"subscribed: {frame.Destination}");
                    subscriptions[frame.Destination] = true;
                    break;
                case StompFrame.UNSUBSCRIBE:
                    Console.WriteLine($"unsubscribed: {frame.Destination}");
                    subscriptions.TryRemove(frame.Destination, out _);
                    break;
                case StompFrame.DISCONNECT:
                    Console.WriteLine($"stomp disconnected: client {clientId}");
                    break;
                case StompFrame.SEND when frame.Destination.StartsWith(EndpointDestinationPrefix):
                    await relay.Handle(this, frame.Destination.Substring(EndpointDestinationPrefix.Length),
                        JsonConvert.DeserializeObject<DeviceMessage>(frame.Body));
                    break;
                default:
                    Console.WriteLine($"stomp error sent: no such destination {frame.Destination} for {frame.Command}");
                    await Send(StompMessageSerializer<string>.Serialize(new StompMessage(StompFrame.ERROR)
                        { ["message"] = $"Unknown destination: {frame.Destination}" }));
                    break;
            }
        }

        private async Task Send(string frame)
        {
            await sendLock.WaitAsync();
            try
            {
                if (socket.State == WebSocketState.Open)
                {
                    await socket.SendAsync(Encoding.UTF8.GetBytes(frame), WebSocketMessageType.Text, true, CancellationToken.None);
                }
            }
            catch (WebSocketException e)
            {
                Console.WriteLine($"send failed: {e.Message}");
            }
            finally
            {
                sendLock.Release();
            }
        }
    }
}
