/*
 * Hands out one shared EndpointController per service hostname. Each controller is created on the
 * first request and reused afterwards from a static dictionary guarded by a lock.
 */
using System.Collections.Generic;
using CalvaRia.Framework;
using CalvaRia.Security;
using CalvaRia.Services;

namespace CalvaRia.Endpoint {
    public sealed class EndpointControllerFactory {
        private static readonly Dictionary<string, IEndpointController> controllers = new Dictionary<string, IEndpointController>();
        
        public static IEndpointController CreateController(ITokenManager tokenManager, IClientCredential credential, 
            ServiceHostInfo serviceHost, string endpointId = "") {
            lock (controllers) {
                IEndpointController endpointController = controllers.Get(serviceHost.Hostname);

                // Later calls for a known hostname return the cached controller and ignore their
                // token manager, credential and endpoint id arguments.
                if (endpointController == null) {
                    endpointController = new EndpointController(tokenManager, credential, serviceHost, endpointId);
                    controllers.Add(serviceHost.Hostname, endpointController);
                }

                return endpointController;
            }
        }
    }
}
