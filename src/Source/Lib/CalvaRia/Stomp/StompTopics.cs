/*
 * Destinations are joined from prefixes, e.g. CADestination is /broker/ca, CAUserQueue is
 * /user/queue/ca, HealthDestination is /broker/ca/health and CAConfigUserQueue is
 * /user/queue/ca/config.
 */
namespace CalvaRia.Stomp
{
    public static class Topics
    {
        public static readonly string UserPrefix = "/user";
        public static readonly string BrokerPrefix = "/broker";
        public static readonly string QueuePrefix = "/queue";
        /// <summary>
        /// Static fields initialize in textual order, so each combined value must come after the
        /// fields it uses.
        /// </summary>
        public static readonly string UserQueuePrefix = UserPrefix + QueuePrefix;
        private static readonly string CAPath = "/ca";
        public static readonly string CADestination = BrokerPrefix + CAPath;
        public static readonly string CAUserQueue  = UserQueuePrefix + CAPath;
        private static readonly string HealthPath = CAPath + "/health";
        public static readonly string HealthDestination = BrokerPrefix + HealthPath;
        private static readonly string ConfigPath = "/config";
        public static readonly string CAConfigUserQueue = CAUserQueue + ConfigPath;
    }
}
