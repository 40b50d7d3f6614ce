/*
 * Tracks pending tasks by string id. CreateTask hands out a task, optionally with a timeout, and
 * that task is finished later by Complete, CompleteExceptionally, Cancel or Timeout with the same
 * id.
 */
using System;
using System.Threading.Tasks;

namespace CalvaRia.Framework {
    public interface ITaskCompletionManager<TResult> {
        Task<TResult> CreateTask(string taskId);

        Task<TResult> CreateTask(string taskId, TimeSpan timeout);

        bool Contains(string taskId);

        void Complete(string taskId, TResult result);

        void CompleteExceptionally(string taskId, Exception e);

        void Cancel(string taskId);

        void Timeout(string taskId);
    }
}
