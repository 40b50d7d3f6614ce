using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using CalvaRia.Common;
using CalvaRia.Endpoint;
using Xunit;
using static CalvaRia.Tests.IdentityServerFixture;

namespace CalvaRia.Tests
{
    /// <summary>The controller that EndpointControllerFactory keeps for localhost, against the stand-in service</summary>
    [Collection("identity server")]
    public class EndpointControllerTests
    {
        /// <summary>
        /// Bound for each awaited answer; the relay's phone answer delay and session idle time must
        /// fit inside it.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        private readonly IdentityServerFixture fixture;
        private readonly IEndpointController controller;
        private readonly IIdentityTransport transport;

        public EndpointControllerTests(IdentityServerFixture fixture)
        {
            this.fixture = fixture;
            controller = fixture.Controller;
            transport = controller.GetIdentityTransport();
            // Each test starts only once the shared controller is connected, since an earlier test
            // may have suspended it or restarted the service.
            Assert.True(Eventually(() => controller.IsConnected));
        }

        [Fact]
        public void SuspendsAndResumes()
        {
            Assert.True(controller.GetWebSocket().IsRunning);
            controller.Suspend();
            // IsConnected drops as soon as Suspend returns, while the socket stops asynchronously,
            // so only the latter is polled.
            Assert.False(controller.IsConnected);
            Assert.True(Eventually(() => !controller.GetWebSocket().IsRunning));

            controller.Resume();
            Assert.True(Eventually(() => controller.IsConnected && controller.GetWebSocket().IsRunning));
        }

        [Fact]
        public void ReconnectsAndRegistersAgainWhenTheServiceComesBack()
        {
            fixture.Restart();

            // The relay lists ClientId again only after the controller has noticed the drop,
            // reconnected and registered its endpoint anew.
            Assert.True(Eventually(() => fixture.Relay.Endpoints.ContainsKey(ClientId), 40));
            Assert.True(controller.IsConnected);
        }

        [Fact]
        public void RegistersTheEndpoint()
        {
            Assert.True(Eventually(() => fixture.Relay.Endpoints.ContainsKey(ClientId)));
            var endpoint = fixture.Relay.Endpoints[ClientId];
            // The registration describes this machine; host detail keys are sorted because
            // dictionary order is not fixed.
            Assert.Equal(Dns.GetHostName(), endpoint.Hostname);
            Assert.Equal(EndpointType.Windows, endpoint.EndpointType);
            Assert.Equal(Environment.OSVersion.VersionString, endpoint.OsVersion);
            Assert.Equal(new[] { "BuildLab", "Edition", "ReleaseId" }, endpoint.HostDetails.Keys.OrderBy(key => key));
        }

        [Fact]
        public async Task HeartbeatIsAnsweredAndTheTimerFeedsLatency()
        {
            var before = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var response = await controller.GetEndpointOperation().SendHeartbeat();
            // The relay echoes the sent time and adds its own, so sent ≤ received ≤ local receipt
            // must hold, all after the test began.
            Assert.InRange(response.SentTimestamp, before, response.LocalReceivedTimestamp);
            Assert.InRange(response.ReceivedTimestamp, response.SentTimestamp, response.LocalReceivedTimestamp);

            // the controller's own heartbeat timer fires every 45 s
            Assert.True(Eventually(() => controller.Latency.Points > 0, 100));
        }

        [Fact]
        public async Task ResolvesAndCompletesAnIdentityRequest()
        {
            var resolved = new TaskCompletionSource<string>();
            Action<string, IdentityStatus> handler = (request, status) => resolved.TrySetResult(request);
            transport.ResolutionHandler += handler;
            try
            {
                // alice must be enrolled, or the relay refuses the start. The relay then reports
                // the request accepted after the phone delay, which both ResolveIdentity and the
                // ResolutionHandler event must see.
                var started = await transport.StartRequest(new TypedPrincipal("alice"), "1.0", 1, 1, Timeout);
                var status = await transport.ResolveIdentity(started.Request, Timeout);
                Assert.Equal(started.Request, status.Request);
                Assert.Equal(State.Accepted, status.State);
                Assert.Equal(started.Request, await resolved.Task.WaitAsync(Timeout));

                transport.CompleteRequest(status.Request, AssertionType.Proximity, status.State);
                // The completion isn't awaited, so the relay's stored record is polled until it
                // holds the completion's state.
                Assert.True(Eventually(() => fixture.Relay.Requests[status.Request].State == State.Accepted));
            }
            finally
            {
                transport.ResolutionHandler -= handler;
            }
        }

