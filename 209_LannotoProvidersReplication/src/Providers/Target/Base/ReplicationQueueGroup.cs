/*
 * Runs a set of bounded producer/consumer queues of replication blocks that share one memory
 * budget. Each queue made by CreateQueue joins the group, and the group recomputes Quota as
 * MaxQueueSize divided by the member count. Producers call EnqueueBlock or EnqueueBlocks, which
 * charge each block's data length against the queue's Allocated counter and wait while the queue
 * is non-empty and at or over Quota. Consumers call DequeueBlock, which waits for items and
 * releases their charge. A fileId of 0 enqueues one null end marker, after which enqueues are
 * ignored. Disposing a queue removes it from the group and spreads the quota again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Lannoto.Contracts.Data.Replication;
// ReSharper disable InconsistentlySynchronizedField

namespace Lannoto.Providers.Replication.Providers.Target.Base
{
    internal class ReplicationQueueGroup : IDisposable
    {
        /// <summary>
        /// 32 MiB, which is 33,554,432 bytes; the MaxQueueSize setter rejects anything smaller,
        /// including the value passed to the constructor.
        /// </summary>
        private const long MinimumQueueSize = 32L * 1024 * 1024;

        public long MaxQueueSize
        {
            get { return maxQueueSize; }
            private set
            {
                if (value < MinimumQueueSize) throw new ArgumentOutOfRangeException("value");
                maxQueueSize = value;
            }
        }

        internal ReplicationQueueGroup(long maxQueueSize)
        {
            queues = new HashSet<ReplicationQueue>();
            this.MaxQueueSize = maxQueueSize;
        }

        #region Queue Group

        private readonly HashSet<ReplicationQueue> queues;
        private long maxQueueSize;
        private bool disposed;

        /// <summary>
        /// Per-queue byte budget, read and written with Interlocked; any access after the group is
        /// disposed throws.
        /// </summary>
        public long Quota
        {
            get
            {
                if (disposed) throw new ObjectDisposedException("ReplicationQueueGroup");
                return Interlocked.Read(ref quota);
            }
            private set
            {
                if (disposed) throw new ObjectDisposedException("ReplicationQueueGroup");
                Interlocked.Exchange(ref quota, value);
            }
        }

        private long quota;

        public ReplicationQueue CreateQueue()
        {
            lock (this)
            {
                if (disposed) throw new ObjectDisposedException("ReplicationQueueGroup");

                var queue = new ReplicationQueue();
                queues.Add(queue);
                // Example: with a MaxQueueSize of 67,108,864 and three queues, each queue gets
                // 22,369,621 bytes; the floor of 1 keeps the quota positive.
                Quota = Math.Max(MaxQueueSize / queues.Count, 1);
                // Group can be assigned only once, so the new queue stays bound to this group.
                queue.Group = this;
                Monitor.PulseAll(this);
                return queue;
            }
        }

        /// <summary>
        /// Called from ReplicationQueue.Dispose. Locks are taken group first, then queue. A queue
        /// that is not a member is ignored, so a second removal has no effect.
        /// </summary>
        internal void RemoveQueue(ReplicationQueue queue)
        {
            lock (this)
            {
                if (disposed) throw new ObjectDisposedException("ReplicationQueueGroup");
                lock (queue)
                {
                    if (!this.queues.Contains(queue)) return;

                    Monitor.PulseAll(this);
                    // Wakes threads blocked in Allocate or DequeueBlock on this queue so they can
                    // see its disposed flag, which Dispose sets before calling here.
                    Monitor.PulseAll(queue);

                    this.queues.Remove(queue);

                    // Once the last queue leaves, the quota goes back to the whole MaxQueueSize.
                    this.Quota = queues.Count == 0 ? this.MaxQueueSize : Math.Max(this.MaxQueueSize / queues.Count, 1);
                }
            }
        }

        public void Dispose()
        {
            lock (this)
            {
                // A copy is iterated because each queue's Dispose calls RemoveQueue, which removes
                // it from the set. The monitor is re-entrant, and disposed is set only after the
                // loop, so those RemoveQueue calls do not throw.
                foreach (var i in queues.ToArray()) i.Dispose();
                Monitor.PulseAll(this);
                disposed = true;
            }
        }

        #endregion

        internal sealed class ReplicationQueue : IDisposable
        {
            internal ReplicationQueueGroup Group
            {
                get { return _group; }
                set
                {
                    if (value == null) throw new ArgumentNullException("value");
                    if (_group != null) throw new NotSupportedException();
                    _group = value;
                }
            }

            private ReplicationQueueGroup _group;
            private const int zeroBlockHeuristicLength = 4096;
            private readonly Queue<Tuple<ulong, ReplicationBlockDetails>> queue = new Queue<Tuple<ulong, ReplicationBlockDetails>>();

            public bool Empty { get { return queue.Count == 0; } }

            private volatile bool disposed;
            /// <summary>
            /// Bytes currently charged for items in this queue; changed by compare-and-swap loops.
            /// </summary>
            public long Allocated;

            /// <summary>
            /// Set once the end marker is queued; from then on no more blocks are accepted.
            /// </summary>
            private bool lastAdded;

            /// <summary>
            /// Called while the queue lock is held. Monitor.Wait releases that lock so a consumer
            /// can dequeue. An empty queue always accepts, so a batch larger than the quota can
            /// still enter. After disposal it returns without charging.
            /// </summary>
            private void Allocate(long len)
            {
                while (true)
                {
                    if (disposed) return;
                    var quota = Group.Quota;
                    var origAllocated = Interlocked.Read(ref Allocated);
                    if (queue.Count > 0 && origAllocated >= quota)
                    {
                        Monitor.Wait(this);
                        continue;
                    }
                    var desiredAllocated = Allocated + len;
                    if (Interlocked.CompareExchange(ref Allocated, desiredAllocated, origAllocated) == origAllocated) break;
                }
            }

            /// <summary>
            /// Subtracts the charge with a compare-and-swap retry loop; after disposal it returns
            /// without subtracting.
            /// </summary>
            private void Deallocate(long len)
            {
                while (true)
                {
                    if (disposed) return;
                    var origAllocated = Interlocked.Read(ref Allocated);
                    var desiredAllocated = Allocated - len;
                    if (Interlocked.CompareExchange(ref Allocated, desiredAllocated, origAllocated) == origAllocated) break;
                    Monitor.PulseAll(this);
                }
            }

            public void EnqueueBlock(ulong fileId, ReplicationBlockDetails block)
            {
                lock (this)
                {
                    if (disposed) return;
                    // fileId 0 means end of stream, and block is not read.
                    if (fileId == 0)
                    {
                        if (lastAdded) return;
                        queue.Enqueue(null);
                        Monitor.PulseAll(this);
                        lastAdded = true;
                        return;
                    }

                    if (lastAdded) return;
                    // A block with 65,536 bytes of data is charged 65,536; a block with null data
                    // is charged 4096.
                    Allocate(block.Data == null ? zeroBlockHeuristicLength : block.Data.Length);
                    queue.Enqueue(Tuple.Create(fileId, block));
                    Monitor.PulseAll(this);
                }
            }

            /// <summary>
            /// The whole batch is charged with a single Allocate call, so its blocks are queued
            /// together, in array order.
            /// </summary>
            public void EnqueueBlocks(ulong fileId, ReplicationBlockDetails[] blocks)
            {
                lock (this)
                {
                    if (disposed) return;

                    if (fileId == 0)
                    {
                        if (lastAdded) return;
                        queue.Enqueue(null);
                        Monitor.PulseAll(this);
                        lastAdded = true;
                        return;
                    }

                    if (lastAdded) return;
                    if (blocks == null) throw new ArgumentNullException("blocks");
                    long length = 0;
                    // unchecked lets the sum wrap on overflow instead of throwing.
                    unchecked
                    {
                        for (var i = blocks.Length - 1; i >= 0; i--)
                        {
                            var block = blocks[i];
                            length += block.Data == null ? zeroBlockHeuristicLength : block.Data.Length;
                        }
                    }
                    Allocate(length);
                    for (var i = 0; i < blocks.Length; i++) queue.Enqueue(Tuple.Create(fileId, blocks[i]));
                    Monitor.PulseAll(this);

                }
            }

            /// <summary>
            /// Returns null when the queue is disposed, when the end marker is dequeued, or when
            /// the queue is drained after the end marker.
            /// </summary>
            public Tuple<ulong, ReplicationBlockDetails> DequeueBlock()
            {
                lock (this)
                {
                    if (disposed) return null;
                    while (queue.Count == 0)
                    {
                        if (lastAdded) return null;
                        Monitor.Wait(this);
                        if (disposed)
                        {
                            return null;
                        }
                    }
                    var item = queue.Dequeue();
                    // Producers waiting in Allocate check the quota again after this pulse.
                    Monitor.PulseAll(this);
                    // The end marker was never charged, so nothing is released for it.
                    if (item == null) return item;
                    Deallocate(item.Item2.Data == null ? zeroBlockHeuristicLength : item.Item2.Data.Length);
                    return item;
                }
            }

            public void Dispose()
            {
                // disposed is volatile, so waiters that this pulses in RemoveQueue see it set.
                if (disposed) return;
                disposed = true;
                _group?.RemoveQueue(this);
            }
        }
    }
}
