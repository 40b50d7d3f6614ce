/*
 * Tracks pending tasks by string id, so a reply arriving later can complete, fail or cancel the
 * task created for it. CreateTask registers an ExpiringTaskCompletionSource and returns its task
 * wrapped in WithTimeout, so the caller sees a TimeoutException if nothing arrives in time.
 * Complete, CompleteExceptionally and Cancel each remove the entry from the dictionary under the
 * lock before settling it. Expired entries are purged by a ten-second timer when eager is set, and
 * otherwise at the start of every CreateTask.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace CalvaRia.Framework {
    public class ExpiringTaskManager<TResult> : ITaskCompletionManager<TResult> {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        private readonly Timer timer;
        private readonly bool eager;
        private readonly Dictionary<string, ExpiringTaskCompletionSource<TResult>> managedTasks = new Dictionary<string, ExpiringTaskCompletionSource<TResult>>();
        private readonly object locker = new object();

        public ExpiringTaskManager(TimeSpan defaultTimeout, bool eager = false) {
            DefaultTimeout = defaultTimeout;
            this.eager = eager;

            if (eager) {
                // Eager mode scavenges every ten seconds on a timer thread, taking the same lock
                // as every other caller.
                timer = new Timer(Scavenge, null, 10000, 10000);    // 10 seconds
            }
        }
        protected TimeSpan DefaultTimeout { get; }

        public Task<TResult> CreateTask(string taskId) => CreateTask(taskId, DefaultTimeout);

        public Task<TResult> CreateTask(string taskId, TimeSpan timeout) {
            lock (locker) {
                // Without the timer, expired ids are purged only here, which also frees an id
                // whose earlier task expired for reuse.
                if (!eager) {
                    Scavenge();
                }

                // A live id cannot be registered twice; this throws and leaves the existing task
                // untouched.
                if (managedTasks.ContainsKey(taskId)) {
                    throw new InvalidOperationException("Task is already allocated: " + taskId);
                }

                ExpiringTaskCompletionSource<TResult> taskCompletionSource =
                    new ExpiringTaskCompletionSource<TResult>(timeout);

                managedTasks.Add(taskId, taskCompletionSource);

                // The caller gets the wrapper, not the completion source's own task. Once the
                // timeout passes, the wrapper throws TimeoutException even if a result is set
                // later. A late Complete for an entry not yet scavenged only settles the inner
                // task.
                return taskCompletionSource.Task.WithTimeout(timeout);
            }
        }

        public bool Contains(string taskId) {
            lock (locker) {
                return managedTasks.ContainsKey(taskId);
            }
        }

        public void Complete(string taskId, TResult result) {
            ExpiringTaskCompletionSource<TResult> taskCompletionSource = ProcessManagedTask(taskId);

            if (taskCompletionSource != null && !taskCompletionSource.TrySetResult(result)) {
                Log.Debug("Failed to complete task: " + taskId);
            }
        }

        public void CompleteExceptionally(string taskId, Exception e) {
            ExpiringTaskCompletionSource<TResult> taskCompletionSource = ProcessManagedTask(taskId);

            if (taskCompletionSource != null && !taskCompletionSource.TrySetException(e)) {
                Log.Debug("Failed to complete exceptionally task: " + taskId);
            }
        }

        public void Cancel(string taskId) {
            ExpiringTaskCompletionSource<TResult> taskCompletionSource = ProcessManagedTask(taskId);

            if (taskCompletionSource != null && !taskCompletionSource.TrySetCanceled()) {
                Log.Debug("Failed to cancel task: " + taskId);
            }
        }

        public void Timeout(string taskId) => CompleteExceptionally(taskId, new TimeoutException());

        /// <summary>
        /// Removing the entry before settling it means each id is settled at most once. A second
        /// call, or an unknown or already scavenged id, returns null and is only logged at debug
        /// level.
        /// </summary>
        private ExpiringTaskCompletionSource<TResult> ProcessManagedTask(string taskId) {
            lock (locker) {
                ExpiringTaskCompletionSource<TResult> taskCompletionSource = managedTasks.Get(taskId);

                if (taskCompletionSource != null) {
                    managedTasks.Remove(taskId);
                } else {
                    Log.Debug("Failed to process task: " + taskId);
                }

                return taskCompletionSource;
            }
        }

        /// <summary>
        /// Scavenged entries are dropped without being settled; their callers still fail through
        /// the WithTimeout wrapper.
        /// </summary>
        private void Scavenge(Object state = null) {
            lock (locker) {
                foreach (KeyValuePair<string, ExpiringTaskCompletionSource<TResult>> kv in
                    managedTasks.Where(kv => kv.Value.IsExpired).ToList()) {
                    Log.Debug("Removing expired task: " + kv.Key);

                    managedTasks.Remove(kv.Key);
                }
            }
        }
    }
}
