/*
 * Holds a host name, optional port and TLS flag, and builds the websocket and OAuth token URLs
 * from them, choosing wss and https when SecureSocket is set.
 */
namespace CalvaRia.Services
{
    public readonly struct ServiceHostInfo
    {
        private readonly int port;

        public string Hostname { get; }

        public string Port => port > 0 ? $":{port}" : "";

        public bool SecureSocket { get; }

        public string HttpProtocol => SecureSocket ? "https" : "http";

        public string WSProtocol => SecureSocket ? "wss" : "ws";

        public ServiceHostInfo(string hostname, int port = 0, bool secureSocket = true)
        {
            Hostname = hostname;
            this.port = port;
            SecureSocket = secureSocket;
        }

        public string GetWebsocketUrl()
        {
            return $"{WSProtocol}://{Hostname}{Port}/msb";
        }

        public string GetOAuthServiceUrl()
        {
            return $"{HttpProtocol}://{Hostname}{Port}/oauth/token"; 
        }
    }
}
