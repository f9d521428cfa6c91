/*
 * Runs disk backup and restore as pipelines of transfer units joined by bounded BlockingCollection
 * queues, with each unit's DoWork running on its own task. It also copies single file data streams
 * out of a restored disk. BackupTransferDisk picks the change ranges to read and wires reader,
 * splitter, block-processing, optional throttling, mapping-lookup and writer units, then hands the
 * task list to Run. RestoreTransferDisk does the same with reader, processing and writer units.
 * Run waits for the reader first and then for each writer, and on every path cancels the remaining
 * tasks through the shared CancellationTokenSource. The static warning list and failed-block
 * collection are reset when each transfer starts and are read back through GetWarnings and
 * GetFailedBlocks.
 */
namespace Lannoto.WindowsAgent.Providers.DataTransfer
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.IO;
    using Lannoto.Common.Encryption;
    using Lannoto.Common.Error;
    using Lannoto.Store.Contracts;
    using Lannoto.WindowsAgent.Contracts.Data;
    using Lannoto.WindowsAgent.Contracts.Data.Hardware;
    using Lannoto.WindowsAgent.Contracts.Interfaces;
    using Lannoto.WindowsAgent.Contracts.Interfaces.Repository;
    using Lannoto.WindowsAgent.Providers.DataTransfer.Components;
    using Contracts;
    using Contracts.Exceptions;
    using Resources.Strings;
    using Lannoto.Common.Tracing.Sources;
    using WindowsAgent.Common;

    /// <summary>
    /// Data transfer provider for disk backup and restore.
    /// </summary>
    public class DataTransferProvider : IDataTransfer
    {
        /// <summary>
        /// The store and folder paths may be null: store calls go through the null-conditional
        /// operator, and with no folder paths every thread-count override reads as 0.
        /// </summary>
        public DataTransferProvider(IStore storeProvider, ITraceSource logger, IFolderPaths folderPaths)
        {
            this.storeProvider = storeProvider;
            // A null logger is replaced by a new TraceSource, so the many log calls below never
            // run on null.
            this.log = logger ?? new TraceSource(string.Empty, true);
            this.folderPaths = folderPaths;
        }

        #region Public Members

        /// <summary>
        /// Progress report event handler.
        /// </summary>
        public event ProgressEventHandler progressReport;

        /// <summary>
        /// Stop the DataTransfer. .
        /// </summary>
        public void StopTransfer()
        {
            try
            {
                // The field still points at the last transfer's token source after that transfer
                // disposes it, so a late stop throws ObjectDisposedException, which is ignored
                // below; before any transfer the field is null and the call is skipped.
                this.cancelTokenSource?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // The transfer has already finished and released its token source.
            }
        }

        /// <summary>
        /// Reads the static list, so it also returns warnings added through other instances since
        /// the last transfer started.
        /// </summary>
        public List<string> GetWarnings()
        {
            return DataTransferProvider.WarningList.GetWarnings();
        }

        /// <summary>
        /// Returns a snapshot copy of the static collection; it is replaced with an empty one at
        /// the start of every transfer.
        /// </summary>
        public List<long> GetFailedBlocks()
        {
            return DataTransferProvider.FailedBlocks.ToList();
        }

        #region BackupTransferDisk

        /// <summary>
        /// Backup the DataTransfer.
        /// </summary>
        public void BackupTransferDisk(string diskIdentifier, string diskMetadata,
            EncryptionKey encryptionKey, System.IO.Stream inputStream, bool fullBackup, bool fileBackup,
            SortedDictionary<long, long> reportedChangeRanges, int maxKiloBitsPerSecond, bool concurrentWrites, int numCorruptedBlocksOverride = 0)
        {
            // Both statics are shared by all instances and are reset here at the start of each
            // backup, so results from an earlier transfer are lost once a new one begins.
            DataTransferProvider.WarningList.Clear();
            DataTransferProvider.FailedBlocks = new BlockingCollection<long>();
            try
            {
                log.Info("Initiating backup transfer...", this, nameof(BackupTransferDisk));

                // The lock serializes transfers on this instance only. The new token source is
                // stored in the field so that StopTransfer and Run can cancel it, and the using
                // block disposes it when the transfer ends.
                lock (this)
                {
                    // Initialize Data Transfer
                    using (CancellationTokenSource cancelTokenSource = this.cancelTokenSource = new CancellationTokenSource())
                    {
                        CancellationToken cancelToken = this.cancelTokenSource.Token;
                        // With a null store, sourceFile is null, which makes the block-level
                        // branch below throw InvalidDataFromPreviousBackup.
                        var sourceFile = this.storeProvider?.MappingOperations.GetSourceFileForDisk(diskMetadata);
                        log.Info($"Full backup: {fullBackup}", this, nameof(BackupTransferDisk));
                        log.Info($"Full backup: {fileBackup}", this, nameof(BackupTransferDisk));
                        if (reportedChangeRanges == null)
                        {
                            log.Info("Change ranges is null", this, nameof(BackupTransferDisk));
                        }
                        else
                        {
                            log.Info($"Received transfer request with {reportedChangeRanges.Count} change ranges.", this, nameof(BackupTransferDisk));
                        }

                        SortedDictionary<long, long> updatedChangeBoundaries;

                        // Range selection: a file backup with no previous mapping uses the
                        // reported ranges unchanged, even when they are null; a full block backup
                        // reads the whole stream; an incremental block backup realigns the
                        // reported ranges against the previous mapping and needs that mapping to
                        // exist.
                        if (fileBackup)
                        {
                            // A source file that is null or has size 0 counts as having no earlier
                            // backup.
                            if (sourceFile == null || sourceFile.Size == 0)
                            {
                                //Bare metal backup scenario
                                updatedChangeBoundaries = reportedChangeRanges;
                            }
                            else
                            {
                                log.Info($"Got previous mapping data.", this, nameof(BackupTransferDisk));

                                updatedChangeBoundaries = this.storeProvider?.MappingOperations.GetRealignedChangeBoundaries(reportedChangeRanges, sourceFile, inputStream.Length);
                                log.Info($"Updated change ranges.", this, nameof(BackupTransferDisk));
                            }
                        }
                        else if (fullBackup)
                        {
                            log.Info("No previous mapping data.", this, nameof(BackupTransferDisk));
                            // A single range starts at offset 0 and covers inputStream.Length
                            // bytes, so the whole stream is read whatever ranges were reported.
                            updatedChangeBoundaries = new SortedDictionary<long, long>() {{0, inputStream.Length}};
                            log.Info("Override change ranges with one change range for full file.", this, nameof(BackupTransferDisk));
                        }
                        else
                        {
                            // An incremental backup with no reported ranges is widened to the
                            // whole stream before realignment, rather than reading nothing.
                            if (reportedChangeRanges == null || reportedChangeRanges.Count == 0)
                            {
                                //needed to workaround bug in NTFS ChangeTracker that returns empty change list for "0" change range
                                log.Info("Change ranges not specified - Override change ranges with one change range for full file.", this, nameof(BackupTransferDisk));
                                reportedChangeRanges = new SortedDictionary<long, long> { { 0, inputStream.Length } };
                            }

                            log.Info("Getting previous mapping data...", this, nameof(BackupTransferDisk));

                            // An incremental backup cannot proceed without the earlier mapping, so
                            // it fails here before any queue or task is created.
                            if (sourceFile == null || sourceFile.Size == 0)
                            {
                                throw new LannotoError("InvalidDataFromPreviousBackup", typeof(WindowsAgentStrings));
                            }

                            log.Info($"Got previous mapping data.", this, nameof(BackupTransferDisk));

                            updatedChangeBoundaries = this.storeProvider?.MappingOperations.GetRealignedChangeBoundaries(reportedChangeRanges, sourceFile, inputStream.Length);
                            log.Info($"Updated change ranges.", this, nameof(BackupTransferDisk));
                        }

                        // Setup queues
                        log.Info("Setting up queues...", this, nameof(BackupTransferDisk));
                        // Each stage writes into a queue bounded at Constants.QueueSize, so a slow
                        // downstream stage blocks the upstream one instead of letting buffered
                        // blocks grow without limit.
                        BlockingCollection<BlockInfoEx> readerOutputQueue = new BlockingCollection<BlockInfoEx>(Constants.QueueSize);
                        BlockingCollection<BlockInfoEx> splitterOutputQueue = new BlockingCollection<BlockInfoEx>(Constants.QueueSize);
                        BlockingCollection<BlockInfoEx> processBlockOutputQueue = new BlockingCollection<BlockInfoEx>(Constants.QueueSize);
                        BlockingCollection<BlockInfoEx> throttlingOutputQueue = new BlockingCollection<BlockInfoEx>(Constants.QueueSize);
                        BlockingCollection<BlockInfoEx> writerOutputQueue = new BlockingCollection<BlockInfoEx>(Constants.QueueSize);

                        log.Info("Setting up transfer units...", this, nameof(BackupTransferDisk));
                        // This one ReaderState instance is shared by the reader, the
                        // mapping-lookup unit and the writer. Its event starts in the signaled
                        // state.
                        ReaderState readerState = new ReaderState
                        {
                            StopReaderEvent = new ManualResetEventSlim(true),
                            ReaderSentAllBlocks = false
                        };
                        // The reader receives the progress handler and the corrupted-block
                        // override passed in by the caller.
                        TransferUnitReadBackup transferUnitRead =
                            new TransferUnitReadBackup(diskIdentifier, inputStream, readerOutputQueue, updatedChangeBoundaries, cancelToken,
                                log, readerState, this.progressReport, numCorruptedBlocksOverride);
                        TransferUnitSplit transferUnitSplit =
                            new TransferUnitSplit(readerOutputQueue, splitterOutputQueue, cancelToken, log);
                        TransferUnitProcessBlock transferUnitProcessBlock =
                            new TransferUnitProcessBlock(splitterOutputQueue, processBlockOutputQueue, encryptionKey, cancelToken, this.storeProvider,
                                log, false, false);

                        // With no rate limit the throttling stage is skipped, and
                        // throttlingOutputQueue is pointed at the processing output queue so the
                        // mapping-lookup unit reads directly from the processing threads.
                        TransferUnitThrottling transferUnitThrottling = null;
                        if (maxKiloBitsPerSecond > 0)
                        {
                            transferUnitThrottling = new TransferUnitThrottling(processBlockOutputQueue,
                                throttlingOutputQueue, cancelToken, log, maxKiloBitsPerSecond);
                        }
                        else
                        {
                            throttlingOutputQueue = processBlockOutputQueue;
                        }

                        // Processing and writer counts come from override files when present,
                        // otherwise from constants chosen by concurrentWrites.
                        var numProcessingThreads = GetNumProcessingThreads(concurrentWrites);
                        var numWriterThreads = GetNumWriterThreads(concurrentWrites);

                        // The threshold is three blocks per processing thread, but never below 32.
                        // For example, 8 threads give 24, which is raised to 32, while 16 threads
                        // give 48.
                        var cachedBlocksThreshold = numProcessingThreads * 3;
                        if (cachedBlocksThreshold < 32)
                        {
                            cachedBlocksThreshold = 32;
                        }
                        log.Info($"Setting cached blocks threshold in transfer unit lookup mapping to {cachedBlocksThreshold}", this, nameof(BackupTransferDisk));

                        TransferUnitLookupMapping transferUnitLookupMapping =
                            new TransferUnitLookupMapping(throttlingOutputQueue, writerOutputQueue, sourceFile, this.storeProvider, cancelToken, log,
                                inputStream.Length, cachedBlocksThreshold, readerState);
                        TransferUnitWriteBackup transferUnitWriteBackup =
                            new TransferUnitWriteBackup(writerOutputQueue, this.storeProvider, readerState, cancelToken, log);

                        // Run depends on the order in which tasks are added: the reader must be at
                        // index 0, and the writer tasks must be the last entries in the list.
                        List<Task> taskCollection = new List<Task>();
                        log.Info("Starting tasks...", this, nameof(BackupTransferDisk));

                        // Passing the token to StartNew only stops a task that has not started
                        // yet; stopping a running unit depends on that unit checking the token
                        // itself.
                        taskCollection.Add(
                            Task.Factory.StartNew(
                                () => {
                                    transferUnitRead.DoWork();
                                },
                                cancelToken)
                        );

                        taskCollection.Add(
                            Task.Factory.StartNew(
                                () => {
                                    transferUnitSplit.DoWork();
                                },
                                cancelToken)
                        );

                        log.Info($"Will start {numProcessingThreads} threads for processing and {numWriterThreads} for writing", this, nameof(BackupTransferDisk));

                        for (var n = 0; n < numProcessingThreads; n++)
                        {
                            taskCollection.Add(
                                Task.Factory.StartNew(
                                    () => {
                                        transferUnitProcessBlock.DoWork();
                                    },
                                    cancelToken)
                            );
                        }

                        taskCollection.Add(
                            Task.Factory.StartNew(
                                () => {
                                    transferUnitLookupMapping.DoWork();
                                },
                                cancelToken)
                        );

                        if (transferUnitThrottling != null)
                        {
                            log.Info("Starting throttling transfer unit", this, nameof(BackupTransferDisk));

                            taskCollection.Add(
                                Task.Factory.StartNew(
                                    () =>
                                    {
                                        transferUnitThrottling.DoWork();
                                    },
                                    cancelToken)
                            );
                        }


                        // Writers are added last so they occupy the final numWriterThreads slots.
                        // For example, with 4 processing threads, no throttling and 2 writers, the
                        // list is reader, splitter, 4 processors, lookup and 2 writers, with the
                        // writers at indices 7 and 8.
                        for (var n = 0; n < numWriterThreads; n++)
                        {
                            taskCollection.Add(
                                Task.Factory.StartNew(
                                    () =>
                                    {
                                        transferUnitWriteBackup.DoWork();
                                    },
                                    cancelToken)
                            );
                        }


                        // Run returns only after the reader and every writer have finished;
                        // otherwise it throws, and the stats and byte counts below are skipped.
                        log.Info("Completed starting tasks.", this, nameof(BackupTransferDisk));

                        // Run tasks
                        this.Run(taskCollection, false, numWriterThreads);

                        // Task transferring finished, dump stats
                        transferUnitRead.DumpStats();
                        // Stats are dumped only on success; the throttling unit has no dump here.
                        transferUnitSplit.DumpStats();
                        transferUnitProcessBlock.DumpStats();
                        transferUnitLookupMapping.DumpStats();
                        transferUnitWriteBackup.DumpStats();
                        log.Info("Completed.", this, nameof(BackupTransferDisk));

                        // These counters are set only when the transfer completes, so after a
                        // failure they keep the values from the previous transfer.
                        this.bytesReadFromSource = transferUnitRead.GetBytesRead();
                        this.actualBytesWritten = transferUnitWriteBackup.GetBytesWritten();
                    }
                }
            }
            catch (AggregateException)
            {
                // AggregateException from Run passes through unwrapped; every other failure,
                // including the missing-mapping error above, is logged and wrapped in
                // DataTransferException.
                throw;
            }
            catch (Exception ex)
            {
                log.Error("Encountered exception.", ex, this, nameof(BackupTransferDisk));
                throw new DataTransferException(ex);
            }
        }

        #endregion


        #region RestoreTransferDisk
        /// <summary>
        /// Restore the DataTransfer.
        /// </summary>
        public void RestoreTransferDisk(string diskIdentifier, string diskMetadata,
            EncryptionKey encryptionKey, long totalSize,
            DateTime versionTimestamp, System.IO.Stream outputStream, List<VolumeDetails> volumeDetails,
            List<string> excludedVolumes, bool skipCorrupted = false)
        {
            // Restore resets the same shared statics as backup, so a warning added before the
            // restore starts is cleared here.
            DataTransferProvider.WarningList.Clear();
            DataTransferProvider.FailedBlocks = new BlockingCollection<long>();
            try
            {
                log.Info("Initiating restore transfer...", this, nameof(RestoreTransferDisk));

                lock (this)
                {
                    // As in backup, the field holds the live token source so StopTransfer can
                    // cancel this restore.
                    using (CancellationTokenSource cancelTokenSource = this.cancelTokenSource = new CancellationTokenSource())
                    {
                        CancellationToken cancelToken = this.cancelTokenSource.Token;

                        // Setup queues
                        log.Info("Setting up queues...", this, nameof(RestoreTransferDisk));
                        BlockingCollection<BlockInfoEx> readerOutputQueue = new BlockingCollection<BlockInfoEx>(Constants.QueueSize);
                        BlockingCollection<BlockInfoEx> processBlockOutputQueue = new BlockingCollection<BlockInfoEx>(Constants.QueueSize);


                        log.Info("Setting up transfer units for previous timestamp: " + versionTimestamp.ToLongDateString() + " " + versionTimestamp.ToLongTimeString(), this, nameof(RestoreTransferDisk));
                        // The reader takes the excluded volumes and volume details, and no change
                        // ranges are computed for a restore.
                        TransferUnitReadRestore transferUnitRead =
                            new TransferUnitReadRestore(readerOutputQueue, this.storeProvider, diskMetadata, volumeDetails, excludedVolumes, cancelToken, log);

                        // The processing unit used for backup is reused here with no store, and it
                        // is given the skipCorrupted flag from the caller.
                        TransferUnitProcessBlock transferUnitProcessBlock =
                            new TransferUnitProcessBlock(readerOutputQueue, processBlockOutputQueue, encryptionKey, cancelToken, null, log, true, skipCorrupted);

                        TransferUnitWriteRestore transferUnitWrite =
                            new TransferUnitWriteRestore(diskIdentifier, totalSize, processBlockOutputQueue, outputStream, cancelToken, log, progressReport);

                        // Start tasks
                        List<Task> taskCollection = new List<Task>();
                        log.Info("Starting tasks...", this, nameof(RestoreTransferDisk));
                        taskCollection.Add(
                            Task.Factory.StartNew(
                                () => {
                                    transferUnitRead.DoWork();
                                },
                                cancelToken)
                        );

                        // Restore always uses Constants.ParallelThreads processing tasks and
                        // ignores the override files used by backup.
                        for (int n = 0; n < Constants.ParallelThreads; ++n)
                        {
                            taskCollection.Add(
                                Task.Factory.StartNew(
                                    () => {
                                        transferUnitProcessBlock.DoWork();
                                    },
                                    cancelToken)
                            );
                        }

                        // The single writer is added last, which matches Run's default of one
                        // writer at the end of the list.
                        taskCollection.Add(
                            Task.Factory.StartNew(
                                () => {
                                    transferUnitWrite.DoWork();
                                },
                                cancelToken)
                        );
                        // Run is called with restore set to true, so any failure is reported with
                        // a TransferUnitException created for the restore case.
                        log.Info("Completed starting tasks.", this, nameof(RestoreTransferDisk));

                        // Run tasks
                        this.Run(taskCollection, true);

                        // Task transferring finished, dump stats
                        transferUnitRead.DumpStats();
                        transferUnitProcessBlock.DumpStats();
                        transferUnitWrite.DumpStats();

                        // Unlike backup, restore also records how many zero bytes the writer
                        // produced.
                        this.bytesReadFromSource = transferUnitRead.GetBytesRead();
                        this.actualBytesWritten = transferUnitWrite.GetBytesWritten();
                        this.zeroBytesWritten = transferUnitWrite.GetZeroBytesWritten();
                    }
                }

                log.Info("Completed.", this, nameof(RestoreTransferDisk));
            }
            catch (AggregateException)
            {
                throw;
            }
            catch (Exception ex)
            {
                log.Info("Encountered exception.", this, nameof(RestoreTransferDisk));
                // The restore path logs the failure at Info level and then wraps it in
                // DataTransferException.
                throw new DataTransferException(ex);
            }
        }
        #endregion

        #region RestoreTransferFile
        /// <summary>
        /// Copies one data stream of a file out of the restored disk. The runs come in file order,
        /// as the parser lists them, and the last one is cut at the file size. A resident stream
        /// has no runs: its bytes are read from its byte offset.
        /// </summary>
        public void RestoreTransferFile(ulong fileFrn, ulong dataStreamIndex, INtfsParser ntfsParser, Stream inputStream, Stream outputStream)
        {
            // The file size caps the total bytes copied and is shared across all runs.
            long remaining = (long)ntfsParser.GetFileSize(fileFrn, dataStreamIndex);
            // A resident stream becomes a single range at its byte offset with the full file size
            // as its length. Otherwise the parser's ranges map disk offset to run length and are
            // read in the order the dictionary enumerates them.
            var ranges = ntfsParser.IsResident(fileFrn, dataStreamIndex)
                ? new Dictionary<long, long> { { (long)ntfsParser.GetByteOffset(fileFrn, dataStreamIndex), remaining } }
                : ntfsParser.GetDataStreamRanges(fileFrn, dataStreamIndex);
            var buffer = new byte[Constants.ReadBufferSize];

            foreach (var range in ranges)
            {
                // Once the file size has been reached, any remaining runs are skipped.
                if (remaining <= 0)
                    break;

                // Each run is read by seeking the input, so the input stream must support setting
                // Position.
                inputStream.Position = range.Key;
                // The last run is cut at the file size. For example, with size 10000 and runs of
                // 4096 and 8192 bytes, the first run copies 4096 bytes, leaving 5904, and the
                // second run copies min(8192, 5904) = 5904 bytes.
                long toCopy = Math.Min(range.Value, remaining);
                while (toCopy > 0)
                {
                    // Reads are limited to the buffer size, so the cast to int never overflows; a
                    // short read simply loops again for the rest.
                    int read = inputStream.Read(buffer, 0, (int)Math.Min(buffer.Length, toCopy));
                    // A zero-byte read before the run is finished means the disk image is shorter
                    // than the run, and the exception message reports the offset where the run
                    // ends.
                    if (read <= 0)
                        throw new EndOfStreamException($"The disk ends before offset {range.Key + range.Value}.");

                    outputStream.Write(buffer, 0, read);
                    toCopy -= read;
                    remaining -= read;
                    // These counters add to whatever the last disk transfer left in them rather
                    // than starting from zero. This method takes no lock and no cancellation
                    // token.
                    this.bytesReadFromSource += read;
                    this.actualBytesWritten += read;
                }
            }
        }
        #endregion


        #endregion Public Members

        #region Private Members
        /// <summary>
        /// Names the kind of task Run expects to finish next, and is used to check that the
        /// pipeline completes in order.
        /// </summary>
        private enum ExpectedTask
        {
            Reader,
            Writer
        }

        /// <summary>
        /// Waits for any task to finish and returns its index. It throws if that task faulted, if
        /// cancellation was requested, or if the finished task is not the expected reader or one of
        /// the remaining writers.
        /// </summary>
        private int WaitForNextTask(List<Task> taskCollection, ExpectedTask nextExpectedTask, int remainingWriters = 1)
        {
            log.Info("Waiting for the next task: Expecting " + nextExpectedTask.ToString(), this, nameof(WaitForNextTask));

            // The caller removes each returned task from the list, so a finished task is not
            // returned again by the next WaitAny.
            var taskPosition = Task.WaitAny(taskCollection.ToArray());

            log.Info($"Task completed at position: {taskPosition}", this, nameof(WaitForNextTask));
            // Task.Exception is an AggregateException, so Run handles it in its aggregate catch.
            // The faulted task is removed first so it is not waited on again during cancellation.
            if (taskCollection[taskPosition].IsFaulted)
            {
                log.Info($"Task {taskPosition} is faulted.", this, nameof(WaitForNextTask));
                var exception = taskCollection[taskPosition].Exception;
                taskCollection.RemoveAt(taskPosition);
                throw exception;
            }

            // A stop requested through StopTransfer shows up here when some task ends. The
            // exception is thrown directly rather than wrapped, so Run's generic catch records it
            // and the transfer ends in an AggregateException.
            if (this.cancelTokenSource.IsCancellationRequested)
            {
                throw new OperationCanceledException();
            }

            log.Info("Checking task position...", this, nameof(WaitForNextTask));
            // Writers are the last remainingWriters entries. For example, with 8 tasks left and 2
            // writers, any index below 6 is an error; after one writer is removed, 7 tasks with 1
            // writer give a threshold of 6 again.
            var startingWriterPosition = taskCollection.Count - remainingWriters;
            // The reader is checked against index 0 because it is always added first and is the
            // first task awaited.
            if ((nextExpectedTask == ExpectedTask.Reader && taskPosition != 0) ||
                (nextExpectedTask == ExpectedTask.Writer && taskPosition < startingWriterPosition))
            {
                log.Info($"Next expected task: {nextExpectedTask}," +
                                          $" task index {taskPosition}," +
                                          $" starting writer position {startingWriterPosition}", this, nameof(WaitForNextTask));
                throw new LannotoError("InvalidProgramError", typeof(WindowsAgentStrings));
            }

            return taskPosition;
        }

        /// <summary>
        /// Cancels the shared token and then waits up to one hour for every remaining task. A
        /// timeout is not reported, and only cancellation exceptions are absorbed.
        /// </summary>
        private void CancelRemainingTasks(List<Task> taskCollection)
        {
            this.cancelTokenSource?.Cancel();
            log.Info("Sent cancellation token. Waiting...", this, nameof(CancelRemainingTasks));
            try
            {
                // block until all tasks are canceled, preferably within an hour
                Task.WaitAll(taskCollection.ToArray(), TimeSpan.FromHours(1));
            }
            catch (AggregateException ae)
            {
                log.Info("Caught aggregate exception.", this, nameof(CancelRemainingTasks));
                // Handle rethrows a new AggregateException containing the non-cancellation
                // exceptions, which Run's finally block collects.
                ae.Handle(ex =>
                {
                    if (ex is OperationCanceledException)
                    {
                        log.Info("Swallow canceled exception.", this, nameof(CancelRemainingTasks));
                    }

                    return ex is OperationCanceledException;
                });
            }
        }

        /// <summary>
        /// Drives a started pipeline to completion: it waits for the reader, then for numWriters
        /// writers, and then always cancels whatever is left. Every non-cancellation failure is
        /// gathered into a single flattened AggregateException that ends with a
        /// TransferUnitException.
        /// </summary>
        private void Run(List<Task> taskCollection, bool restore = false, int numWriters = 1)
        {
            List<Exception> taskExceptions = new List<Exception>();
            try
            {
                log.Info("Running task list...", this, nameof(Run));

                // The reader must finish first; if a middle stage or a writer finishes earlier,
                // WaitForNextTask throws InvalidProgramError.
                int taskPosition = WaitForNextTask(taskCollection, ExpectedTask.Reader, 1);
                taskCollection.RemoveAt(taskPosition);
                // numWriters counts down so that each wait knows how many writer slots remain at
                // the end of the shrinking list.
                for (; numWriters > 0; numWriters--)
                {
                    taskPosition = WaitForNextTask(taskCollection, ExpectedTask.Writer, numWriters);
                    taskCollection.RemoveAt(taskPosition);
                }


                log.Info("Completed.", this, nameof(Run));
            }
            catch (AggregateException ae1)
            {
                log.Info("Caught aggregate exception.", this, nameof(Run));
                // Returning true marks every inner exception as handled, so nothing escapes here;
                // only the non-cancellation ones are kept to be rethrown at the end.
                ae1.Handle(ex1 =>
                {
                    if (ex1 is OperationCanceledException)
                    {
                        log.Info("Swallow canceled exception.", this, nameof(Run));
                    }
                    else
                    {
                        taskExceptions.Add(ex1);
                    }

                    return true;
                });
            }
            catch (Exception ex)
            {
                // This catch records the errors WaitForNextTask raises itself: the cancellation
                // exception and InvalidProgramError.
                log.Info("Generic task exception.", this, nameof(Run));
                taskExceptions.Add(ex);
            }
            finally
            {
                // Cancellation runs even after a clean finish, so the splitter, processing and
                // lookup tasks that are still running are stopped before the method returns.
                try
                {
                    log.Info("Cancelling remaining tasks.", this, nameof(Run));
                    this.CancelRemainingTasks(taskCollection);

                }
                catch (Exception ex)
                {
                    taskExceptions.Add(ex);
                }
            }
            
            if (taskExceptions.Count > 0)
            {
                // The TransferUnitException marks which direction failed, and Flatten unwraps any
                // nested aggregate exceptions into a single level.
                taskExceptions.Add(new TransferUnitException(restore));
                throw new AggregateException(taskExceptions).Flatten();
            }
            log.Info("Exiting...", this, nameof(Run));
        }

        /// <summary>
        /// Returns the value from the last completed disk transfer plus any bytes added by
        /// RestoreTransferFile since then.
        /// </summary>
        public long GetBytesReadFromSource()
        {
            return this.bytesReadFromSource;
        }

        public long GetBytesWrittenToDestination()
        {
            return this.actualBytesWritten;
        }

        public long GetZeroBytesWrittenToDestination()
        {
            return this.zeroBytesWritten;
        }

        /// <summary>
        /// Returns the integer stored in the named file under the override folder. It returns 0
        /// when there are no folder paths, the file is missing, or its text does not parse, and
        /// callers treat 0 as no override.
        /// </summary>
        private int GetIntFromOverride(string overrideFileName)
        {
            string overridePath = null;

            if (this.folderPaths != null)
            {
                overridePath = Path.Combine(this.folderPaths.OverrideFolder, overrideFileName);
            }

            int numCorruptedBlocksOverride;
            if (!string.IsNullOrEmpty(overridePath) && File.Exists(overridePath) && int.TryParse(File.ReadAllText(overridePath), out numCorruptedBlocksOverride))
            {
                return numCorruptedBlocksOverride;
            }

            return 0;
        }

        /// <summary>
        /// A non-zero override wins; otherwise concurrent writes use
        /// Constants.ConcurrentWritesThreads and all other transfers use Constants.ParallelThreads.
        /// </summary>
        private int GetNumProcessingThreads(bool concurrentWrites)
        {
            int numProcessingThreads = this.GetIntFromOverride("num_processing_threads.txt");
            if (numProcessingThreads == 0 && concurrentWrites == true)
            {
                numProcessingThreads = Constants.ConcurrentWritesThreads;
            }
            else if (numProcessingThreads == 0)
            {
                numProcessingThreads = Constants.ParallelThreads;
            }

            return numProcessingThreads;
        }

        /// <summary>
        /// Without concurrent writes there is always exactly one writer; with them, a non-zero
        /// override or else Constants.ConcurrentWritesThreads is used.
        /// </summary>
        private int GetNumWriterThreads(bool concurrentWrites)
        {
            int numWriterThreads = 1;

            if (concurrentWrites == true)
            {
                numWriterThreads = this.GetIntFromOverride("num_writer_threads.txt");
                if (numWriterThreads == 0 && concurrentWrites == true)
                {
                    numWriterThreads = Constants.ConcurrentWritesThreads;
                }
                else if (numWriterThreads == 0)
                {
                    numWriterThreads = 1;
                }
            }

            return numWriterThreads;
        }

        /// <summary>
        /// Adds a JSON warning to the shared list. Both transfer methods clear that list when they
        /// start, so the warning is kept only if it is added after the transfer has begun.
        /// </summary>
        public void AddRestoreWithWarning()
        {
            var jsonWarning = new ErrorInfo("RestoreWithWarningsOverrideFilePresent", typeof(WindowsAgentStrings));
            DataTransferProvider.WarningList.Add(jsonWarning.ToJsonString());
        }

        private readonly ITraceSource log;
        private readonly IFolderPaths folderPaths;
        private long zeroBytesWritten;
        private long actualBytesWritten;
        private long bytesReadFromSource;
        /// <summary>
        /// Replaced by each disk transfer and disposed when that transfer ends, yet it stays
        /// referenced afterwards; StopTransfer and Run cancel through this field.
        /// </summary>
        private CancellationTokenSource cancelTokenSource;
        private readonly IStore storeProvider;
        /// <summary>
        /// Static and mutable, so every instance and every transfer in the process shares these two
        /// collections.
        /// </summary>
        public static WarningList WarningList = new WarningList();
        public static BlockingCollection<long> FailedBlocks = new BlockingCollection<long> ();
        #endregion
    }
}
