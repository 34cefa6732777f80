/*
 * Subscribes to Api.ProcessQueueChanged, recounts after each change and completes its Task when
 * the count reaches zero. Start returns null instead of a waiter when the count is already zero,
 * so callers must check for null before awaiting Task.
 */
using System;
using System.Threading.Tasks;

namespace EvsaLio
{
    /// <summary>
    /// Waits until the request queue (or one priority of it) is empty, calling onUpdate at once and on
    /// every change of the queue. Its Task fails when Cancel is called first.
    /// </summary>
    public class RequestQueueWaiter
    {
        readonly Func<int> _count;
        readonly Action<RequestQueueWaiter> _onUpdate;
        readonly TaskCompletionSource<bool> _taskCompletionSource = new TaskCompletionSource<bool>();

        public Task Task => _taskCompletionSource.Task;

        RequestQueueWaiter(Func<int> count, Action<RequestQueueWaiter> onUpdate)
        {
            _count = count;
            _onUpdate = onUpdate;
        }

        public static RequestQueueWaiter WaitUntilEmpty(Action<RequestQueueWaiter> onUpdate)
        {
            return Start(() => Api.RequestQueue.Count, onUpdate);
        }

        public static RequestQueueWaiter WaitUntilPriorityEmpty(int priority, Action<RequestQueueWaiter> onUpdate)
        {
            return Start(() => Api.RequestQueue.GetCountWithPriority(priority), onUpdate);
        }

        /// <summary>
        /// onUpdate runs once synchronously after subscribing and before the waiter is returned to
        /// the caller.
        /// </summary>
        static RequestQueueWaiter Start(Func<int> count, Action<RequestQueueWaiter> onUpdate)
        {
            if (count() == 0)
                return null;

            var waiter = new RequestQueueWaiter(count, onUpdate);
            Api.ProcessQueueChanged += waiter.HandleApiProcessQueueChanged;
            onUpdate(waiter);
            return waiter;
        }

        public void Cancel()
        {
            Api.ProcessQueueChanged -= HandleApiProcessQueueChanged;
            // TrySetCanceled does not throw when the task has already completed.
            _taskCompletionSource.TrySetCanceled();
        }

        Task HandleApiProcessQueueChanged()
        {
            // onUpdate runs before the count check, so the last call sees the empty queue. The
            // handler then unsubscribes and completes the task.
            _onUpdate(this);
            if (_count() == 0)
            {
                Api.ProcessQueueChanged -= HandleApiProcessQueueChanged;
                _taskCompletionSource.TrySetResult(true);
            }
            return Task.FromResult(true);
        }
    }
}
