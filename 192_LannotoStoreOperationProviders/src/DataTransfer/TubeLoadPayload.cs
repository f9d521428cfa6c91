/*
 * Fills in each block's payload through the restore session and keeps running totals of plaintext
 * and treated bytes. If a block still has no payload after PopulateBlockPayload, the tube traces
 * it and throws an OperationException instead of passing the block on. On shutdown the two totals
 * and the elapsed time go into the session statistics.
 */
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils.Measurements;
using Lannoto.Store.Contracts;
using Lannoto.Store.Tubes;
using System;

namespace Lannoto.Store.Operation.Providers.DataTransfer
{
    class TubeLoadPayload : TubeSourceConnector<BlockInfo>
    {
        private readonly IStoreRestoreSession storeRestoreSession;
        private long blocksPlainTotalSize;
        private long blocksTreatedTotalSize;
        private readonly TelemetryTimer timer;

        public TubeLoadPayload(TubeSession session, ITubeSource<BlockInfo> innerTube, IStoreRestoreSession storeRestoreSession)
            : base(session, innerTube)
        {
            this.timer = new TelemetryTimer();
            this.storeRestoreSession = storeRestoreSession;
            Session.ShutdownEvent.AddHandler(OnShutdownEvent);
        }

        protected override bool Process(ref BlockInfo block)
        {
            using (timer.StartTimedSection())
            {
                // The payload is set on the block object itself. A null payload afterwards is the
                // only failure this tube checks for.
                storeRestoreSession.PopulateBlockPayload(block);
                if (block.Payload == null)
                {
                    Tracer.Fatal("Block is black listed and not healed", block, this);
                    throw new OperationException("CorruptedBlockOnPrimary");
                }

                // Totals include only blocks that received a payload, because the throw above
                // skips these lines.
                blocksPlainTotalSize += block.PlaintextLength;
                blocksTreatedTotalSize += block.TreatedLength;

                return true;
            }
        }
        private void OnShutdownEvent(object sender, EventArgs args)
        {
            Session.Statistics.Add(
                new BytesMetric(SecondarySourceBackupMetrics.BlocksPlainTotalSize, blocksPlainTotalSize),
                new BytesMetric(SecondarySourceBackupMetrics.BlocksTreatedTotalSize, blocksTreatedTotalSize),
                new TimerMetric(SecondarySourceBackupMetrics.LoadBlockPayload, timer.Value));
        }
    }
}
