/*
 * Runs the identity service in-process for the integration tests that share the "identity server"
 * collection. The constructor asks the OS for a free loopback port by binding port 0, then
 * releases it so the service can bind the same number; that number stays fixed for the fixture's
 * lifetime, so Restart brings the service back on the same address. Controller, Relay and the
 * token tests all reach the service through Host, and Eventually gives tests a polling wait for
 * asynchronous effects.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using CalvaRia.Endpoint;
using CalvaRia.Security;
using CalvaRia.Services;
using CalvaRia.Stubs;
using Xunit;

namespace CalvaRia.Tests
{
    /// <summary>
    /// The stand-in identity service, in-process on a free localhost port with short token lifetime,
    /// answer time and idle time, and the one endpoint controller the factory keeps for localhost.
    /// </summary>
    public sealed class IdentityServerFixture : IDisposable
    {
        public const string ClientId = "desktop-agent-1";
        public const string Secret = "agent-secret-1";
        public const string Scope = "desktop-agent";
        public const string ReservedClientId = "reserved-agent";
        /// <summary>
        /// Holds the form-reserved characters &amp;, +, =, space and %, so token requests only
        /// succeed if the credentials are encoded correctly.
        /// </summary>
        public const string ReservedSecret = "s&cret+=1 2%";

        public IdentityServerFixture()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Host = new ServiceHostInfo("localhost", ((IPEndPoint) listener.LocalEndpoint).Port, false);
            listener.Stop();
            App = Start();
        }

        public ServiceHostInfo Host { get; }

        public WebApplication App { get; private set; }

        /// <summary>
        /// Resolved from the currently running App, so after Restart it is the new instance's
        /// relay.
        /// </summary>
        public DeviceRelay Relay => App.Services.GetRequiredService<DeviceRelay>();

        /// <summary>
        /// Builds a fresh controller on each read, each with its own token manager.
        /// </summary>
        public IEndpointController Controller => EndpointControllerFactory.CreateController(
            new AccessTokenManager(Settings.Default), new SimpleClientCredentials(ClientId, Secret), Host);

        /// <summary>
        /// Blocks until the old instance has stopped so the port is free before Start binds it
        /// again.
        /// </summary>
        public void Restart()
        {
            App.StopAsync().Wait();
            App = Start();
        }

        /// <summary>Waits until the condition holds, at most the given seconds</summary>
        public static bool Eventually(Func<bool> condition, int seconds = 15)
        {
            // Polls every 50 ms; the condition is checked before the deadline, so a condition
            // already true returns at once, and a false one is checked once more after each sleep
            // until the deadline passes.
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public void Dispose()
        {
            App.StopAsync().Wait();
        }

        /// <summary>
        /// The ten-second token lifetime is short enough that the token tests see a token reach its
        /// refresh point within Eventually's 15-second default.
        /// </summary>
        private WebApplication Start() => IdentityServer.Start(new[]
        {
            "--urls", $"http://localhost{Host.Port}",
            $"--IdentityServer:Clients:{ReservedClientId}={ReservedSecret}",
            "--IdentityServer:TokenLifetimeSeconds=10",
            "--IdentityServer:PhoneAnswerMilliseconds=200",
            "--IdentityServer:SessionIdleMilliseconds=1000"
        });
    }

    /// <summary>
    /// xUnit creates one fixture for every test class in this collection, disposes it after the
    /// last, and does not run those classes in parallel with each other, so they never contend for
    /// the single service.
    /// </summary>
    [CollectionDefinition("identity server")]
    public class IdentityServerCollection : ICollectionFixture<IdentityServerFixture>
    {
    }
}
