/*
 * Bounded queue between restore tubes that can release blocks strictly in source-offset order. It
 * wraps a SortedTubeQueue. When orderedFetch is set, the queue gets a predicate that admits only
 * the block whose offset equals the next expected offset. Each fetched block then moves that
 * expected offset to its NextOffsetInSource. Put and Fetch retry after a TimeoutException if the
 * shared write sequence moved during the wait. A timeout with no write in between is rethrown.
 */
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils.Measurements;
using Lannoto.Store.Contracts;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Store.Tubes;
using System;
using Lannoto.Common.Core.Collections;

namespace Lannoto.Store.Operation.Providers.DataTransfer
{
    class TubeOrderedRestoreQueue : Tube, ITubeSource<BlockInfo>, ITubeSink<BlockInfo>
    {
        readonly RestoreChannelState restoreChannelState;
        readonly SortedTubeQueue<BlockInfo> actualTube;
        /// <summary>
        /// The offset the ordering predicate waits for. It starts at 0, so the first block released
        /// must be at offset 0.
        /// </summary>
        long nextOffsetInSource;
        readonly bool orderedFetch;

        public TubeOrderedRestoreQueue(TubeSession session, RestoreChannelState restoreChannelState, int capacity, bool orderedFetch, MetricKey key) : base(session)
        {
            this.orderedFetch = orderedFetch;
            if (orderedFetch)
                actualTube = new SortedTubeQueue<BlockInfo>(session, capacity, OrderedFetch, key);
            else actualTube = new SortedTubeQueue<BlockInfo>(session, capacity, null, key);
            this.restoreChannelState = restoreChannelState;
        }

        public void CompletePut()
        {
            actualTube.CompletePut();
        }
        public bool Fetch(out BlockInfo block)
        {
            // The sequence is sampled before each attempt so the catch block can tell whether any
            // write happened during the timed-out wait.
            long writeSequence = 0;
            while (true)
                try
                {
                    writeSequence = restoreChannelState.WriteSequence;
                    if (actualTube.Fetch(out block))
                    {
                        // Each block handed out decrements the session's in-transit count. A false
                        // result does not decrement it.
                        Session.TransitControl.Decrement();
                        if (orderedFetch) nextOffsetInSource = block.NextOffsetInSource;
                        return true;
                    }
                    return false;
                }
                catch (TimeoutException)
                {
                    // Example: if the sample was 17 and the sequence is still 17 at the timeout,
                    // the exception propagates. If it is 18, the fetch is retried with 18 as the
                    // new sample.
                    if (restoreChannelState.WriteSequence == writeSequence)
                        throw;
                    else
                    {
                        Tracer.Warn($"Timeout detected, retrying as some data was written ({nameof(writeSequence)}={writeSequence})");
                        continue;
                    }
                }
        }
        public void Put(BlockInfo block)
        {
            long writeSequence = 0;
            while (true)
                try
                {
                    writeSequence = restoreChannelState.WriteSequence;
                    actualTube.Put(block);
                    return;
                }
                catch (TimeoutException)
                {
                    if (restoreChannelState.WriteSequence == writeSequence)
                        throw;
                    else
                    {
                        Tracer.Warn($"Timeout detected, retrying as some data was written ({nameof(writeSequence)}={writeSequence})");
                        continue;
                    }
                }
        }
        /// <summary>
        /// Used as the SortedTubeQueue predicate only when orderedFetch is set. It reads
        /// nextOffsetInSource, which Fetch advances.
        /// </summary>
        private bool OrderedFetch(BlockInfo block)
        {
            return block.OffsetInSource == nextOffsetInSource;
        }
    }
}
