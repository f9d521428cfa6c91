using System;
using System.Collections.Generic;
using System.Threading;

namespace Lannoto.Common.Core.Collections
{
    /// <summary>
    /// Bounded min-heap between threads. Closing wakes every waiter: adders then throw the close
    /// exception, and removers drain what is left, then get false.
    /// </summary>
    public class BlockingHeap<T> : IDisposable
    {
        private static readonly Exception DefaultClosedException = new ObjectDisposedException(typeof(BlockingHeap<T>).Name, "Heap is closed");
        private readonly T[] data;
        private readonly IComparer<T> comparer;
        private int count;
        private Exception closedException;

        public BlockingHeap(int capacity, IComparer<T> comparer = null)
        {
            if (capacity <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity), "Capacity must be positive");
            }
            data = new T[capacity];
            this.comparer = comparer ?? Comparer<T>.Default;
        }

        public int Capacity => data.Length;

        private bool Closed => closedException != null;

        /// <summary>
        /// The exception the heap was closed with; null while open or when closed without one.
        /// </summary>
        public Exception Error => ReferenceEquals(closedException, DefaultClosedException) ? null : closedException;

        /// <summary>
        /// Waits for room until the deadline, then throws TimeoutException. When the heap is full,
        /// a node smaller than the first one takes the place of the last slot, and the node put
        /// out that way waits for room instead; so the smallest node always gets in. A cancelled
        /// token ends the wait with OperationCanceledException.
        /// </summary>
        public void AddWithPriority(T node, Deadline deadline, CancellationToken cancellationToken = default)
        {
            using (cancellationToken.Register(PulseAll))
            lock (data)
            {
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (Closed)
                    {
                        throw closedException;
                    }
                    if (count < data.Length)
                    {
                        Insert(node);
                        Monitor.PulseAll(data);
                        return;
                    }
                    if (comparer.Compare(node, data[0]) < 0)
                    {
                        T evicted = data[--count];
                        data[count] = default(T);
                        Insert(node);
                        Monitor.PulseAll(data);
                        node = evicted;
                        continue;
                    }
                    if (!Monitor.Wait(data, deadline.RemainingNonNegative))
                    {
                        throw new TimeoutException();
                    }
                }
            }
        }

        /// <summary>
        /// Waits until the first node passes the predicate (none: any node), then takes it;
        /// throws TimeoutException at the deadline. False only when the heap is closed and no
        /// node left passes.
        /// </summary>
        public bool Remove(out T node, Deadline deadline, Func<T, bool> predicate = null)
        {
            lock (data)
            {
                while (true)
                {
                    if (count > 0 && (predicate == null || predicate(data[0])))
                    {
                        node = data[0];
                        RemoveFirst();
                        Monitor.PulseAll(data);
                        return true;
                    }
                    if (Closed)
                    {
                        node = default(T);
                        return false;
                    }
                    if (!Monitor.Wait(data, deadline.RemainingNonNegative))
                    {
                        throw new TimeoutException();
                    }
                }
            }
        }

        /// <summary>
        /// Takes the first node if it passes the predicate (none: any node), without waiting.
        /// </summary>
        public bool TryRemove(out T node, Func<T, bool> predicate = null)
        {
            lock (data)
            {
                if (count > 0 && (predicate == null || predicate(data[0])))
                {
                    node = data[0];
                    RemoveFirst();
                    Monitor.PulseAll(data);
                    return true;
                }
                node = default(T);
                return false;
            }
        }

        /// <summary>
        /// Waits like Remove, but gives false at the deadline as well as when closed and drained,
        /// leaving node as it was; a cancelled token throws OperationCanceledException.
        /// </summary>
        public bool Remove(ref T node, Deadline deadline, CancellationToken cancellationToken, Func<T, bool> predicate = null)
        {
            using (cancellationToken.Register(PulseAll))
            lock (data)
            {
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (TryRemove(out T first, predicate))
                    {
                        node = first;
                        return true;
                    }
                    if (Closed || !Monitor.Wait(data, deadline.RemainingNonNegative))
                    {
                        return false;
                    }
                }
            }
        }

        private void PulseAll()
        {
            lock (data)
            {
                Monitor.PulseAll(data);
            }
        }

        /// <summary>
        /// Closes with the exception, or with none; false when already closed.
        /// </summary>
        public bool Close(Exception exception = null)
        {
            lock (data)
            {
                if (Closed)
                {
                    return false;
                }
                closedException = exception ?? DefaultClosedException;
                Monitor.PulseAll(data);
                return true;
            }
        }

        /// <summary>
        /// Drops every node, then closes.
        /// </summary>
        public bool ClearAndClose(Exception exception = null)
        {
            lock (data)
            {
                Array.Clear(data, 0, count);
                count = 0;
                return Close(exception);
            }
        }

        /// <summary>
        /// Same as ClearAndClose without an exception.
        /// </summary>
        public void Dispose() => ClearAndClose();

        private void Insert(T node)
        {
            // Sift up: larger parents move down until the node's slot is found.
            int index = count++;
            while (index > 0)
            {
                int parent = (index - 1) / 2;
                if (comparer.Compare(node, data[parent]) >= 0)
                {
                    break;
                }
                data[index] = data[parent];
                index = parent;
            }
            data[index] = node;
        }

        private void RemoveFirst()
        {
            // Sift down the last node from the top: it swaps with its smaller child while that
            // child is smaller.
            T last = data[--count];
            data[count] = default(T);
            if (count == 0)
            {
                return;
            }
            int index = 0;
            while (true)
            {
                int child = 2 * index + 1;
                if (child >= count)
                {
                    break;
                }
                if (child + 1 < count && comparer.Compare(data[child + 1], data[child]) < 0)
                {
                    child++;
                }
                if (comparer.Compare(data[child], last) >= 0)
                {
                    break;
                }
                data[index] = data[child];
                index = child;
            }
            data[index] = last;
        }
    }
}
