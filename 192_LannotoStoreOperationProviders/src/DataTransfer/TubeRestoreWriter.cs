/*
 * Writes each restored block to the target stream at its source offset. After every write it
 * advances the channel's write sequence, which the restore queues read when deciding whether to
 * retry a timeout. In-order blocks are written at the current position. For an out-of-order block,
 * the stream is first grown by writing single zero bytes every expandLimit bytes past its length
 * until the offset is reached, and then the writer seeks there. Blank blocks are written as zeros
 * from a cached buffer. On shutdown the in-order and out-of-order counts and the expansion steps
 * are recorded.
 */
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils.Measurements;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Store.Tubes;
using System;
using System.IO;

namespace Lannoto.Store.Operation.Providers.DataTransfer
{
    class TubeRestoreWriter : TubeSourceConnector<BlockInfo>
    {
        private readonly Stream targetStream;
        private readonly RestoreChannelState restoreChannelState;
        private readonly long expandLimit;
        private long blocksOutOfOrder;
        private long blocksInOrder;
        private long expandCount;

        public TubeRestoreWriter(TubeSession session, ITubeSource<BlockInfo> innerTube, Stream targetStream, RestoreChannelState restoreChannelState, long expandLimit) : base(session, innerTube)
        {
            this.targetStream = targetStream;
            this.restoreChannelState = restoreChannelState;
            this.expandLimit = expandLimit;
            // A seekable stream is rewound so that writing starts at offset 0.
            if (targetStream.CanSeek)
                targetStream.Seek(0, SeekOrigin.Begin);

            Session.ShutdownEvent.AddHandler(OnShutdownEvent);
        }
        protected override bool Process(ref BlockInfo block)
        {
            if (targetStream.Position == block.OffsetInSource) blocksInOrder++;
            else
            {
                blocksOutOfOrder++;
                // Example: with length 0, expandLimit 100 and a block at offset 250, zero bytes
                // are written at 100 and 200, which grows the stream to 201 bytes. The loop stops
                // at 300 because 250 is not beyond it.
                long expanded = targetStream.Length + expandLimit;
                TimeSpan reportInterval = TimeSpan.FromSeconds(30); DateTime nextReport = DateTime.UtcNow + reportInterval;
                while (block.OffsetInSource > expanded)
                {
                    targetStream.Seek(expanded, SeekOrigin.Begin);
                    targetStream.WriteByte(0);
                    targetStream.Flush();
                    // Each expansion step counts as a write, so waiting queues see progress during
                    // a long expansion and keep retrying.
                    restoreChannelState.IncrementWriteSequence();
                    expanded += expandLimit;
                    expandCount++;

                    if (DateTime.UtcNow >= nextReport)
                    {
                        Tracer.Debug($"Expanding stream gradually ({nameof(expandCount)}={expandCount} offset={block.OffsetInSource} length={targetStream.Length})");
                        nextReport = DateTime.UtcNow + reportInterval;
                    }
                }
                targetStream.Seek(block.OffsetInSource, SeekOrigin.Begin);
            }

            if (block.IsBlank)
            {
                // Example: a 2500000-byte blank block is written as two full 1048576-byte chunks
                // and then a 402848-byte tail.
                int chunks = block.PlaintextLength / cachedBuffer.Length, tail;
                for (int i = 0; i < chunks; i++) targetStream.Write(cachedBuffer, 0, cachedBuffer.Length);

                tail = block.PlaintextLength - chunks * cachedBuffer.Length;
                if (tail != 0) targetStream.Write(cachedBuffer, 0, tail);
            }
            else
                targetStream.Write(block.Payload, 0, block.Payload.Length);


            // The sequence advances after every block, in order or not, once its bytes are
            // written.
            restoreChannelState.IncrementWriteSequence();
            return true;
        }
        /// <summary>
        /// Never written to, so it holds only zero bytes. It is the source for blank blocks.
        /// </summary>
        readonly byte[] cachedBuffer = new byte[1048576];

        private void OnShutdownEvent(object sender, EventArgs args)
        {
            long totalBlocks = blocksInOrder + blocksOutOfOrder;
            // Shows each count with its share of all blocks written. For example, 75 of 100 blocks
            // shows 75 and 75%.
            Func<long, MetricCollection, System.Collections.Generic.IEnumerable<string>> formatter = (x, coll) => new string[] { $"{x}", $"{(float)x / (float)totalBlocks:P0}" };
            Session.Statistics.Add(
                new GenericMetric<long>(SecondaryRestoreMetrics.BlocksWrittenInOrder, blocksInOrder, formatter),
                new GenericMetric<long>(SecondaryRestoreMetrics.BlocksWrittenOutOfOrder, blocksOutOfOrder, formatter),
                new GenericMetric<long>(SecondaryRestoreMetrics.Expands, expandCount));
        }
    }
}
