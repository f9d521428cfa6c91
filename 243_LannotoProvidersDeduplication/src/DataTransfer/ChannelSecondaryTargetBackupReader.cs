/*
 * Reads a mapping database stream on the secondary target and writes the result through the
 * secondary context. Blocks are read, optionally reduced to a delta against a previous version,
 * and read ahead. They are then processed in parallel through lookup, blacklist check and
 * consolidation. Finally the database writer writes them, and they are counted and reported as
 * progress. Open prepares the context's incomplete database manager before the chain opens, and
 * closing commits pending transactions.
 */
using System.IO;
using Lannoto.Common.Core;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Store.Contracts.OptionSupport;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
    internal class ChannelSecondaryTargetBackupReader : TubeConnector
    {
        private readonly SessionSecondaryContext secondaryContext;
        public ChannelSecondaryTargetBackupReader(Tube initialInnerTube, Stream mappingDbStream, SessionSecondaryContext sessionSecondaryContext, IConcurrencyConfig concurrencyConfig, System.Action<long, long> fireProgressAction)
            : base(initialInnerTube)
        {
            this.secondaryContext = sessionSecondaryContext;
            ITubeControllerOptions tubeControllerOptions = sessionSecondaryContext.TubeControllerOptions;
            Tube tubeMappingRead = new TubeSecondaryTargetStreamReader(mappingDbStream, secondaryContext, "Mapping");
            // The delta step is added only when the context has a previous version timestamp.
            if (sessionSecondaryContext.PrevVersionTimestamp != null)
                tubeMappingRead = new TubeSecondaryDelta(tubeMappingRead, sessionSecondaryContext);
            tubeMappingRead = new BridgeReadAhead(tubeMappingRead, concurrencyConfig.BufferDegreeOfParallelism, tubeControllerOptions.GetBlockTimeout);
            // Connectors act in reverse order of wrapping, so each block is looked up, then
            // checked against the blacklist, then consolidated.
            Bridge bridgeMappingRead = new BridgeHeap(                    
                    new TubeSecondaryTargetConsolidate(
                        new TubeBlockOperation(
                            new TubeSecondaryTargetLookup(null, secondaryContext), 
                            "ProcessBlockAgainstBlacklist", 
                            block =>  secondaryContext.ProcessBlockAgainstBlacklist(block)), 
                        secondaryContext), 
                concurrencyConfig.BufferDegreeOfParallelism, 
                tubeControllerOptions.GetBlockTimeout);

            Tube tubeMappingWrite = new TubeParallel(tubeMappingRead, bridgeMappingRead, concurrencyConfig.DegreeOfParallelism);
            tubeMappingWrite = new TubeSecondaryTargetDbsWriter(tubeMappingWrite, secondaryContext);
            // The lambda ignores the block. It runs once per non-null block written, since
            // TubeBlockOperation skips the null that ends the stream.
            tubeMappingWrite = new TubeBlockOperation(tubeMappingWrite, "SecondaryTransferredMappingBlock", _ => secondaryContext.SecondaryTransferredMappingBlock());
            // The total is the context's non-blank mapping block count; the checked cast throws
            // OverflowException if the count does not fit in a long.
            tubeMappingWrite = new TubeSecondaryTargetReaderFireProgress(tubeMappingWrite, fireProgressAction, () => checked((long)secondaryContext.MappingNonBlankBlockCount));
            InnerTube = tubeMappingWrite;
        }

        protected override void ProcessBlock(BlockInfo block)
        {
            
        }

        public override void Open()
        {
            secondaryContext.OpenIncompleteDbManager();
            base.Open();
        }

        /// <summary>
        /// Runs after the inner chain has closed, because Tube.Close closes dependants first.
        /// </summary>
        protected override void CloseSelf(Deadline deadline)
        {
            // Pending transactions are committed before closing; the connections stay open.
            secondaryContext?.CommitAllTransactions(closeConnections: false);
            base.CloseSelf(deadline);
        }
    }
}
