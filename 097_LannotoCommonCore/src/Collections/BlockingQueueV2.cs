using System;
using System.Collections.Generic;
using System.Threading;

namespace Lannoto.Common.Core.Collections
{
    /// <summary>
    /// Bounded FIFO queue between threads. Closing wakes every waiter: producers then throw the
    /// close exception, and consumers drain what is left, then get false.
    /// </summary>
    public class BlockingQueueV2<T>
    {
        private static readonly Exception DefaultClosedException = new ObjectDisposedException(typeof(BlockingQueueV2<T>).Name, "Queue is closed");
        private readonly int capacity;
        private readonly Queue<T> queue;
        private Exception closedException;

        public BlockingQueueV2(int initialCapacity)
        {
            if (initialCapacity <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(initialCapacity), "Capacity must be positive");
            }
            capacity = initialCapacity;
            queue = new Queue<T>(initialCapacity);
        }

        private bool Closed => closedException != null;

        /// <summary>
        /// The exception the queue was closed with; null while open or when closed without one.
        /// </summary>
        public Exception Error => ReferenceEquals(closedException, DefaultClosedException) ? null : closedException;

        /// <summary>
        /// Waits for room until the deadline, then throws TimeoutException.
        /// </summary>
        public void Enqueue(T item, Deadline deadline)
        {
            lock (queue)
            {
                while (queue.Count >= capacity && !Closed)
                {
                    if (!Monitor.Wait(queue, deadline.RemainingNonNegative))
                    {
                        throw new TimeoutException();
                    }
                }
                ForceEnqueue(item);
            }
        }

        /// <summary>
        /// Adds without waiting, even past the capacity.
        /// </summary>
        public void ForceEnqueue(T item)
        {
            lock (queue)
            {
                if (Closed)
                {
                    throw closedException;
                }
                queue.Enqueue(item);
                Monitor.PulseAll(queue);
            }
        }

        /// <summary>
        /// Waits for an item until the deadline (none: no limit), then throws TimeoutException.
        /// False only when the queue is closed and empty.
        /// </summary>
        public bool Dequeue(out T item, Deadline deadline = null)
        {
            deadline = deadline ?? Deadline.Infinite;
            lock (queue)
            {
                while (queue.Count == 0 && !Closed)
                {
                    if (!Monitor.Wait(queue, deadline.RemainingNonNegative))
                    {
                        throw new TimeoutException();
                    }
                }
                if (queue.Count == 0)
                {
                    item = default(T);
                    return false;
                }
                item = queue.Dequeue();
                Monitor.PulseAll(queue);
                return true;
            }
        }

        /// <summary>
        /// Closes with the exception, or with none; false when already closed.
        /// </summary>
        public bool Close(Exception exception = null)
        {
            lock (queue)
            {
                if (Closed)
                {
                    return false;
                }
                closedException = exception ?? DefaultClosedException;
                Monitor.PulseAll(queue);
                return true;
            }
        }

        /// <summary>
        /// Drops every queued item, then closes.
        /// </summary>
        public bool ClearAndClose(Exception exception = null)
        {
            lock (queue)
            {
                queue.Clear();
                return Close(exception);
            }
        }
    }
}
