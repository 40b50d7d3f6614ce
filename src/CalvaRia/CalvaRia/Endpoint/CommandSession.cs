/*
 * Defines session records that are written to JSON. CommandSession adds device, resource and
 * principal names to the session id, which it passes to its SessionScoped base.
 * CommandSessionRequest carries the device together with a typed principal and a request resource.
 * CommandSessionTypes values get a ToEnumMemberString shortcut that forwards to EnumExtensions.
 */
using Newtonsoft.Json;
using CalvaRia.Common;
using CalvaRia.Framework;

namespace CalvaRia.Endpoint {
    public static class CommandSessionTypesExtensions {
        public static string ToEnumMemberString(this CommandSessionTypes val) =>
            EnumExtensions.ToEnumMemberString(val);
    }
    
    public class CommandSession : SessionScoped {
        public CommandSession(string session, string device, string resource, string principal) : base(session) {
            Device = device;
            Resource = resource;
            Principal = principal;
        }

        [JsonProperty("device")]
        public string Device { get; }
        
        [JsonProperty("resource")]
        public string Resource { get; }
        
        [JsonProperty("principal")]
        public string Principal { get; }
    }

    /// <summary>
    /// Unlike CommandSession, the principal and resource here are structured objects rather than
    /// plain strings.
    /// </summary>
    public class CommandSessionRequest {
        public CommandSessionRequest(string device, TypedPrincipal principal, RequestResource resource) {
            Device = device;
            Principal = principal;
            Resource = resource;
        }

        [JsonProperty("device")]
        public string Device { get; }
        
        [JsonProperty("principal")]
        public TypedPrincipal Principal { get; }
        
        [JsonProperty("resource")]
        public RequestResource Resource { get; }
    }
}
