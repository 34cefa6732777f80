/*
 * A priority queue whose Dequeue and Peek return tasks, guarded by one lock. Items sit in a linked
 * list kept sorted by priority, and each item's priority is stored in a dictionary keyed by the
 * item. While the list is empty, Dequeue and Peek park their completion sources, and the next
 * Enqueue hands its item to them instead of, or as well as, storing it. ToJson and FromJson save
 * and restore the contents grouped by priority.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace EvsaLio
{
    public class AsyncPriorityQueue<T> : IEnumerable<T>
    {
        /// <summary>
        /// When true, smaller numbers come out first; by default larger numbers do.
        /// </summary>
        private readonly bool _lowerIsHigherPriority;

        private readonly LinkedList<T> _linkedList;

        public int Count
        {
            get
            {
                lock (_lock)
                    return _linkedList.Count;
            }
        }

        /// <summary>
        /// Holds one entry per distinct item, so a repeated Enqueue of an equal item overwrites the
        /// priority that both copies share.
        /// </summary>
        private readonly Dictionary<T, int> _priorityDictionary = new Dictionary<T, int>();

        /// <summary>
        /// Pending Dequeue and Peek requests, in arrival order, waiting for the next Enqueue.
        /// </summary>
        private readonly Queue<ActionQueueItem> _actionQueueItemQueue = new Queue<ActionQueueItem>();

        private readonly object _lock = new object();

        public AsyncPriorityQueue(bool lowerIsHigherPriority = false)
        {
            _lowerIsHigherPriority = lowerIsHigherPriority;
            _linkedList = new LinkedList<T>();
        }

        public void Clear()
        {
            lock (_lock)
            {
                _priorityDictionary.Clear();
                _linkedList.Clear();
            }
        }

        public Task<T> Dequeue()
        {
            lock (_lock)
            {
                var tcs = new TaskCompletionSource<T>();

                if (_linkedList.Count > 0)
                {
                    var item = _linkedList.First.Value;
                    // Remove drops the first matching node and, if no equal copy remains, its
                    // priority entry.
                    Remove(item);
                    tcs.SetResult(item);
                }
                else
                {
                    _actionQueueItemQueue.Enqueue(new ActionQueueItem {TaskCompletionSource = tcs, IsDequeue = true});
                }

                return tcs.Task;
            }
        }

        public void Enqueue(T item, int priority)
        {
            lock (_lock)
            {
                // If requests are waiting, peeks get the item and the first non-peek request
                // consumes it; the item goes into the list only when no such request was found.
                if (_actionQueueItemQueue.Count > 0 && FlushActionQueueItemQueue(item))
                    return;

                _priorityDictionary[item] = priority;
                // Scans from the tail for the first node whose priority ranks at least as high, so
                // equal priorities stay first in, first out. With the defaults, [5,3,3] plus 4
                // skips both 3s and lands after 5, giving [5,4,3,3]; plus 9 finds no such node and
                // goes first.
                for (var current = _linkedList.Last; current != null; current = current.Previous)
                {
                    var currentPriority = _priorityDictionary[current.Value];
                    if (!_lowerIsHigherPriority && currentPriority >= priority)
                    {
                        _linkedList.AddAfter(current, item);
                        return;
                    }

                    if (_lowerIsHigherPriority && currentPriority <= priority)
                    {
                        _linkedList.AddAfter(current, item);
                        return;
                    }
                }

                _linkedList.AddFirst(item);
            }
        }

        private bool FlushActionQueueItemQueue(T item)
        {
            var dequeueTaskCompletionSourceQueue = new Queue<TaskCompletionSource<T>>();
            var result = false;

            lock (_lock)
            {
                while (_actionQueueItemQueue.Count > 0)
                {
                    // Process peeks and first dequeue.
                    var actionQueueItem = _actionQueueItemQueue.Dequeue();
                    dequeueTaskCompletionSourceQueue.Enqueue(actionQueueItem.TaskCompletionSource);

                    // Stop processing on first dequeue.
                    if (!actionQueueItem.IsPeek)
                    {
                        // True tells Enqueue the item was consumed and must not be stored.
                        result = true;
                        break;
                    }
                }
            }

            // Complete the collected peeks and dequeue sequentially.
            while (dequeueTaskCompletionSourceQueue.Count > 0)
                dequeueTaskCompletionSourceQueue.Dequeue().SetResult(item);

            return result;
        }

        public void FromJson(string json)
        {
            lock (_lock)
            {
                // Clear keeps pending requests, so Enqueue below can hand loaded items straight to
                // them.
                Clear();

                var jObject = JObject.Parse(json);
                foreach (var property in jObject)
                {
                    var priority = int.Parse(property.Key);
                    var jArray = (JArray) property.Value;
                    foreach (var jToken in jArray)
                    {
                        var token = (JObject) jToken;
                        // __type holds the assembly-qualified name written by ToJson; the check
                        // below rejects types not assignable to T.
                        var type = System.Type.GetType(token.GetValue("__type").ToString());
                        if (!typeof(T).IsAssignableFrom(type))
                            throw new JsonSerializationException("Queued item's type is not a " + typeof(T).Name + ".");
                        var item = (T) JsonConvert.DeserializeObject(token.ToString(), type);
                        _priorityDictionary[item] = priority;
                        // Enqueue re-sorts the items; each priority's array keeps list order and
                        // equal priorities append at the end, so the saved order comes back.
                        Enqueue(item, priority);
                    }
                }
            }
        }

        public int GetCountWithPriority(int priority)
        {
            var count = 0;
            // Counts dictionary entries, so an item stored more than once counts once.
            lock (_lock)
                foreach (var item in _priorityDictionary)
                    if (item.Value == priority)
                        count++;

            return count;
        }

        public IEnumerator<T> GetEnumerator()
        {
            // Copies the list under the lock, so the enumeration is a snapshot unaffected by later
            // changes.
            lock (_lock)
                return new List<T>(_linkedList).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            lock (_lock)
                return new List<T>(_linkedList).GetEnumerator();
        }

        public int GetPriority(T item)
        {
            lock (_lock)
                return _priorityDictionary[item];
        }

        public void MoveAfter(T item, T target)
        {
            // GetPriority throws KeyNotFoundException when either item is not queued.
            if (GetPriority(item) != GetPriority(target))
                throw new System.Exception("Only items of the same priority can be moved.");

            lock (_lock)
            {
                // Remove before searching for target in order to Ignore item and target incorrectly matching each other.
                var itemNode = _linkedList.Find(item);
                if (itemNode == null)
                    return;
                var previousNode = itemNode.Previous;
                _linkedList.Remove(itemNode);

                // If target is absent, the item returns to its old place after previousNode; if it
                // was first, AddFirst below restores it.
                var targetNode = _linkedList.Find(target) ?? previousNode;
                if (targetNode == null)
                {
                    _linkedList.AddFirst(itemNode);
                    return;
                }

                _linkedList.AddAfter(targetNode, itemNode);
            }
        }

        /// <summary>
        /// Leaves the head in place; on an empty queue the request waits and the next Enqueue
        /// completes it without consuming that item.
        /// </summary>
        public Task<T> Peek()
        {
            lock (_lock)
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
        }

        public bool Remove(T item)
        {
            lock (_lock)
            {
                var removed = _linkedList.Remove(item);
                // Only the first equal node is removed, so the priority entry stays while another
                // copy is still listed.
                if (!_linkedList.Contains(item))
                    _priorityDictionary.Remove(item);
                return removed;
            }
        }

        public string ToJson()
        {
            lock (_lock)
            {
                var jObject = new JObject();
                foreach (var item in _linkedList)
                {
                    // Set __type property.
                    var jObjectItem = JObject.FromObject(item);
                    // __type goes first so FromJson can resolve the concrete type before
                    // deserializing.
                    jObjectItem.AddFirst(new JProperty("__type", item.GetType().AssemblyQualifiedName));

                    // Store item's priority to a JSON object and item as a JToken on a JSON array within that object.
                    var priority = _priorityDictionary[item].ToString();
                    if (!jObject.ContainsKey(priority))
                        jObject[priority] = new JArray();

                    ((JArray) jObject[priority]).Add(jObjectItem);
                }

                return jObject.ToString(Formatting.None);
            }
        }

        private class ActionQueueItem
        {
            public TaskCompletionSource<T> TaskCompletionSource;
            public bool IsDequeue;
            public bool IsPeek;
        }
    }
}
