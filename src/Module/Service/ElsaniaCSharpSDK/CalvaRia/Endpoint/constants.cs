/*
 * Format strings for the endpoint broker destination and user queue, built from the STOMP topic
 * prefixes plus "/ep"; the {0} placeholder is filled by string.Format.
 */
using CalvaRia.Stomp;

namespace CalvaRia.Endpoint
{
    public class Constants
    {
        private static readonly string EPPath = "/ep";
        public static readonly string EPDestination = Topics.BrokerPrefix + EPPath + "/{0}";
        public static readonly string EPUserQueue = Topics.UserQueuePrefix + EPPath + "/{0}";
    }
}
