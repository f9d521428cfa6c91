/*
 * Bounded queue between restore tubes that tolerates timeouts while the writer is still making
 * progress. Put and Fetch forward to a TubeQueue. When the inner call throws TimeoutException, the
 * method compares the channel's write sequence with the value read before the attempt. If it
 * changed, a warning is traced and the call is retried. If not, the timeout is rethrown. Unlike
 * TubeOrderedRestoreQueue, it applies no ordering predicate and does not touch the session's
 * transit count.
 */
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils.Measurements;
using Lannoto.Store.Contracts;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Store.Tubes;
using System;

namespace Lannoto.Store.Operation.Providers.DataTransfer
{
    class TubeRestoreQueue : Tube, ITubeSource<BlockInfo>, ITubeSink<BlockInfo>
    {
        private readonly RestoreChannelState restoreChannelState;
        private readonly TubeQueue<BlockInfo> actualTube;

        /// <summary>
        /// Both fields are set by one tuple assignment. Capacity and key are passed straight to the
        /// inner TubeQueue.
        /// </summary>
        public TubeRestoreQueue(TubeSession session, RestoreChannelState restoreChannelState, int capacity, MetricKey key) : base(session) => 
            (actualTube, this.restoreChannelState) = (new TubeQueue<BlockInfo>(session, capacity, key), restoreChannelState);

        public void CompletePut() => actualTube.CompletePut();
        public bool Fetch(out BlockInfo block)
        {
            long writeSequence = 0;
            while (true)
                try
                {
                    writeSequence = restoreChannelState.WriteSequence;
                    // A false result from the inner queue is returned as is, with no retry.
                    return actualTube.Fetch(out block);
                }
                catch (TimeoutException)
                {
                    // If the sequence is unchanged, nothing was written during the wait, so the
                    // timeout is passed to the caller.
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
                    // Example: if the sample was 5 and a write moved it to 6 during the wait, the
                    // Put is retried. If it is still 5, the exception propagates.
                    if (restoreChannelState.WriteSequence == writeSequence)
                        throw;
                    else
                    {
                        Tracer.Warn($"Timeout detected, retrying as some data was written ({nameof(writeSequence)}={writeSequence})");
                        continue;
                    }
                }
        }
    }
}
