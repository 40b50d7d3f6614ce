// Stand-in for the CalvaRia identity service, which can't be had here; it is not the real service.
// It issues client-credential tokens at POST /oauth/token, speaks STOMP over the WebSocket at /msb,
// relays device messages and plays the user's phone, answering each request from what it got.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using CalvaRia.Security;

namespace CalvaRia.Stubs
{
    public class IdentityServerSettings
    {
        /// <summary>Agent clients: client id to secret</summary>
        public Dictionary<string, string> Clients { get; set; }

        /// <summary>Enrolled principals: principal to the device id of their phone</summary>
        public Dictionary<string, string> Principals { get; set; }

        public int TokenLifetimeSeconds { get; set; }

        /// <summary>How long the phone takes to answer an identity request</summary>
        public int PhoneAnswerMilliseconds { get; set; }

        /// <summary>How long a command session may stay idle before the phone closes it</summary>
        public int SessionIdleMilliseconds { get; set; }
    }

    public static class IdentityServer
    {
        public static void Main(string[] args)
        {
            Start(args).WaitForShutdown();
        }

        /// <summary>
        /// Starts the stand-in and returns once it listens; args as on its command line,
        /// e.g. --urls http://localhost:5080 --IdentityServer:TokenLifetimeSeconds=5
        /// </summary>
        public static WebApplication Start(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = args,
                ContentRootPath = AppContext.BaseDirectory
            });
            var settings = builder.Configuration.GetSection("IdentityServer").Get<IdentityServerSettings>();
            var relay = new DeviceRelay(settings);
            builder.Services.AddSingleton(relay);
            var app = builder.Build();
            var tokens = new ConcurrentDictionary<string, (string ClientId, DateTime Expires)>();

            app.UseWebSockets();

            app.MapPost("/oauth/token", async context =>
            {
                var form = await context.Request.ReadFormAsync();
                string clientId = form["client_id"];
                if (form["grant_type"] != "client_credentials" || clientId == null
                    || !settings.Clients.TryGetValue(clientId, out var secret) || secret != form["client_secret"])
                {
                    Console.WriteLine($"token refused: client {clientId}");
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }

                var token = new OAuthToken(Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), "bearer",
                    settings.TokenLifetimeSeconds, form["scope"]);
                tokens[token.AccessToken] = (clientId, DateTime.UtcNow.AddSeconds(token.ExpiresIn));
                Console.WriteLine($"token issued: client {clientId}, scope {token.Scope}, expires in {token.ExpiresIn}s");
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonConvert.SerializeObject(token));
            });

            app.Map("/msb", async context =>
            {
                string authorization = context.Request.Headers.Authorization;
                if (!context.WebSockets.IsWebSocketRequest || authorization == null || !authorization.StartsWith("Bearer ")
                    || !tokens.TryGetValue(authorization.Substring(7), out var token) || token.Expires < DateTime.UtcNow)
                {
                    Console.WriteLine("websocket refused: no valid bearer token");
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }

                Console.WriteLine($"websocket opened: client {token.ClientId}");
                using var socket = await context.WebSockets.AcceptWebSocketAsync();
                await new StompConnection(socket, token.ClientId, relay).Run(app.Lifetime.ApplicationStopping);
                Console.WriteLine($"websocket closed: client {token.ClientId}");
            });

            app.Start();
            return app;
        }
    }
}
