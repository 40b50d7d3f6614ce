/*
 * Keeps the last windowSize heartbeat responses (ten by default) in a queue and averages their
 * Latency values; every member locks the queue. Add evicts the oldest response once the window is
 * full. It also records the newest response's LocalReceivedTimestamp, which LastHeardFrom turns
 * into a DateTime by counting milliseconds from the Unix epoch. Calculate returns an empty Latency
 * when nothing has been added.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalvaRia.Endpoint {
    internal class LatencyCalculator {
        private readonly Queue<HeartbeatResponse> queue = new Queue<HeartbeatResponse>();
        
        private readonly int windowSize;

        private long lastHeardFromMillis;

        public LatencyCalculator(int windowSize = 10) {
            this.windowSize = windowSize;
        }
        
        public DateTime LastHeardFrom {
            get {
                DateTime epoch;
                lock (queue) {
                    epoch = new DateTime(1970, 1, 1);
                    epoch = epoch.AddMilliseconds(lastHeardFromMillis);
                }

                return epoch;
            }
        }

        public void Add(HeartbeatResponse heartbeatResponse) {
            lock (queue) {
                if (queue.Count >= windowSize) {
                    queue.Dequeue();
                }

                lastHeardFromMillis = heartbeatResponse.LocalReceivedTimestamp;
                queue.Enqueue(heartbeatResponse);
            }
        }
        
        public Latency Calculate() {
            lock (queue) {
                if (queue.Count == 0) {
                    return new Latency();
                }

                // The cast truncates the average; for example, latencies of 10 and 11 give 10.
                return new Latency((int) queue.ToArray().Average(r => r.Latency), queue.Count, LastHeardFrom);
            }
        }
    }
}
