/*
 * Immutable latency summary holding average milliseconds, sample count and last-heard time; the
 * parameterless constructor means no samples, using zero and DateTime.MinValue.
 */
using System;

namespace CalvaRia.Endpoint {
    public class Latency {
        public Latency() {
            AverageMillis = 0;
            Points = 0;
            LastHeardFrom = DateTime.MinValue;
        }
        
        public Latency(int averageMillis, int points, DateTime lastHeardFrom) {
            AverageMillis = averageMillis;
            Points = points;
            LastHeardFrom = lastHeardFrom;
        }

        public int AverageMillis { get; }
        
        public int Points { get; }

        public DateTime LastHeardFrom { get; }
    }
}
