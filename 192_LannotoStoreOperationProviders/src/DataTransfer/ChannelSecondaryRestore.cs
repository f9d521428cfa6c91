/*
 * Restores one source file through a chain of tubes. Blocks arrive through the provider's
 * BlockReceived event and are checked and put into a start queue. Each parallel lane then
 * verifies, decrypts, decompresses and optionally loads deduplicated blocks. A pump moves the
 * results into an ordered output queue, and a writer puts them into the target stream; callers
 * drain the writer through Fetch. Session events set the order of work: Prepare subscribes and
 * opens the blocks-for-transfer database, Running starts the request task, Shutdown records
 * counters and joins that task, and Cleanup unsubscribes and disposes the database.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Lannoto.Common.Core;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.DataTransfer.Tubes;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils;
using Lannoto.Common.Utils.Measurements;
using Lannoto.Store.Contracts;
using Lannoto.Store.Operation.Contracts.Restore;
using Lannoto.Store.Operation.Essential.Contracts.Progress;
using Lannoto.Store.Operation.Providers.Restore;
using Lannoto.Store.Tubes;

namespace Lannoto.Store.Operation.Providers.DataTransfer
{
    /// <summary>
    /// Acts both as a tube in the session and as the consumer-facing source, so whoever fetches
    /// from it pulls blocks out of the writer end of the chain.
    /// </summary>
    internal class ChannelSecondaryRestore : Tube, ITubeSource<BlockInfo>
    {
        #region Private Fields

        private readonly ISecondaryTargetRestoreProvider secondaryTargetRestore;
        private readonly SourceFile sourceFile;
        private readonly string blocksForTransferDbPath;
        /// <summary>
        /// Called with CorruptionType.FailedTransfer when the remote side reports a bad block, and
        /// also handed to every verify, decrypt and decompress stage so that they report their own
        /// failures.
        /// </summary>
        private readonly Action<CorruptionType> onCorruptedBlock;

        private Task requestBlocksTask;
        private BlocksForTransferDatabase blocksForTransferDb;
        /// <summary>
        /// Assigned by the request task only after RequestBlocks returns, and compared with
        /// blocksReceivedCount when the terminator arrives.
        /// </summary>
        private long blocksRequestedCount;
        private long blocksReceivedCount;
        private long blocksCorruptedCount;
        private long blocksFetchedCount;
        /// <summary>
        /// Start queue that receives validated blocks from OnBlockReceived; every lane reads from
        /// this one queue.
        /// </summary>
        private readonly ITubeSink<BlockInfo> initialSink;
        /// <summary>
        /// Writer, or the progress wrapper around it, which is the last stage that Fetch pulls
        /// from.
        /// </summary>
        private readonly ITubeSource<BlockInfo> finalSource;
        private static readonly TimeSpan progressTraceInterval = TimeSpan.FromMinutes(1);
        /// <summary>
        /// UTC time of the next "received thus far" trace, pushed forward by progressTraceInterval
        /// after each trace so it is emitted at most about once a minute.
        /// </summary>
        private DateTime nextBlockReceivedProgress;

        private readonly bool processBlankBlocks;
        private readonly bool canDeduplicateBlocks;
        /// <summary>
        /// Output queue, also given to the sequential requester so that blank blocks can be put
        /// here directly without passing through the decode lanes.
        /// </summary>
        private readonly ITubeSink<BlockInfo> writerQueue;
        #endregion

        #region Public Properties

        /// <summary>
        /// Sum of TreatedLength over accepted blocks, that is, bytes as received before decryption
        /// and decompression; corrupted blocks are not counted.
        /// </summary>
        public long TotalReceivedPayloadSize { get; private set; }
        #endregion

        #region Constructors

        public ChannelSecondaryRestore(
            TubeSession session,
            ISecondaryTargetRestoreProvider secondaryTargetRestore,
            SourceFile sourceFile,
            long nonBlankSourceSize,
            string blocksForTransferDbPath,
            EncryptionKey encryptionKey,
            Stream targetStream,
            int degreeOfParallelism,
            int bufferDegreeOfParallelism,
            long expandLimit,
            bool orderedWriterFetch,
            bool processBlankBlocks,
            VerificationChecksumMode verificationChecksumMode,
            IProgress<BaseProgress> reportProgress,
            Action<CorruptionType> onCorruptedBlock)
            : base(session)
        {
            this.secondaryTargetRestore = secondaryTargetRestore;
            this.sourceFile = sourceFile;
            this.blocksForTransferDbPath = blocksForTransferDbPath;
            this.onCorruptedBlock = onCorruptedBlock;
            this.processBlankBlocks = processBlankBlocks;
            // For example, processBlankBlocks = true makes this false whatever the fetch order, so
            // no lane gets the dedup loader and GetBlockRequester picks the sequential requester.
            this.canDeduplicateBlocks = !processBlankBlocks && !orderedWriterFetch; // dedup only makes sense when processing data blocks and we can fetch in any order

            var state = new RestoreChannelState();

            // The same transit control and RestoreChannelState are shared by the start queue and
            // the output queue.
            var queueTransitControl = session.SetupTransitControl(2);
            var queue = new TubeRestoreQueue(session, state, queueTransitControl, key: SecondaryRestoreMetrics.StartQueue);
            this.initialSink = queue;

            // One lane per degree of parallelism; all lanes read from the same start queue, and
            // each lane wraps its previous stage, so data flows from the queue outward through the
            // stages in the order they are added.
            ITubeSource<BlockInfo>[] pumpInputs = new ITubeSource<BlockInfo>[degreeOfParallelism];
            for (int i = 0; i < pumpInputs.Length; i++)
            {
                pumpInputs[i] = queue;
                // The stage order follows how the payload was treated: the treated checksum is
                // checked on the raw payload, the compressed checksum after decryption, and the
                // plain checksum after decompression. With all three flags set, a lane has six
                // stages, plus the dedup loader when allowed.
                if (verificationChecksumMode.HasFlag(VerificationChecksumMode.TreatedChecksum))
                {
                    pumpInputs[i] = new TubeVerifyBlockChecksum(session, pumpInputs[i], TubeVerifyBlockChecksum.GetTreatedChecksum, onCorruptedBlock, SecondaryRestoreMetrics.VerifyTreatedChecksum);
                }

                pumpInputs[i] = new TubeDecrypt(session, pumpInputs[i], encryptionKey, onCorruptedBlock);

                if (verificationChecksumMode.HasFlag(VerificationChecksumMode.CompressedChecksum))
                {
                    pumpInputs[i] = new TubeVerifyBlockChecksum(session, pumpInputs[i], TubeVerifyBlockChecksum.GetCompressedChecksum, onCorruptedBlock, SecondaryRestoreMetrics.VerifyCompressedChecksum);
                }

                pumpInputs[i] = new TubeDecompressQuickLz(session, pumpInputs[i], onCorruptedBlock);

                if (verificationChecksumMode.HasFlag(VerificationChecksumMode.PlainChecksum))
                {
                    pumpInputs[i] = new TubeVerifyBlockChecksum(session, pumpInputs[i], TubeVerifyBlockChecksum.GetPlaintextChecksum, onCorruptedBlock, SecondaryRestoreMetrics.VerifyPlaintextChecksum);
                }

                if (canDeduplicateBlocks)
                {
                    // Added last, after plaintext verification, and only when out-of-order fetch
                    // and non-blank processing allow deduplication.
                    pumpInputs[i] = new TubeLoadDedupedBlocks(session, pumpInputs[i], sourceFile, blocksForTransferDbPath);
                }
            }

            // orderedWriterFetch decides whether the output queue releases blocks in order to the
            // writer.
            var outputQueue = new TubeOrderedRestoreQueue(session, state, queueTransitControl, orderedFetch: orderedWriterFetch, key: SecondaryRestoreMetrics.EndQueue);

            ITubeSource<BlockInfo> storeSink =
                new TubeRestoreWriter(session, outputQueue, targetStream, state, expandLimit);

            if (reportProgress != null)
            {
                // Progress is measured against nonBlankSourceSize, with a five-second reporting
                // interval.
                storeSink = new TubeFireProgress(session, storeSink, reportProgress, nonBlankSourceSize, TimeSpan.FromSeconds(5));
            }

            this.finalSource = storeSink;
            this.writerQueue = outputQueue;

            // Pump

            new Pump<BlockInfo>(session, pumpInputs, outputQueue)
            {
                Name = "Pump2-3"
            };

            // No work starts here; requests and subscriptions begin only when the session reaches
            // Prepare and Running.
            session.StateChangedEvent.AddHandler(OnStateChangedEvent);
            session.ShutdownEvent.AddHandler(OnShutdownEvent);
            session.CleanupEvent.AddHandler(OnCleanupEvent);
        }

        private void OnStateChangedEvent(object sender, TubeSession.StateChangedEventArgs args)
        {
            switch (args.NewState)
            {
                case TubeSession.Status.Prepare:
                    // The first progress trace is due one minute after Prepare.
                    nextBlockReceivedProgress = DateTime.UtcNow + progressTraceInterval;

                    // Subscribing in Prepare, before the request task starts in Running, means
                    // replies to the first requests already find a handler.
                    secondaryTargetRestore.BlockReceived += OnBlockReceived;
                    blocksForTransferDb = new BlocksForTransferDatabase(blocksForTransferDbPath);
                    // FileMode.Open requires the database to already exist at
                    // blocksForTransferDbPath.
                    blocksForTransferDb.Open(FileMode.Open);
                    break;
                case TubeSession.Status.Running:
                    // Requests run on a pool thread so that the session thread is not blocked; the
                    // task is started with the session token.
                    requestBlocksTask = Task.Run(() => RequestBlocksFromTransferTask(), Session.CancellationToken);
                    break;
            }
        }
        #endregion

        private void RequestBlocksFromTransferTask()
        {
            Tracer.Info("Request thread started", TraceCaller);
            IBlockRequester blockRequester = GetBlockRequester();

            try
            {
                // The terminator is sent only after every request has gone out; if requesting
                // throws, no terminator is sent and the error is set on the session instead.
                blocksRequestedCount = blockRequester.RequestBlocks(sourceFile.Id);
                blockRequester.SendTermination();
            }
            catch (Exception ex)
            {
                Tracer.Info("Request thread failed", ex, TraceCaller);
                Session.SetError(ex);
                return;
            }
            finally
            {
                // Runs on failure too, when the count still holds whatever value it had before.
                Tracer.Info($"Requested {blocksRequestedCount} in total", TraceCaller);
                Tracer.Info("Request thread finished", TraceCaller);
            }
        }

        private IBlockRequester GetBlockRequester()
        {
            // The distinct requester gets no writer queue; only the sequential one needs it to put
            // blank blocks directly.
            if (canDeduplicateBlocks)
            {
                return new DistinctBlockRequester(
                    secondaryTargetRestore, 
                    Session.TransitControl, 
                    blocksForTransferDb, 
                    Session.CancellationToken);
            }

            return new SequentialBlockRequester(
                    secondaryTargetRestore,
                    this.writerQueue,
                    Session.TransitControl,
                    blocksForTransferDb,
                    Session.CancellationToken);
        }

        private void OnShutdownEvent(object sender, EventArgs args)
        {
            // Counters are recorded on every shutdown, whether or not the restore succeeded.
            Session.Statistics.Add(
                    new GenericMetric<long>(SecondaryRestoreMetrics.BlocksRequested, blocksRequestedCount),
                    new GenericMetric<long>(SecondaryRestoreMetrics.BlocksReceived, blocksReceivedCount),
                    new GenericMetric<long>(SecondaryRestoreMetrics.BlocksCorrupted, blocksCorruptedCount),
                    new GenericMetric<long>(SecondaryRestoreMetrics.BlocksFetched, blocksFetchedCount),
                    new BytesMetric(SecondaryRestoreMetrics.TotalTreatedSize, TotalReceivedPayloadSize)
                );

            if (requestBlocksTask != null)
            {
                // Waits only for a task that has left the Created state, bounded by
                // JoinTasksWaitTime; a timeout is traced and shutdown continues.
                if (requestBlocksTask?.Status != TaskStatus.Created)
                {
                    if (!requestBlocksTask.Wait(Session.Options.JoinTasksWaitTime))
                    {
                        Tracer.Warn("Timed out waiting for task to finish", TraceCaller);
                    }
                }

                try
                {
                    // Dispose can throw for a task that has not finished, for example after the
                    // wait timed out, so any exception is swallowed.
                    requestBlocksTask.Dispose();
                }
                catch
                {
                    // Must not crash
                }
            }
        }

        private void OnCleanupEvent(object sender, EventArgs args)
        {
            secondaryTargetRestore.BlockReceived -= OnBlockReceived;
            blocksForTransferDb.Dispose();
        }

        private void OnBlockReceived(object sender, BlockTransferRestore evt)
        {
            // A file id and an offset of -1 together mark the terminator, matching the
            // RequestBlock(-1, -1) sent by the requesters.
            if (evt.FileId == -1 && evt.FileOffset == -1)
            {
                Tracer.Info("Received terminator", TraceCaller);
                Tracer.Info($"Received {blocksReceivedCount} in total", TraceCaller);

                // For example, 100 requested and 98 received sets a session error and returns
                // without completing the start queue.
                if (blocksRequestedCount != blocksReceivedCount)
                {
                    Tracer.Fatal($"Block count mismatch (Requested {blocksRequestedCount})", TraceCaller);
                    Session.SetError(new InvalidOperationException("Block count mismatch"));
                    return;
                }

                // Tells the start queue that no more blocks will be put, letting the lanes drain
                // and finish.
                initialSink.CompletePut();

                return;
            }

            blocksReceivedCount++;

            // A plaintext length of -1 is the remote side's mark for a bad block: it counts as
            // received and corrupted, but is not forwarded down the chain.
            if (evt.PlaintextLength == -1)
            {
                blocksCorruptedCount++;
                Tracer.Warn("Block is bad on AOS", evt, this, "OnBlockReceived");
                onCorruptedBlock?.Invoke(CorruptionType.FailedTransfer);
            }
            else
            {
                // Every failed check below throws out of the event handler instead of setting a
                // session error.
                if (evt.PlaintextLength == 0)
                {
                    Tracer.Fatal("Received a block with length 0", evt, TraceCaller);
                    throw new InvalidOperationException("Received empty block");
                }

                if (evt.FileId != sourceFile.Id)
                {
                    Tracer.Fatal($"Source file id expected to be {sourceFile.Id}", evt, TraceCaller);
                    throw new InvalidOperationException("Source file ID mismatch");
                }

                // Because -1 and 0 are handled above, this rejects lengths below -1.
                if (evt.PlaintextLength <= 0)
                {
                    Tracer.Fatal("Received a block with an invalid length", evt, TraceCaller);
                    throw new InvalidOperationException("Received invalid length block");
                }

                // The payload must be present and exactly TreatedLength bytes long.
                if (evt.Payload == null || evt.TreatedLength != evt.Payload.Length)
                {
                    Tracer.Fatal("Received a block with a payload length mismatch", evt, TraceCaller);
                    throw new InvalidOperationException("Received invalid length block");
                }

                // Checksums and treated length go into the shared part, and the event's FileOffset
                // becomes OffsetInSource for the writer.
                var block = new BlockInfo
                {
                    SharedBlock = new BlockShared
                    {
                        PlaintextChecksum = evt.PlaintextChecksum,
                        TreatedChecksum = evt.TreatedChecksum,
                        TreatedLength = evt.TreatedLength,
                    },
                    CompressedChecksum = evt.CompressedChecksum,
                    PlaintextLength = evt.PlaintextLength,
                    EncryptionIV = evt.EncryptionIV,
                    Payload = evt.Payload,
                    OffsetInSource = evt.FileOffset
                };

                TotalReceivedPayloadSize += evt.TreatedLength;
                initialSink.Put(block);
            }

            // Checked after both good and corrupted blocks, but not after the terminator, which
            // returns earlier.
            if (DateTime.UtcNow >= nextBlockReceivedProgress)
            {
                Tracer.Info($"Received {blocksReceivedCount} ({TotalReceivedPayloadSize.FormatBytesAsHumanReadable()}) thus far", TraceCaller);
                nextBlockReceivedProgress = DateTime.UtcNow + progressTraceInterval;
            }
        }

        #region ITubeSource

        /// <summary>
        /// Delegates to the writer end and counts only successful fetches in blocksFetchedCount.
        /// </summary>
        public bool Fetch(out BlockInfo item)
        {
            bool result = finalSource.Fetch(out item);
            if (result)
            {
                this.blocksFetchedCount++;
            }

            return result;
        }
        #endregion
    }
}
