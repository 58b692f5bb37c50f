/*
 * A bounded producer-consumer queue: producers add items from any thread, and one consumer thread
 * of the given name and priority hands them to onDequeued in the order they came.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class PCQueue<T> : IDisposable
    {
        /// <summary>
        /// Also the lock that producers and the consumer wait and pulse on.
        /// </summary>
        private readonly Queue<T> _items = new Queue<T>();
        private readonly int _max;
        private bool _disposed = false;

        public PCQueue(string name, ThreadPriority priority, int max)
        {
            _max = max;
            Thread consumer = new Thread(Consume)
            {
                Name = name,
                Priority = priority,
                IsBackground = true
            };
            consumer.Start();
        }

        public Action<T> onDequeued { get; set; }

        /// <summary>
        /// Returns false, and keeps nothing, when max items are already waiting or the queue is
        /// disposed.
        /// </summary>
        public bool TryEnqueue(T item)
        {
            lock (_items)
            {
                if (_disposed || _items.Count >= _max) return false;
                _items.Enqueue(item);
                Monitor.Pulse(_items);
                return true;
            }
        }

        public void Clear()
        {
            lock (_items)
                _items.Clear();
        }

        public void Dispose()
        {
            lock (_items)
            {
                _disposed = true;
                _items.Clear();
                Monitor.PulseAll(_items);
            }
        }

        private void Consume()
        {
            while (true)
            {
                T item;
                lock (_items)
                {
                    while (_items.Count == 0 && !_disposed)
                        Monitor.Wait(_items);
                    if (_disposed) return;
                    item = _items.Dequeue();
                }
                Action<T> handler = onDequeued;
                if (handler != null) handler(item);
            }
        }
    }
}