        [Fact]
        public async Task ResolvesAnAnonymousRequest()
        {
            var started = await transport.StartAnonymousRequest("1.0", 1, 1, Timeout);
            var status = await transport.ResolveIdentity(started.Request, Timeout);

            Assert.Equal(State.Accepted, status.State);
            // An anonymous request is stored without a principal, so it can never reach a command
            // session.
            Assert.Null(fixture.Relay.Requests[started.Request].Principal);
        }

        [Fact]
        public async Task SendsACommandInACommandSession()
        {
            var bob = new TypedPrincipal("bob");
            var started = await transport.StartRequest(bob, "1.0", 1, 1, Timeout);
            var session = await transport.StartCommandSession(bob, "1.0", "phone-bob", 1, 1);
            Assert.Equal("phone-bob", session.Device);
            Assert.Equal(ClientId, session.Resource);

            // A command needs bob's started request and his open session; the relay echoes the
            // payload, so the same three bytes must come back.
            var command = new Command(started.Request, CommandSessionTypes.Relay, new byte[] { 1, 2, 250 });
            var response = await transport.SendCommand(command, Timeout);
            Assert.Equal(started.Request, response.Request);
            Assert.Equal(new byte[] { 1, 2, 250 }, response.RespBytes);
        }

        [Fact]
        public async Task ReportsTheDisconnectOfAnIdleSessionsDevice()
        {
            var disconnected = new TaskCompletionSource<DeviceDisconnect>();
            Action<DeviceDisconnect> handler = disconnect =>
            {
                // Filters on alice so that idle disconnects of other tests' sessions, such as
                // bob's, can't complete this task.
                if (disconnect.Principal == "alice") disconnected.TrySetResult(disconnect);
            };
            transport.DisconnectHandler += handler;
            try
            {
                var session = await transport.StartCommandSession(new TypedPrincipal("alice"), "1.0", "phone-alice", 1, 1);
                // Nothing else is sent in this session, so the relay's idle timer closes it and
                // sends the disconnect, which must arrive within Timeout.
                var disconnect = await disconnected.Task.WaitAsync(Timeout);
                Assert.Equal(session.Session, disconnect.Session);
                Assert.Equal(DisconnectType.IdleTimeout, disconnect.DisconnectType);

                var monitor = transport.CommandSessionMonitor;
                // The monitor keys the disconnect by device, principal and session; another
                // session id for the same pair reads as not disconnected.
                Assert.True(monitor.IsDisconnected("phone-alice", "alice", session.Session));
                Assert.Same(disconnect, monitor.GetDeviceDisconnect("phone-alice", "alice", session.Session));
                Assert.False(monitor.IsDisconnected("phone-alice", "alice", "another-session"));
            }
            finally
            {
                transport.DisconnectHandler -= handler;
            }
        }

        [Fact]
        public async Task ServiceErrorsFailTheTaskThatWaitsForTheAnswer()
        {
            // mallory is not enrolled, so the relay's error reply faults the awaited task with an
            // ErrorSourceException whose message type is the request's wire name.
            var unknown = await Assert.ThrowsAsync<ErrorSourceException>(() =>
                transport.StartRequest(new TypedPrincipal("mallory"), "1.0", 1, 1, Timeout));
            var error = Assert.IsType<TypedErrorMessage>(unknown.GetErrorMessage());
            Assert.Equal("IDENTITY_START_REQUEST", error.MessageType);
            Assert.Equal("PRINCIPAL_NOT_ENROLLED", error.ErrorCode);

            // phone-bob is not alice's enrolled phone, so this session request is refused the same
            // way.
            var notTheirPhone = await Assert.ThrowsAsync<ErrorSourceException>(() =>
                transport.StartCommandSession(new TypedPrincipal("alice"), "1.0", "phone-bob", 1, 1));
            Assert.Equal("COMMAND_SESSION", ((TypedErrorMessage) notTheirPhone.GetErrorMessage()).MessageType);

            var anonymous = await transport.StartAnonymousRequest("1.0", 1, 1, Timeout);
            var noSession = await Assert.ThrowsAsync<ErrorSourceException>(() =>
                transport.SendCommand(new Command(anonymous.Request, CommandSessionTypes.Relay, new byte[] { 1 }), Timeout));
            Assert.Equal("COMMAND", ((TypedErrorMessage) noSession.GetErrorMessage()).MessageType);
        }
    }
}
