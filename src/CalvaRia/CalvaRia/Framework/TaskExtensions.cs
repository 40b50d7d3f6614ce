/*
 * Adds timeouts to tasks by racing each task against a cancellable delay. If the delay wins, a
 * TimeoutException is thrown and the original task keeps running. Otherwise the timer is cancelled
 * and the task is awaited, so its own result or exception comes through. The generic form reuses
 * this and then reads the already finished result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CalvaRia.Framework {
    public static class TaskExtensions {
        public static async Task WithTimeout(this Task task, TimeSpan timeout) {
            using (CancellationTokenSource timerCancellation = new CancellationTokenSource()) {
                Task timeoutTask = Task.Delay(timeout, timerCancellation.Token);
                if (await Task.WhenAny(task, timeoutTask).ConfigureAwait(false) == timeoutTask) {
                    throw new TimeoutException();
                }

                timerCancellation.Cancel();
                await task.ConfigureAwait(false);
            }
        }

        public static async Task<T> WithTimeout<T>(this Task<T> task, TimeSpan timeout) {
            await ((Task) task).WithTimeout(timeout).ConfigureAwait(false);
            return task.GetAwaiter().GetResult();
        }
    }
}
