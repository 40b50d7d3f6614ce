using System;

namespace CalvaRia.Security
{
    /// <summary>
    /// OAuth access token class
    /// </summary>
    public sealed class AccessToken
    {
        private readonly OAuthToken _token;

        /// <summary>
        /// Create access token
        /// </summary>
        /// <param name="token">OAuth token</param>
        public AccessToken(OAuthToken token)
        {
            // Issued is the local time this object was created, not the server's issue time.
            // Expiry (IsExpired) is counted from here, once at least ExpiresIn seconds have
            // passed.
            Issued = DateTime.UtcNow;
            _token = token;
        }
        
        /// <summary>
        /// Time issued
        /// </summary>
        public DateTime Issued { get; }
        
        /// <summary>
        /// Token expires in
        /// </summary>
        public int ExpiresIn => _token.ExpiresIn;
        
        /// <summary>
        /// Whether token is expired
        /// </summary>
        public bool IsExpired => (DateTime.UtcNow - Issued).TotalSeconds >= ExpiresIn;
        
        /// <summary>
        /// Token scope
        /// </summary>
        public string Scope => _token.Scope;
        
        /// <summary>
        /// Raw access token
        /// </summary>
        public string Token => _token.AccessToken;

        /// <summary>
        /// Whether this token is expired by a given percentage
        /// </summary>
        /// <param name="bufferPercent">expiration percentage [0.0,1.0]</param>
        /// <returns>true if now is at or after the buffer percent of expiration</returns>
        public bool IsExpiredBy(float bufferPercent)
        {
            // Accepts only (0, 1]. Settings builds this from an integer percent, for example 60
            // becomes 0.6.
            if (bufferPercent <= 0.0 || bufferPercent > 1.0)
                throw new InvalidOperationException($"Invalid buffer percentage: {bufferPercent}");
            // For example, with ExpiresIn 120 and 80 s elapsed, 80 / 120 ≈ 0.67 > 0.6, so this
            // returns true.
            return (DateTime.UtcNow - Issued).TotalSeconds / ExpiresIn > bufferPercent;
        }

        public override string ToString()
        {
            return $"issued: {Issued}, expires in: {ExpiresIn}, scope: {Scope}";
        }
    }
}
