// Part of the stand-in identity service (not the real service): what the service and the user's
// phone do with each device message an agent sends.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using CalvaRia.Common;
using CalvaRia.Endpoint;

namespace CalvaRia.Stubs
{
    public sealed class DeviceRelay
    {
        private readonly IdentityServerSettings settings;
        private readonly ConcurrentDictionary<string, Endpoint.Endpoint> endpoints = new ConcurrentDictionary<string, Endpoint.Endpoint>();
        private readonly ConcurrentDictionary<string, IdentityRecord> requests = new ConcurrentDictionary<string, IdentityRecord>();
        private readonly ConcurrentDictionary<string, OpenSession> sessions = new ConcurrentDictionary<string, OpenSession>();

        public DeviceRelay(IdentityServerSettings settings)
        {
            this.settings = settings;
        }

        /// <summary>Registered endpoints by device id</summary>
        public IReadOnlyDictionary<string, Endpoint.Endpoint> Endpoints => endpoints;

        /// <summary>Identity requests by request id</summary>
        public IReadOnlyDictionary<string, IdentityRecord> Requests => requests;

        public Task Handle(StompConnection connection, string endpointId, DeviceMessage message)
        {
            Task Reply(DeviceMessageTypes type, object body) =>
                connection.Send(endpointId, new DeviceMessage(message.Id, type, body));

            Task Fail(string errorCode, string reason)
            {
                Console.WriteLine($"error sent for {message.GetMessageType()}: {reason}");
                return Reply(DeviceMessageTypes.Error,
                    new TypedErrorMessage(message.GetMessageType(), Guid.NewGuid().ToString(), errorCode, reason));
            }

            switch (message.DeviceMessageType)
            {
                case DeviceMessageTypes.EndpointRegister:
                    var endpoint = message.GetMessage<Endpoint.Endpoint>();
                    endpoints[endpoint.DeviceId] = endpoint;
                    Console.WriteLine($"endpoint registered: {endpoint}");
                    return Task.CompletedTask;

                case DeviceMessageTypes.Heartbeat:
                    var sent = (long) message.GetMessage<JObject>()["ts"];
                    Console.WriteLine($"heartbeat answered: endpoint {endpointId}");
                    return Reply(DeviceMessageTypes.HeartbeatResponse,
                        new HeartbeatResponse(sent, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));

                case DeviceMessageTypes.IdentityStartRequest:
                    var principal = message.GetMessage<IdentityStartRequest>().IdentityRequest.TypedPrincipal?.Principal;
                    if (principal == null || !settings.Principals.ContainsKey(principal))
                    {
                        return Fail("PRINCIPAL_NOT_ENROLLED", $"Principal is not enrolled: {principal}");
                    }

                    return StartRequest(principal, DeviceMessageTypes.IdentityStartResponse,
                        DeviceMessageTypes.IdentityRequestResolutionResponse);

                case DeviceMessageTypes.AnonymousRequest:
                    return StartRequest(null, DeviceMessageTypes.AnonymousRequestResponse,
                        DeviceMessageTypes.AnonymousResolutionResponse);

                case DeviceMessageTypes.IdentityRequestCompletion:
                    var completion = message.GetMessage<RequestCompletion>();
                    if (!requests.TryGetValue(completion.Request, out var completed))
                    {
                        return Fail("REQUEST_NOT_FOUND", $"No such identity request: {completion.Request}");
                    }

                    completed.State = completion.State;
                    Console.WriteLine($"identity request completed: {completion.Request}, state {completion.State}, assertion {completion.AssertionType}");
                    return Task.CompletedTask;

                case DeviceMessageTypes.CommandSession:
                    var sessionRequest = message.GetMessage<CommandSessionRequest>();
                    var owner = sessionRequest.Principal?.Principal;
                    if (owner == null || !settings.Principals.TryGetValue(owner, out var phone) || phone != sessionRequest.Device)
                    {
                        return Fail("DEVICE_NOT_ENROLLED", $"Device {sessionRequest.Device} is not the phone of {owner}");
                    }

                    var session = new CommandSession(Guid.NewGuid().ToString(), phone, sessionRequest.Resource.Id, owner);
                    Open(connection, endpointId, session);
                    Console.WriteLine($"command session opened: {session.Session}, principal {owner}, device {phone}");
                    return Reply(DeviceMessageTypes.CommandSessionResponse, session);

                case DeviceMessageTypes.Command:
                    var command = message.GetMessage<JObject>();
                    var request = (string) command["request"];
                    if (request == null || !requests.TryGetValue(request, out var record) || record.Principal == null
                        || !sessions.TryGetValue(record.Principal, out var open))
                    {
                        return Fail("NO_COMMAND_SESSION", $"No open command session for request: {request}");
                    }

                    open.Idle.Change(settings.SessionIdleMilliseconds, Timeout.Infinite);
                    Console.WriteLine($"command answered by {open.Session.Device}: session {open.Session.Session}");
                    return Reply(DeviceMessageTypes.CommandResponse,
                        new CommandResponse(request, command["st"].ToObject<CommandSessionTypes>(), (string) command["cmd"]));

                default:
                    return Fail("UNSUPPORTED_MESSAGE", $"Unsupported message type: {message.GetMessageType()}");
            }

            Task StartRequest(string principal, DeviceMessageTypes startType, DeviceMessageTypes resolutionType)
            {
                var id = Guid.NewGuid().ToString();
                requests[id] = new IdentityRecord(principal);
                Console.WriteLine($"identity request started: {id}, principal {principal ?? "anonymous"}");
                Task.Run(async () =>
                {
                    await Task.Delay(settings.PhoneAnswerMilliseconds);
                    Console.WriteLine($"identity request resolved by the phone: {id}, state {State.Accepted}");
                    await Reply(resolutionType, new IdentityStatus(id, State.Accepted));
                });
                return Reply(startType, new RequestOperationStatus(id, "STARTED"));
            }
        }

        private void Open(StompConnection connection, string endpointId, CommandSession session)
        {
            var open = new OpenSession(session);
            open.Idle = new Timer(_ =>
            {
                if (!sessions.TryRemove(new KeyValuePair<string, OpenSession>(session.Principal, open))) return;
                Console.WriteLine($"command session closed by the phone after idling: {session.Session}");
                connection.Send(endpointId, new DeviceMessage(DeviceMessageTypes.Disconnect, new DeviceDisconnect(
                    DeviceMessageSource.Device, DisconnectType.IdleTimeout, session.Device, session.Session, session.Principal)));
            }, null, Timeout.Infinite, Timeout.Infinite);
            sessions.AddOrUpdate(session.Principal, open, (_, previous) =>
            {
                previous.Idle.Dispose();
                return open;
            });
            open.Idle.Change(settings.SessionIdleMilliseconds, Timeout.Infinite);
        }

        public sealed class IdentityRecord
        {
            public IdentityRecord(string principal)
            {
                Principal = principal;
            }

            public string Principal { get; }

            public State? State { get; set; }
        }

        private sealed class OpenSession
        {
            public OpenSession(CommandSession session)
            {
                Session = session;
            }

            public CommandSession Session { get; }

            public Timer Idle { get; set; }
        }
    }
}
