/*
 * Device message types, written to JSON by their upper-case EnumMember values. Renaming a value
 * changes the wire name, and an incoming name not listed here fails to convert.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CalvaRia.Endpoint
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum DeviceMessageTypes
    {
        /// <summary>
        /// Has no response type of its own in this enum.
        /// </summary>
        [EnumMember(Value = "ENDPOINT_REGISTER")]
        EndpointRegister,

        [EnumMember(Value = "HEARTBEAT")]
        Heartbeat,

        [EnumMember(Value = "HEARTBEAT_RESPONSE")]
        HeartbeatResponse,

        [EnumMember(Value = "IDENTITY_START_REQUEST")]
        IdentityStartRequest,

        [EnumMember(Value = "IDENTITY_START_RESPONSE")]
        IdentityStartResponse,

        [EnumMember(Value = "IDENTITY_REQUEST_RESOLUTION_RESPONSE")]
        IdentityRequestResolutionResponse,

        [EnumMember(Value = "IDENTITY_REQUEST_COMPLETION")]
        IdentityRequestCompletion,

        [EnumMember(Value = "ANONYMOUS_REQUEST")]
        AnonymousRequest,

        [EnumMember(Value = "ANONYMOUS_REQUEST_RESPONSE")]
        AnonymousRequestResponse,

        [EnumMember(Value = "ANONYMOUS_RESOLUTION_RESPONSE")]
        AnonymousResolutionResponse,

        /// <summary>
        /// Opening a command session and sending a command each have a matching response type
        /// below.
        /// </summary>
        [EnumMember(Value = "COMMAND_SESSION")]
        CommandSession,

        [EnumMember(Value = "COMMAND_SESSION_RESPONSE")]
        CommandSessionResponse,

        [EnumMember(Value = "COMMAND")]
        Command,

        [EnumMember(Value = "COMMAND_RESPONSE")]
        CommandResponse,

        /// <summary>
        /// Disconnect and Error stand alone, with no paired response type.
        /// </summary>
        [EnumMember(Value = "DISCONNECT")]
        Disconnect,

        [EnumMember(Value = "ERROR")]
        Error
    }
}
