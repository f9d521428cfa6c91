/*
 * Builds a bridge on the secondary target that accepts blocks from a producer and saves their
 * payloads through the secondary context. For each block it then reports progress, saves a
 * checkpoint and heals blacklisted blocks, in that order. Blocks are queued in a BridgeQueue, and
 * errors are stored on and read from that queue.
 */
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Store.Contracts.OptionSupport;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
    internal class ChannelSecondaryTargetBackupWriter : Bridge 
    {
        private readonly Bridge bridge;
        private readonly SessionSecondaryContext secondaryContext;

        public ChannelSecondaryTargetBackupWriter(Tube innerTube, SessionSecondaryContext sessionSecondaryContext, IConcurrencyConfig concurrencyConfig, System.Action<long, long> fireProgressAction, bool saveConcurrently)
            : base(null, sessionSecondaryContext.TubeControllerOptions.BlockTimeout)
        {
            this.secondaryContext = sessionSecondaryContext;
            ITubeControllerOptions tubeControllerOptions = sessionSecondaryContext.TubeControllerOptions;

            Tube bridgeTube = new TubeNoOp("ChannelSecondaryTargetBackupWriter", secondaryContext.Telemetry);
            bridge = new BridgeQueue(bridgeTube, concurrencyConfig.BufferDegreeOfParallelism, secondaryContext.TubeControllerOptions.BlockTimeout);

            Tube tubeCheckpoint;

            // With saveConcurrently, SaveBlockPayload sits in a heap bridge joined to the queue by
            // TubeParallel. Otherwise it wraps the queue directly and runs on whichever thread
            // pulls from it.
            if (saveConcurrently)
            {
                Bridge bridgeAfterSave = new BridgeHeap(new TubeBlockOperation(null, "SaveBlockPayload", secondaryContext.SaveBlockPayload), concurrencyConfig.BufferDegreeOfParallelism, tubeControllerOptions.GetBlockTimeout);
                tubeCheckpoint = new TubeParallel(bridge, bridgeAfterSave, concurrencyConfig.DegreeOfParallelism);
            }
            else
            {
                tubeCheckpoint = new TubeBlockOperation(bridge, "SaveBlockPayload", secondaryContext.SaveBlockPayload);
            }

            // The progress total is read once, here at construction; the checked cast throws
            // OverflowException if it does not fit in a long.
            tubeCheckpoint = new TubeSecondaryTargetFireProgress(tubeCheckpoint, fireProgressAction, checked((long)secondaryContext.TotalPayloadBytesRequired));
            tubeCheckpoint = new TubeBlockOperation(tubeCheckpoint, "SaveCheckpoint", secondaryContext.SaveCheckpoint);
            tubeCheckpoint = new TubeBlockOperation(tubeCheckpoint, "HealBlacklistBlock", secondaryContext.HealBlacklistBlock);
            InnerTube = tubeCheckpoint;
        }

        /// <summary>
        /// Once abort has been called, incoming blocks are dropped with a trace line instead of
        /// being queued.
        /// </summary>
        public override void PutBlockImplementation(BlockInfo block)
        {
            if (secondaryContext.AbortCalled)
            {
                Tracer.Info("Skipped put block while aborting");
                return;    
            }
            bridge.PutBlock(block);
        }
        protected override bool SetError(System.Exception exception)
        {
            return bridge.PutError(exception);
        }
        public override System.Exception Error {get {return bridge.Error;}}

        protected override void ProcessBlock(BlockInfo block)
        {
        }

        /// <summary>
        /// The context's incomplete database manager must be open before the chain opens.
        /// </summary>
        public override void Open()
        {
            secondaryContext.OpenIncompleteDbManager();
            base.Open();
        }
    }
}
