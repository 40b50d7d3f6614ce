/*
 * Task completion source that records an absolute expiry time in Unix milliseconds when it is
 * created. IsExpired turns true once the current UTC time passes that point; for example, one
 * created at 1000 with a 4-second timeout expires after 5000.
 */
using System;
using System.Threading.Tasks;

namespace CalvaRia.Framework {
    internal class ExpiringTaskCompletionSource<TResult> : TaskCompletionSource<TResult> {
        internal ExpiringTaskCompletionSource(TimeSpan timeout) {
            long currentMillis = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            ExpireTime = currentMillis + Convert.ToInt64(timeout.TotalMilliseconds);
        }

        internal long ExpireTime { get; }

        internal bool IsExpired => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() > ExpireTime;
    }
}
