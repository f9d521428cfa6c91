/*
 * Assembles the backup pipeline as a chain of tube stages. Each constructor wraps the one built
 * before it, so the splitter is innermost and progress reporting is outermost. Blocks split from
 * the source stream are buffered by a read-ahead thread. A parallel stage, fed through a priority
 * heap, then runs the checksum, lookup, compression and optional encryption chain. The results are
 * then written, checkpointed, healed and reported. The splitter is picked from the change range
 * type, and the finished chain is assigned to InnerTube at the end, since base(null) left it
 * unset.
 */
using System;
using System.IO;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Operations;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;

namespace Lannoto.Providers.Deduplication.DataTransfer {
    internal class ChannelPrimaryBackup : TubeConnector {
        /// <summary>
        /// Runtime type of the splitter picked in the constructor, also traced at Info level.
        /// </summary>
        public readonly Type SplitterType;

        /// <summary>
        /// Creates a tube device implementing the backup data flow.
        /// Flow:
        /// - split the source stream in blocks
        /// - control and read ahead
        /// - parallel section:
        ///   - checksum plain
        ///   - zero blocks
        ///   - track delta (optional)
        ///   - lookup
        ///   - blacklist
        ///   - compress
        ///   - checksum compressed
        ///   - replication (optional)
        ///   - encrypt and checksum treated (optional)
        /// - write block
        /// - checkpoint
        /// - heal
        /// - fire progress
        /// </summary>
        public ChannelPrimaryBackup(
            BackupDescriptor backupDescriptor,
            ExtendedStoreSourceDescriptor sourceDescriptor,
            SessionBackupContext sessionBackupContext,
            Operation operation,
            IControlEvents control,
            IStoreBackupSession storeBackupSession,
            BackupOperationDescriptor backupOperationDescriptor)
            : base(null) {
            var concurrencyConfig = sessionBackupContext.ConcurrencyConfig;
            ITubeControllerOptions tubeControllerOptions = sessionBackupContext.TubeControllerOptions;
            Stream streamSourceDataPath = sourceDescriptor.OpenBackupStream();
            Tube inner;
            // ActiveAreas selects the active-area splitter. Zeros selects the interim splitter
            // when CdpEnabledForVm is set and the CBT splitter otherwise. Any other type uses the
            // plain splitter without change ranges.
            if (sourceDescriptor.ChangeRangeType == ChangeRangeTypes.ActiveAreas) {
                inner = new TubeStreamSplitterActiveAreas(
                    streamSourceDataPath,
                    sourceDescriptor.OriginalPath,
                    sourceDescriptor.SourceSize,
                    sourceDescriptor.ChangeRanges,
                    sessionBackupContext.telemetry,
                    sessionBackupContext.BlockSizeParameters);
            }
            else if (sourceDescriptor.ChangeRangeType == ChangeRangeTypes.Zeros) {
                if (backupDescriptor.CdpEnabledForVm) {
                    inner = new TubeStreamSplitterInterim(
                        streamSourceDataPath,
                        sourceDescriptor.OriginalPath,
                        sourceDescriptor.SourceSize,
                        storeBackupSession,
                        sessionBackupContext,
                        sessionBackupContext.BlockSizeParameters,
                        sourceDescriptor.ChangeRanges);
                }
                else {
                    inner = new TubeStreamSplitterCbt(
                        streamSourceDataPath,
                        sourceDescriptor.OriginalPath,
                        sourceDescriptor.SourceSize,
                        storeBackupSession,
                        sessionBackupContext.telemetry,
                        sessionBackupContext.BlockSizeParameters,
                        sourceDescriptor.ChangeRanges);
                }
            }
            else {
                inner = new TubeStreamSplitter(
                    streamSourceDataPath,
                    sourceDescriptor.OriginalPath,
                    sessionBackupContext.telemetry,
                    sessionBackupContext.BlockSizeParameters,
                    false);
            }
            this.SplitterType = inner.GetType();
            Tracer.Info("Splitter type: " + this.SplitterType.Name, this);

            inner = new TubeControl(
                inner,
                control,
                tubeControllerOptions.PerBlockTimeout);
            // Reads ahead on its own thread, holding up to BufferDegreeOfParallelism blocks, and
            // opens and closes the sections below it (TubeControl and the splitter) on that
            // thread.
            inner = new BridgeReadAhead(
                inner,
                concurrencyConfig.BufferDegreeOfParallelism,
                tubeControllerOptions.GetBlockTimeout);
            // The innermost foreground stage has no inner tube; the chain is wrapped by the
            // BridgeHeap below and handed to TubeParallel, instead of reading from a source of its
            // own.
            TubeConnector foregroundTube = new TubeChecksumPlain(null);
            foregroundTube = new TubeZeroBlocks(foregroundTube, sessionBackupContext.BlockSizeParameters.MaxBlockSize);
            // Delta tracking is inserted only when the context asks for it for this source, right
            // after zero-block detection.
            if (sessionBackupContext.ShouldTrackDelta(sourceDescriptor)) {
                foregroundTube = new TubeBlockOperation(foregroundTube, "TrackDelta", sessionBackupContext.TrackDelta);
            }
            foregroundTube = new TubeBlockOperation(foregroundTube, "LookupBlock", sessionBackupContext.LookupBlock);
            foregroundTube = new TubeBlockOperation(foregroundTube, "ProcessBlockAgainstBlacklist",
                block => storeBackupSession.ProcessBlockAgainstBlacklist(block));
            foregroundTube = new TubeCompressQuickLZ(foregroundTube);
            foregroundTube = new TubeChecksumCompressed(foregroundTube);
            if (backupDescriptor.PerformReplication) {
                // StatsFile is passed by reference, so the replication stage can assign the
                // context's field itself.
                foregroundTube = new TubeReplicationSource(
                    foregroundTube,
                    sessionBackupContext.ReplicationSourceManager,
                    ref sessionBackupContext.StatsFile);
            }
            // With encryption, the treated checksum is computed after encrypting. Without it,
            // CopyTreatedChecksum fills the treated fields from the compressed data, so those
            // fields are set on both paths.
            if (((EntityDescriptor) backupDescriptor).EncryptBlocks) {
                foregroundTube = new TubeEncrypt(foregroundTube, ((EntityDescriptor) backupDescriptor).EncKey);
                foregroundTube = new TubeChecksumTreated(foregroundTube);
            }
            else {
                foregroundTube = new TubeBlockOperation(foregroundTube, "CopyTreatedChecksum", CopyTreatedChecksum);
            }
            // The heap's capacity is the buffer degree of parallelism, the same size as the
            // read-ahead queue.
            Bridge backgroundTube = new BridgeHeap(
                foregroundTube,
                concurrencyConfig.BufferDegreeOfParallelism,
                tubeControllerOptions.GetBlockTimeout);
            inner = new TubeParallel(
                inner,
                backgroundTube,
                concurrencyConfig.DegreeOfParallelism);
            // These stages wrap the parallel section and run in this order on each block leaving
            // it. HandleCheckpoint ignores the block and calls the store session every time.
            inner = new TubeBlockOperation(inner, "WriteBlock", sessionBackupContext.WriteBlock);
            inner = new TubeBlockOperation(inner, "HandleCheckpoint",
                _ => storeBackupSession.HandleCheckpoint());
            inner = new TubeBlockOperation(inner, "HealBlock", sessionBackupContext.HealBlock);
            // Progress is reported against the change ranges when they exist, and as plain
            // progress otherwise.
            if (sourceDescriptor.ChangeRanges != null) {
                inner = new TubeFireProgressWithRanges(inner, operation, sourceDescriptor.ChangeRanges);
            }
            else {
                inner = new TubeFireProgressSimple(inner, operation);
            }
            this.InnerTube = inner;
        }

        /// <summary>
        /// The channel does nothing to blocks itself; all work happens in the stages of InnerTube.
        /// </summary>
        protected override void ProcessBlock(BlockInfo block) {
        }

        private static void CopyTreatedChecksum(BlockInfo block) {
            // Null blocks and blocks that need no treatment are left unchanged. Any other block
            // takes the compressed checksum and its current payload length as its treated values.
            if (block == null || !block.NeedsTreatment) return;
            block.TreatedLength = block.Payload.Length;
            block.TreatedChecksum = block.CompressedChecksum;
        }
    }
}
