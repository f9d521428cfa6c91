/*
 * Bounded, thread-safe queue of page groups kept sorted by their CompareTo order. Producers fill
 * it with Add and consumers drain it with TryRemoveNext. Removal walks the sorted list with a
 * cursor, nextOffset, that wraps to the start when it runs off the end. Each sweep therefore hands
 * out groups in ascending order, and a newly added low key waits for the next sweep. All state is
 * guarded by locking the shared BetterMonitor, and PulseAll wakes waiters when the set leaves
 * empty, drops below full, or adding is completed, which lets consumers return false instead of
 * waiting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Lannoto.Common.Core.BetterThreading;

namespace Lannoto.Store.Foundation.PPF.Plumbing
{
    /// <summary>
    /// Contains page groups that will be proccessed in order according to <see cref="PageGroup.PpfFrameKey"/>.
    /// This is achieved in a cyclical ordered way, so that there isn't starvation or monopolization.
    /// <seealso cref="TryRemoveNext"/>
    /// </summary>
    internal sealed class PageGroupSet<PageGroupT> : IDisposable
        where PageGroupT : PageGroup
    {
        /// <summary>
        /// Holds one less than the constructor argument; with an argument of 8 it stores 7, so Add
        /// blocks while 7 groups are held.
        /// </summary>
        private readonly int capacity;

        private List<PageGroupT> sortedPageGroups;

        private bool addPagesCompleted;
        private readonly BetterMonitor monitor;
        private readonly bool allowDuplicates;
        /// <summary>
        /// Key of the most recently removed group; UnsafeAdd compares new keys against it to decide
        /// whether the cursor must move.
        /// </summary>
        private PpfFrameKey lastGroupKeyRemoved;
        /// <summary>
        /// Index of the group TryRemoveNext will take next; it may sit past the last index, in
        /// which case TryRemoveNext wraps it to 0.
        /// </summary>
        private int nextOffset;

        /// <summary>
        /// used for testing
        /// </summary>
        public ulong SweepCount { get; private set; }

        /// <summary>
        /// used for testing
        /// </summary>
        public ulong WaitOnEmptyQueueCount { get; private set; }

        internal PageGroupSet(int capacity, BetterMonitor monitor, bool allowDuplicates)
        {
            this.capacity = capacity - 1;
            this.monitor = monitor;
            this.allowDuplicates = allowDuplicates;
            this.sortedPageGroups = new List<PageGroupT>(capacity);
        }

        /// <summary>
        /// Search the element. If it is not found, offset will be set to the index where it will be inserted
        /// </summary>
        private bool UnsafeSearch(PageGroupT group, out int offset)
        {
            // Binary search over the half-open range [begin, end); with duplicates, the match
            // returned is whichever equal element a probe hits first.
            int begin = 0;
            int end = sortedPageGroups.Count;
            while(begin < end)
            {
                var cursor = (begin + end) / 2;
                var compareResult = group.CompareTo(sortedPageGroups[cursor]);
                if(compareResult < 0)
                    end = cursor;
                else if(compareResult > 0)
                    begin = cursor + 1;
                else
                {
                    offset = cursor;
                    return true;
                }
            }
            // Not found: begin is the first index whose element sorts after group, e.g. searching
            // for 5 in [2, 4, 7] probes 4 then 7 and yields offset 2.
            offset = begin;
            return false;
        }

        private void UnsafeAdd(PageGroupT pageGroup, CancellationToken cancellation)
        {
            if(pageGroup == null) 
                throw new ArgumentNullException(nameof(pageGroup));

            cancellation.ThrowIfCancellationRequested();
            int offset;
            var found = UnsafeSearch(pageGroup, out offset);
            // When duplicates are allowed, the group is inserted at the found index, ahead of the
            // equal element.
            if( found && !allowDuplicates)
                throw new InvalidOperationException($"{pageGroup} is already in the set of pages being processed");
            sortedPageGroups.Insert(offset, pageGroup);
            // A group keyed below the last removed one lands in the part of the sweep already
            // passed; bumping the cursor offsets the shift caused by the insert, so the next
            // removal takes the same group it would have, and the new group waits for the
            // wrap-around.
            if(PpfFrameKey.Compare(pageGroup.PpfFrameKey, lastGroupKeyRemoved) < 0)
            {
                nextOffset++;
            }
            // A count of 1 means the set was empty before this insert, so consumers blocked in
            // TryRemoveNext are woken.
            if(sortedPageGroups.Count == 1)
                monitor.PulseAll();
        }

        internal void Add(PageGroupT pageGroup, CancellationToken cancellation)
        {
            lock(monitor)
            {
                // Rechecked after every wake because the slot may already be refilled;
                // CompleteAdding also ends the wait.
                while(sortedPageGroups.Count >= capacity && !addPagesCompleted)
                    monitor.Wait(cancellation);
                // Checked after waiting so a producer woken by CompleteAdding throws rather than
                // inserting.
                if( addPagesCompleted )
                    throw new InvalidOperationException("Adding to the collection is completed");
                UnsafeAdd(pageGroup, cancellation);
            }
        }

        internal void Add(IEnumerable<PageGroupT> pageGroups, CancellationToken cancellation)
        {
            lock(monitor)
            {
                // The whole sequence is added inside one lock block; if adding is completed
                // partway, groups already inserted stay and the rest are not added.
                foreach(var pageGroup in pageGroups)
                {
                    while(sortedPageGroups.Count >= capacity && !addPagesCompleted)
                        monitor.Wait(cancellation);
                    if(addPagesCompleted)
                        throw new InvalidOperationException("Adding to the collection is completed");
                    UnsafeAdd(pageGroup, cancellation);
                }
            }
        }


        /// <summary>
        /// Skips both the capacity wait and the completed check, so the count can exceed capacity.
        /// </summary>
        internal void ForceAdd(PageGroupT pageGroup, CancellationToken cancellation)
        {
            lock(monitor)
            {
                UnsafeAdd(pageGroup, cancellation);
            }
        }

        internal void CompleteAdding()
        {
            lock(monitor)
            {
                // Repeated calls are ignored.
                if( addPagesCompleted ) return;
                addPagesCompleted = true;
                // Wakes blocked producers, which then throw, and blocked consumers, which return
                // false once the set is empty.
                monitor.PulseAll();
            }
        }

        /// <summary>Remove the next <see cref="PageGroup"/> in the cyclic ordering scheme.</summary>
        /// <param name="pageGroup">If the method returns <c>true</c>, the next page group is passed in this argument</param>
        /// <param name="cancellation"></param>
        /// <returns><c>false</c> if and only if there is not page group left <b>and</b> <see cref="CompleteAdding"/> already called</returns>
        internal bool TryRemoveNext(out PageGroupT pageGroup,CancellationToken cancellation)
        {
            lock(monitor)
            {
                var isWaitingOnEmptyQueue = false;
                // Loops because a wake-up does not guarantee a group is present.
                while(sortedPageGroups.Count == 0)
                {
                    if(addPagesCompleted)
                    {
                        pageGroup = default;
                        return false;
                    }
                    // Counts each call that had to wait, not each individual wait.
                    if(!isWaitingOnEmptyQueue)
                    {
                        ++WaitOnEmptyQueueCount;
                        isWaitingOnEmptyQueue = true;
                    }
                    monitor.Wait(cancellation);
                }

                // With groups [3, 5] and the cursor at 2, the cursor resets to 0 and the next
                // removal returns 3.
                if( nextOffset >= sortedPageGroups.Count )
                {
                    nextOffset = 0;
                    // track the number of times the offset rounded back to 0.
                    // used for testing
                    ++SweepCount;
                }

                cancellation.ThrowIfCancellationRequested();
                pageGroup = sortedPageGroups[nextOffset];
                // The cursor is not advanced: removing at nextOffset shifts the following group
                // into that index.
                sortedPageGroups.RemoveAt(nextOffset);
                lastGroupKeyRemoved = pageGroup.PpfFrameKey;
                // A count of capacity - 1 after removal means the set was full before it, so
                // blocked producers are woken.
                if(sortedPageGroups.Count == capacity - 1)
                    monitor.PulseAll();
                return true;
            }
        }

        public void Dispose()
        {
            // Disposes every remaining group and nulls the list, so a second call does nothing.
            if(sortedPageGroups != null)
            {
                foreach(var pageGroup in sortedPageGroups)
                {
                    pageGroup.Dispose();
                }
                sortedPageGroups = null;
            }
        }
    }
}
