/*
 * A first-in, first-out queue with the same task-based Dequeue and Peek as AsyncPriorityQueue, but
 * without any locking. Requests made while it is empty are parked in arrival order and completed
 * by the next Enqueue.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace EvsaLio
{
    public class AsyncQueue<T> : IEnumerable<T>
    {
        private readonly LinkedList<T> _linkedList;

        public int Count => _linkedList.Count;

        private readonly Queue<ActionQueueItem> _actionQueueItemQueue = new Queue<ActionQueueItem>();

        public AsyncQueue()
        {
            _linkedList = new LinkedList<T>();
        }

        public AsyncQueue(IEnumerable<T> collection)
        {
            _linkedList = new LinkedList<T>(collection);
        }

        public void Clear()
        {
            _linkedList.Clear();
        }

        public Task<T> Dequeue()
        {
            var tcs = new TaskCompletionSource<T>();

            if (_linkedList.Count > 0)
            {
                var item = _linkedList.First.Value;
                _linkedList.RemoveFirst();
                tcs.SetResult(item);
            }
            else
            {
                _actionQueueItemQueue.Enqueue(new ActionQueueItem {TaskCompletionSource = tcs, IsDequeue = true});
            }

            return tcs.Task;
        }

        public void Enqueue(T item)
        {
            // Hands the item to parked requests in arrival order: each peek gets it and the loop
            // continues, while the first dequeue gets it and ends the call so the item is not
            // stored. Example: requests [Peek, Peek, Dequeue, Peek] leave the last Peek waiting.
            while (_actionQueueItemQueue.Count > 0)
            {
                var actionQueueItem = _actionQueueItemQueue.Dequeue();
                actionQueueItem.TaskCompletionSource.SetResult(item);
                if (actionQueueItem.IsDequeue)
                    return;
            }

            _linkedList.AddLast(item);
        }

        public Task<T> Peek()
        {
            var tcs = new TaskCompletionSource<T>();

            if (_linkedList.Count > 0)
            {
                tcs.SetResult(_linkedList.First.Value);
            }
            else
            {
                _actionQueueItemQueue.Enqueue(new ActionQueueItem {TaskCompletionSource = tcs, IsPeek = true});
            }

            return tcs.Task;
        }

        public bool Remove(T item)
        {
            // Removes only the first equal item; parked requests are untouched.
            return _linkedList.Remove(item);
        }

        public IEnumerator<T> GetEnumerator()
        {
            // Returns the live list's enumerator, so changing the queue during enumeration makes
            // LinkedList throw InvalidOperationException.
            return _linkedList.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _linkedList.GetEnumerator();
        }

        private class ActionQueueItem
        {
            public TaskCompletionSource<T> TaskCompletionSource;
            public bool IsDequeue;
            public bool IsPeek;
        }
    }
}
