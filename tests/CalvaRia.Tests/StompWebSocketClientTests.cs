/*
 * Drives StompWebSocketClient against the shared in-process service. Each client gets a
 * WebSocketClient built on a token session from AccessTokenManager, subscribers are registered
 * before Connect, and replies are collected through a TaskCompletionSource on the subscriber. The
 * tests cover the full round trip, error frame routing, guards before connecting and the header
 * defaults each frame receives.
 */
using System;
using System.Threading.Tasks;
using CalvaRia.Endpoint;
using CalvaRia.Security;
using CalvaRia.Services;
using CalvaRia.Stomp;
using Xunit;
using static CalvaRia.Tests.IdentityServerFixture;

namespace CalvaRia.Tests
{
    /// <summary>StompWebSocketClient on its own, over WebSocketClient, against the stand-in service</summary>
    [Collection("identity server")]
    public class StompWebSocketClientTests
    {
        /// <summary>
        /// Bounds every wait on a reply so a missing message fails the test instead of hanging it.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        private static readonly string EndpointQueue = string.Format(Constants.EPUserQueue, "stomp-client");
        private static readonly string EndpointDestination = string.Format(Constants.EPDestination, "stomp-client");

        private readonly IdentityServerFixture fixture;

        public StompWebSocketClientTests(IdentityServerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public async Task ConnectsSubscribesSendsUnsubscribesAndDisconnects()
        {
            using var client = Connect(out var subscriber);
            var heartbeat = new DeviceMessage(DeviceMessageTypes.Heartbeat, new Heartbeat());
            client.SendMessage(EndpointDestination, heartbeat);

            // The service answers a heartbeat sent to the endpoint destination with a
            // HeartbeatResponse on the user queue, carrying the heartbeat's Id as its
            // CorrelationId.
            var reply = await subscriber.Received.Task.WaitAsync(Timeout);
            Assert.Equal(DeviceMessageTypes.HeartbeatResponse, reply.DeviceMessageType);
            Assert.Equal(heartbeat.Id, reply.CorrelationId);
            // The session reported by the service is the authenticated client id.
            Assert.Equal(ClientId, client.Session);

            // Returns true because the topic was subscribed earlier in Connect.
            Assert.True(client.Unsubscribe(EndpointQueue));
            client.Disconnect();
            Assert.False(client.IsConnected);
        }

        [Fact]
        public async Task ErrorFrameReachesTheErrorMessageHandler()
        {
            using var client = Connect(out _);
            var error = new TaskCompletionSource<StompErrorMessage>();
            // TrySetResult keeps the first error and ignores any later ones.
            client.ErrorMessageHandler += message => error.TrySetResult(message);

            // Sending to a destination the service does not route produces an ERROR frame whose
            // message names that destination.
            client.SendMessage("/broker/unknown", new DeviceMessage(DeviceMessageTypes.Heartbeat, new Heartbeat()));

            var received = await error.Task.WaitAsync(Timeout);
            Assert.Contains("/broker/unknown", received.Message);
            Assert.Equal(ClientId, received.Session);
        }

        [Fact]
        public void RefusesATopicTwiceAndSendingBeforeItConnects()
        {
            using var client = new StompWebSocketClient(new WebSocketClient(fixture.Host.GetWebsocketUrl(), TokenSession()));
            // This client is never connected; subscribing before Connect is allowed.
            client.Subscribe(new Collector());

            // Only one subscriber per topic: a second one for the default queue is refused.
            Assert.Throws<InvalidOperationException>(() => client.Subscribe(new Collector()));
            Assert.False(client.Unsubscribe("/user/queue/ep/none"));
            // Sending is refused until the client is connected.
            Assert.Throws<InvalidOperationException>(() => client.SendMessage(EndpointDestination, "body"));
        }

        [Fact]
        public void FramesGetTheDefaultContentTypeAndEachSubscriptionItsOwnId()
        {
            using var client = new StompWebSocketClient(new WebSocketClient(fixture.Host.GetWebsocketUrl(), TokenSession()));
            var first = client.SetMessageDefaults(new Collector().SubscribeMessage());
            var second = client.SetMessageDefaults(new Collector("/user/queue/ep/other").SubscribeMessage());

            // The content type is filled in when the frame does not set one.
            Assert.Equal("application/json;charset=UTF-8", first.ContentType);
            Assert.NotEqual(first.Id, second.Id);
            // The unsubscribe frame for a topic reuses the id its subscribe frame was given, so
            // the service can match them.
            Assert.Equal(first.Id, client.SetMessageDefaults(new Collector().UnsubscribeMessage()).Id);
        }

        /// <summary>
        /// Subscribes before connecting, then waits up to Eventually's default for the connection
        /// to come up.
        /// </summary>
        private StompWebSocketClient Connect(out Collector subscriber)
        {
            var client = new StompWebSocketClient(new WebSocketClient(fixture.Host.GetWebsocketUrl(), TokenSession()));
            subscriber = new Collector();
            client.Subscribe(subscriber);
            client.Connect();
            Assert.True(Eventually(() => client.IsConnected));
            return client;
        }

        /// <summary>
        /// The scope here is the same "stomp-client" string used to build the queue and destination
        /// names.
        /// </summary>
        private ITokenSession TokenSession() => new AccessTokenManager(Settings.Default).GetTokenSession(
            fixture.Host.GetOAuthServiceUrl(), new SimpleClientCredentials(ClientId, Secret), "stomp-client");

        private sealed class Collector : StompSubscriber<DeviceMessage>
        {
            public Collector(string topic = null)
            {
                SubscriptionTopic = topic ?? EndpointQueue;
            }

            /// <summary>
            /// Completes with the first message processed; later messages are ignored.
            /// </summary>
            public TaskCompletionSource<DeviceMessage> Received { get; } = new TaskCompletionSource<DeviceMessage>();

            public override string SubscriptionTopic { get; }

            public override void Process(DeviceMessage message) => Received.TrySetResult(message);
        }
    }
}
