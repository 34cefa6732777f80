/*
 * A gate that callers await through Task: while Locked is false it is already complete with false,
 * and while it is true each read queues a waiter that completes with true once Locked is set back
 * to false.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace EvsaLio
{
    public class AsyncLock
    {
        private bool _locked;

        private static readonly Task<bool> UnlockedTask = System.Threading.Tasks.Task.FromResult(false);

        private readonly Queue<TaskCompletionSource<bool>> _awaiters = new Queue<TaskCompletionSource<bool>>();

        public AsyncLock(bool locked = false)
        {
            Locked = locked;
        }

        public bool Locked
        {
            get => _locked;
            set
            {
                _locked = value;
                if (_locked)
                    return;

                // Waiters are released in arrival order; setting Locked to true again leaves them
                // queued.
                while (_awaiters.Count > 0)
                    _awaiters.Dequeue().SetResult(true);
            }
        }

        public Task<bool> Task
        {
            get
            {
                if (!_locked)
                    return UnlockedTask;

                var awaiter = new TaskCompletionSource<bool>();
                _awaiters.Enqueue(awaiter);
                return awaiter.Task;
            }
        }
    }
}
