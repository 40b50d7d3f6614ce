using Microsoft.Win32;
using NLog;
using System;
using System.Configuration;

namespace CalvaRia.Services
{
    /// <summary>
    /// The configuration service reads from our application configuration file and the windows registry.
    /// The registry path is required to be set on the first instantiation of this class. Instantiate this
    /// class using dependency injection, setting the singleton to true. The value of the registry path should
    /// be set in the Dependency Injection framework's service registration file.
    /// </summary>
    public class ConfigService
    {
        /// <summary>
        /// Static and overwritten by every instance, so the last constructed ConfigService decides
        /// the path for all.
        /// </summary>
        public static string RegistryPath { get; private set; }

        /// <summary>
        /// Use dependency injection
        /// </summary>
        /// <param name="registryPath"></param>
        public ConfigService(string registryPath)
        {
            // Only null is rejected. An empty path makes Get read appsettings alone.
            if (registryPath == null) {
                throw new ArgumentNullException("Argument 'registryPath' cannot be null on initial instantiation of ConfigService");
            }

            log.Info($"Initializing configuration service with registry path {registryPath}");
            RegistryPath = registryPath;
        }

        public string GetIdentiyServerHostname()
        {
            // UriBuilder accepts a bare host or a full URL. Only Host is kept, so scheme, port and
            // path in the setting are dropped.
            return new UriBuilder(GetString("IdentityServerHost")).Uri.Host;
        }

        public string GetIdentityServerEndpoint()
        {
            // TLS is assumed when IdentityServerTLS is missing or not a boolean.
            return (GetBool("IdentityServerTLS", fallback: true) ? "https" : "http")
                + "://" 
                + GetIdentiyServerHostname();
        }

        public string GetIdentityServerSocket()
        {
            return (GetBool("IdentityServerTLS", fallback: true) ? "wss" : "ws")
                + "://"
                + GetIdentiyServerHostname();
        }

        public string GetAuthTokenEndpoint()
        {
            return GetIdentityServerEndpoint() + "/oauth/token";
        }

        public string GetIdsHealthEndpoint()
        {
            return GetIdentityServerEndpoint() + "/api/info";
        }

        public string GetWebSocketEndpoint()
        {
            return GetIdentityServerSocket() + "/msb";
        }

        public string GetClientId()
        {
            return GetString("ClientId");
        }


        public string GetClientSecret()
        {
            return GetString("Secret");
        }

        public static int GetInt(string key, int fallback)
        {
            // Reads appsettings only, never the registry. Missing, non-numeric and negative values
            // all give fallback.
            if (!int.TryParse(ConfigurationManager.AppSettings[key], out int value)) {
                return fallback;
            }

            if (value < 0) {
                return fallback;
            }

            return value;
        }

        public bool GetBool(string key, bool fallback)
        {
            return bool.TryParse(GetString(key), out var value) ? value : fallback;
        }

        public string GetString(string key)
        {
            // Registry values must be strings; another type, such as a DWORD, fails this cast.
            return (string)Get(key);
        }

        // pulls information from the registry, or from appsettings if the registry key isn't present.
        private object Get(string key)
        {
            if (string.IsNullOrEmpty(RegistryPath)) {
                return ConfigurationManager.AppSettings[key];
            }
            // Registry.GetValue returns null when the key path is missing and the default when
            // only the value name is missing. Both cases end in appsettings.
            return Registry.GetValue(RegistryPath, key, ConfigurationManager.AppSettings[key]) ?? ConfigurationManager.AppSettings[key];
        }

        private static readonly ILogger log = LogManager.GetCurrentClassLogger();
    }
}
