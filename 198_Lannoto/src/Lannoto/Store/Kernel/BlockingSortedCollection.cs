/*
 * Keeps items sorted by key in a bounded, lock-guarded list and hands them out in a circular
 * sweep. Each take removes the item at a moving index, so keys come out in ascending order until
 * the end is reached, and then the sweep restarts from the smallest key. Producers block in Add
 * while the list is at capacity and takers block while it is empty; each change that can release a
 * waiter pulses the monitor. The last taken key lets additions land on the right side of the sweep
 * position, and an idle flag lets callers wait until takers have drained the list.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Collections;

using Lannoto.Common.Core.BetterThreading;
using Lannoto.Common.Tracing;


namespace Lannoto.Store.Kernel {
    public class BlockingSortedCollection<TKey, TItem> : IEnumerable<(TKey key, TItem item)> {
        public readonly int BoundedCapacity;
        public readonly IComparer<TKey> Comparer;

        /// <summary>
        /// Serves both as the lock and as the wait/pulse target; a monitor passed in may be shared,
        /// so its other holders contend on the same lock and receive these pulses.
        /// </summary>
        private readonly BetterMonitor _monitor;
        private readonly List<(TKey key, TItem item)> _items;
        private bool _addCompleted;

        /// <summary>
        /// Key of the most recently taken item; before any take it is default(TKey).
        /// </summary>
        private TKey _lastSweepKey;
        /// <summary>
        /// Position of the next item to take; after a removal the following item shifts into this
        /// slot, so the index needs no advancing.
        /// </summary>
        private int _sweepIndex;
        private ulong _sweepCount;
        public ulong SweepCount =>
            this._sweepCount;
        /// <summary>
        /// Becomes true once a taker finds the list empty and false again after the next successful
        /// take; only TakeNextInSweep changes it.
        /// </summary>
        private bool _idlingOrDone;

        public BlockingSortedCollection(int boundedCapacity, BetterMonitor monitor = null, IComparer<TKey> comparer = null) {
            if (boundedCapacity <= 0) {
                throw new ArgumentOutOfRangeException(
                    nameof(boundedCapacity),
                    "Capacity must be a positive number"
                );
            }

            this.BoundedCapacity = boundedCapacity;
            this.Comparer = comparer ?? Comparer<TKey>.Default;

            this._monitor = monitor ?? new BetterMonitor();
            this._items = new List<(TKey, TItem)>(this.BoundedCapacity * 120 / 100);    // avoids reallocations
        }

        public int Count {
            get {
                lock (this._monitor) {
                    return this._items.Count;
                }
            }
        }
        public bool IsAddingCompleted {
            get {
                lock (this._monitor) {
                    return this._addCompleted;
                }
            }
        }
        public bool CompleteAdding() {
            lock (this._monitor) {
                if (!this._addCompleted) {
                    this._addCompleted = true;
                    // Wakes blocked producers, which then throw, and blocked takers, which return
                    // false if the list is empty.
                    this._monitor.PulseAll();
                    return true;   // indicates the collection was not already complete
                } else {
                    return false;
                }
            }
        }

        /// <summary>
        /// The caller must hold the lock. Returns the index of some item with an equal key, not
        /// necessarily the first, or else the insertion point; searching 4 in keys [1,3,5] returns
        /// false with offset 2.
        /// </summary>
        private bool UnsafeSearch(TKey key, out int offset) {
            // Using binary search to minimize access to the collection.
            // Based on the implementation at https://referencesource.microsoft.com/#mscorlib/system/collections/generic/list.cs .

            var left = 0;
            var right = this._items.Count;

            while (left < right)     // find the first value equal to or greater than item
            {
                var middle = (left + right) / 2;  // find the middle

                var middleToCompare = this.Comparer.Compare(key, this._items[middle].key);
                if (middleToCompare < 0) {
                    right = middle;
                } else if (middleToCompare > 0) {
                    left = middle + 1;
                } else {
                    offset = middle;
                    return true;
                }
            }

            offset = left;
            return false;
        }

        private void AddCore(TKey key, TItem item) {
            // Walks past every equal key so a new item goes after existing ones with the same key;
            // adding 3 to [1,3,3,5] finds index 2, walks to 3 and gives [1,3,3,3,5].
            if (this.UnsafeSearch(key, out var offset)) {
                while (offset < this._items.Count && this.Comparer.Compare(key, this._items[offset].key) == 0) {
                    offset++;
                }
            }

            this._items.Insert(offset, (key, item));

            // After taking 2 from [2,3,5] the list is [3,5] with index 0; adding 1 gives [1,3,5],
            // and bumping the index to 1 keeps 3 as the next take. A key equal to the last taken
            // key lands at or after the index, so it is taken in this sweep.
            if (this.Comparer.Compare(key, this._lastSweepKey) < 0) {
                this._sweepIndex++;  // the new item is just before where we are headed, so compensate the new offset for the next take
            }

            if (this._items.Count == 1) {
                this._monitor.PulseAll();  // the collection was just idling, so pulse to anyone monitoring idleness
            }
        }

        /// <summary>
        /// Ignores both the capacity bound and completion, so the list can grow past
        /// BoundedCapacity.
        /// </summary>
        public void ForceAdd(TKey key, TItem item) {
            lock (this._monitor) {
                this.AddCore(key, item);
            }
        }

        public void Add(TKey key, TItem item, CancellationToken cancellation) {
            cancellation.ThrowIfCancellationRequested();

            lock (this._monitor) {
                // The condition is rechecked in a loop because PulseAll wakes every waiter, and
                // another producer may refill the list first.
                while (this._items.Count >= this.BoundedCapacity && !this._addCompleted) {
                    this._monitor.Wait(cancellation);
                }

                if (this._addCompleted) {
                    throw new InvalidOperationException("Adding to the collection is completed");
                }

                this.AddCore(key, item);
            }
        }

        public void AddNextInSweep(TItem item, CancellationToken cancellation) {
            cancellation.ThrowIfCancellationRequested();

            lock (this._monitor) {
                while (this._items.Count >= this.BoundedCapacity && !this._addCompleted) {
                    this._monitor.Wait(cancellation);
                }

                if (this._addCompleted) {
                    throw new InvalidOperationException("Adding to the collection is completed");
                }

                // Using the last taken key puts the item at the sweep position, after any items
                // already there with that key, so it comes up in the current sweep, not the next.
                this.AddCore(this._lastSweepKey, item);
            }
        }

        public bool TakeNextInSweep(out TKey key, out TItem item, CancellationToken cancellation) {
            lock (this._monitor) {
                // Once adding is completed, an empty list ends the consumer by returning false;
                // otherwise the taker waits for an add or for completion.
                while (this._items.Count == 0) {
                    if (!this._idlingOrDone) {
                        this._idlingOrDone = true;
                        this._monitor.PulseAll();  // the collection just became idle, so pulse to anyone monitoring idleness
                    }

                    if (this._addCompleted) {
                        key = default;
                        item = default;
                        return false;
                    }

                    this._monitor.Wait(cancellation);
                }

                this._idlingOrDone = false;

                // An index past the end means the ascending pass is done, so taking restarts at
                // the smallest key and one more sweep is counted; SweepCount stays 0 until the
                // first wrap.
                if (this._sweepIndex >= this._items.Count) {
                    this._sweepIndex = 0;
                    this._sweepCount++;
                }

                // Checked after waiting and before removing, so a cancelled take leaves the list
                // unchanged.
                cancellation.ThrowIfCancellationRequested();

                (key, item) = this._items[this._sweepIndex];
                this._items.RemoveAt(this._sweepIndex);
                this._lastSweepKey = key;
                
                // Only the step from full to one free slot pulses; with capacity 8 that is when
                // the count drops to 7.
                if (this._items.Count == this.BoundedCapacity - 1) {
                    this._monitor.PulseAll();     // the collection just dropped below capacity, so pulse
                }

                return true;
            }
        }

        public void WaitForCollectionToBeIdleOrDone(CancellationToken cancellation) {
            lock (this._monitor) {
                // Returns only once a taker has marked the list idle and it is still empty, so
                // with no taker running it keeps waiting until cancelled.
                while (!this._idlingOrDone || this._items.Count > 0) {
                    Tracer.Verbose($"Waiting for collection to be idle ({this._items.Count} items, {(this._idlingOrDone ? "idling" : "busy")})", this);
                    this._monitor.Wait(cancellation);
                }
            }
        }

        /// <summary>
        /// The enumerator runs over a copy taken under the lock, not over the live list.
        /// </summary>
        public IEnumerator<(TKey key, TItem item)> GetEnumerator() {
            lock (this._monitor) {   // giving a read-only snapshot of the collection
                return new List<(TKey key, TItem item)>(this._items).AsReadOnly().GetEnumerator();
            }
        }
        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }
}
