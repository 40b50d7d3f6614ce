namespace CalvaRia.Security
{
    /// <summary>
    /// OAuth configuration settings container
    /// </summary>
    public readonly struct Settings
    {
        /// <summary>
        /// OAuth token settings
        /// </summary>
        /// <param name="webRequestTimeoutMs">Web request timeout in milliseconds</param>
        /// <param name="initialRetryDelayMs">Non-blocking retry delay</param>
        /// <param name="firstTokenRequestDelayMs">Background token request delay</param>
        /// <param name="backgroundTokenRequestDelayMs">Background push token request delay</param>
        /// <param name="tokenBufferPercentage">Percent of Platform Token lifetime to refresh</param>
        public Settings(int webRequestTimeoutMs,
            int initialRetryDelayMs,
            int firstTokenRequestDelayMs,
            int backgroundTokenRequestDelayMs,
            int tokenBufferPercentage)
        {
            // Every value except the percentage is in milliseconds.
            WebRequestTimeoutMs = webRequestTimeoutMs;
            InitialRetryDelayMs = initialRetryDelayMs;
            FirstTokenRequestDelayMs = firstTokenRequestDelayMs;
            BackgroundTokenRequestDelayMs = backgroundTokenRequestDelayMs;
            // The percentage is stored as a fraction, so 60 becomes 0.6. AccessToken.IsExpiredBy
            // accepts only (0, 1], so the argument must be between 1 and 100. default(Settings)
            // leaves this at 0, and any call that reaches IsExpiredBy then throws.
            TokenBufferPercentage = tokenBufferPercentage / 100f;
        }

        /// <summary>
        /// Default OAuth settings
        /// </summary>
        public static Settings Default { get; } = new Settings(
            5000,
            3000,
            300000,
            3600000,
            60
        );
        
        /// <summary>
        /// WebRequest timeout for HTTP requests to the OAuth service.
        /// 
        /// Default: 5s=5000ms
        /// 
        /// Related to OAuth service QOS
        /// </summary>
        public int WebRequestTimeoutMs { get; }

        /// <summary>
        /// Waiting period between attempts when the SDK fails to obtain an OAuth token.
        /// In the event of a Platform issue, the SDK will begin attempting to obtain tokens 
        /// at this interval.
        /// 
        /// Default: 3,000ms (3s)
        /// </summary>
        public int InitialRetryDelayMs { get; }

        /// <summary>
        /// Waiting period between attempts when the SDK fails to obtain an OAuth token on initialization.
        /// This delay allows the SDK to initialize as quickly as possible, but handle non-blocking
        /// catastrophic failure by trying again shortly after. Additionally, the background token
        /// refresh timer handles longer term retires.
        /// 
        /// Default: 300,000ms (300s, 5 minutes)
        /// </summary>
        public int FirstTokenRequestDelayMs { get; }

        /// <summary>
        /// The time in milliseconds between refreshing of OAuth tokens. This delay is the 
        /// time between when the SDK will attempt to refresh a valid, but nearing expiry OAuth token 
        /// as a background task
        /// 
        /// Default: 3,600,000ms (3600s, 1 hour)
        /// </summary>
        public int BackgroundTokenRequestDelayMs { get; }

        /// <summary>
        /// when an OAuth token lifetime is at least this value, a background refresh of the token will be attempted
        /// as a percent of the loaded token's lifetime. For example, a value of 60 would result in a refresh after
        /// 60% of the token's life. A token has a life of 2 minutes, a background refresh would be attempted after 72s
        /// if one is requested.
        /// </summary>
        public float TokenBufferPercentage { get; }
    }
}
