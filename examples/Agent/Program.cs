/*
 * Connects an agent endpoint with client credentials and an identity server host read from
 * configuration, waits for the connection, sends one heartbeat and prints the reply. With exactly
 * three arguments it then starts and resolves an identity request, opens a command session with
 * the named device, relays the text and waits for a disconnect. Service errors in that flow are
 * printed, not thrown, and the controller is suspended at the end.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CalvaRia.Common;
using CalvaRia.Endpoint;
using CalvaRia.Security;
using CalvaRia.Services;

namespace CalvaRia.Examples
{
    /// <summary>
    /// A desktop agent's part: connect, heartbeat, and, given a principal, a device and a text,
    /// an identity request and a command session with the principal's phone.
    /// Usage: Agent [principal device text]
    /// </summary>
    public static class Program
    {
        private const string AgentVersion = "1.0.0";
        /// <summary>
        /// Used only to start and resolve the identity request; the command session start and the
        /// command pass no timeout of their own.
        /// </summary>
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

        public static async Task Main(string[] args)
        {
            var config = new ConfigService("");
            var credential = new SimpleClientCredentials(config.GetClientId(), config.GetClientSecret());
            var serviceHost = new ServiceHostInfo(config.GetIdentiyServerHostname(),
                ConfigService.GetInt("IdentityServerPort", 0), config.GetBool("IdentityServerTLS", true));
            var controller = EndpointControllerFactory.CreateController(
                new AccessTokenManager(Settings.Default), credential, serviceHost);

            // Blocks the calling thread with no time limit, checking every 100 ms until the
            // controller reports a connection.
            while (!controller.IsConnected)
            {
                Thread.Sleep(100);
            }
            Console.WriteLine("connected");

            var heartbeat = await controller.GetEndpointOperation().SendHeartbeat();
            Console.WriteLine($"heartbeat response: {heartbeat}");

            // Any other argument count, including none, skips the identity flow.
            if (args.Length == 3)
            {
                await RunIdentityRequest(controller.GetIdentityTransport(), new TypedPrincipal(args[0]), args[1], args[2]);
            }

            controller.Suspend();
        }

        private static async Task RunIdentityRequest(IIdentityTransport transport, TypedPrincipal principal,
            string device, string text)
        {
            // The first disconnect event completes this. TrySetResult turns later events into
            // no-ops instead of throwing. It is subscribed before the request starts, so a
            // disconnect raised during the earlier steps is not lost.
            var disconnected = new TaskCompletionSource<DeviceDisconnect>();
            transport.DisconnectHandler += disconnect => disconnected.TrySetResult(disconnect);
            try
            {
                // Agent session and iteration ids are both 1. The returned Request id is what
                // ResolveIdentity and CompleteRequest act on.
                var started = await transport.StartRequest(principal, AgentVersion, 1, 1, RequestTimeout);
                var identity = await transport.ResolveIdentity(started.Request, RequestTimeout);
                Console.WriteLine($"identity request {identity.Request}: {identity.State}");
                // Completes with a proximity assertion and passes back the state that resolution
                // returned.
                transport.CompleteRequest(identity.Request, AssertionType.Proximity, identity.State);

                var session = await transport.StartCommandSession(principal, AgentVersion, device, 1, 1);
                Console.WriteLine($"command session {session.Session} with {session.Device}");
                // Carries the identity request id, the relay session type and the text as UTF-8
                // bytes. The reply bytes are decoded as UTF-8 too.
                var response = await transport.SendCommand(
                    new Command(identity.Request, CommandSessionTypes.Relay, Encoding.UTF8.GetBytes(text)), null);
                Console.WriteLine($"command response: {Encoding.UTF8.GetString(response.RespBytes)}");

                // Waits with no timeout until the transport raises a disconnect.
                var disconnect = await disconnected.Task;
                var isDisconnected = transport.CommandSessionMonitor.IsDisconnected(
                    disconnect.Device, disconnect.Principal, disconnect.Session);
                Console.WriteLine($"device {disconnect.Device} disconnected ({disconnect.DisconnectType}): {isDisconnected}");
            }
            catch (ErrorSourceException e)
            {
                Console.WriteLine($"service error: {e.GetErrorMessage()}");
            }
        }
    }
}
