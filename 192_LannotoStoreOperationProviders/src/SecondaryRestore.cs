/*
 * Runs a secondary restore: it downloads the block mapping into a local database, then restores
 * each source file in turn through a ChannelSecondaryRestore, each run in its own tube session and
 * writing into a stream the caller supplies. A background thread forwards the latest progress to
 * the server. It is fed by RestoreProgress instances that share one pending-progress object and
 * one lock with it. Corrupted blocks are counted across all files and fail the operation once a
 * configured limit is passed. SetupRestore must be called before RestoreEntity, which relies on
 * the descriptor, operation state and progress sink set there.
 */
using Lannoto.Common.Core;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Factories;
using Lannoto.Common.Utils;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Interfaces;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Operation.Essential.Contracts.Progress;
using Lannoto.Store.Operation.Contracts;
using Lannoto.Store.Operation.Contracts.Restore;
using Lannoto.Store.Operation.Providers.DataTransfer;
using Lannoto.Store.Operation.Providers.Restore;
using Lannoto.Store.Operation.Resource.Properties;
using Lannoto.Store.Tubes;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Lannoto.Store.Operation.Providers {
    public class SecondaryRestore {
        private readonly ISecondaryTargetRestoreProvider restoreProvider;

        private readonly IRestoreOptions restoreOptions;

        private readonly ITubeOptions tubeOptions;

        private readonly IConcurrencyConfig concurrencyConfig;

        private SecondaryRestoreOpDescriptor descriptor;

        private OperationState operationState;

        private IProgress<SecondaryRestoreProgress> progress;

        /// <summary>
        /// Set in RestoreEntity's finally block so that ProgressThread leaves its loop.
        /// </summary>
        private bool ended = false;

        /// <summary>
        /// Counted with Interlocked, so concurrent callbacks each see a distinct count.
        /// </summary>
        private int corruptedBlockCount;

        private readonly object progressLock = new object();

        /// <summary>
        /// Holds the latest progress not yet sent to the server and is guarded by progressLock;
        /// Current of -1 means nothing is pending.
        /// </summary>
        private readonly SecondaryRestoreProgress pendingProgress = new SecondaryRestoreProgress();

        public SecondaryRestore(ISecondaryTargetRestoreProvider restoreProvider, IRestoreOptions restoreOptions, ITubeOptions tubeOptions, IConcurrencyConfig concurrencyConfig) {
            this.restoreProvider = restoreProvider;
            this.tubeOptions = tubeOptions;
            this.restoreOptions = restoreOptions;
            this.concurrencyConfig = concurrencyConfig;
        }

        public void SetupRestore(SecondaryRestoreOpDescriptor desc, IProgress<SecondaryRestoreProgress> progress, OperationState operationState) {
            descriptor = desc ?? throw new ArgumentNullException("Restore descriptor must be supplied");
            this.operationState = operationState;
            this.progress = progress;
        }

        /// <summary>
        /// The first corruption adds one warning to the operation state. The call that brings the
        /// count to MaximumCorruptedBlocks + 1 throws, so with a limit of 10 the eleventh corrupted
        /// block fails the operation.
        /// </summary>
        private void OnCorruptedBlock(CorruptionType corruptionType) {
            var corrupted = Interlocked.Increment(ref corruptedBlockCount);

            if (corrupted == 1) {
                var warning = new ErrorInfo("CorruptedBlocksInRestoreWarning", typeof(Resource.Properties.Resources));
                operationState.AddWarning(warning);
            }

            if (corrupted == (restoreOptions.MaximumCorruptedBlocks + 1)) {
                Tracer.Fatal($"Exceeded limit of {restoreOptions.MaximumCorruptedBlocks} corrupted blocks, failing operation. " +
                    $"Last encountered corruption type {corruptionType}");
                throw new OperationException("CorruptedBlocksInRestore");
            }
        }

        /// <summary>
        /// Restores every source file listed in the downloaded mapping. It returns the summed
        /// mapping sizes as RestoredSize and the payload bytes received across all channels as
        /// TransmittedSize. A failing channel records a local failure in the operation state, and
        /// the loop moves on to the next file.
        /// </summary>
        public RestoreOperationResult RestoreEntity(Func<SourceFile, ILease<Stream>> streamFactory, bool orderedWriterFetch, bool processBlankBlocks) {
            Tracer.Info("Operation descriptor", descriptor);

            Thread progressThread = null;

            try {
                progressThread = Threads.Create(() => { ProgressThread(); }, "ProgressThread");
                progressThread.Start();

                // blockmaps maps each source file id to its size in the mapping; every file read
                // from the database needs an entry, since later lookups index it directly.
                var dbPath = restoreProvider.DownloadMappingToDatabase(descriptor.TempFolder, processBlankBlocks, out var blockmaps);

                var totalAcross = blockmaps.Values.Sum();
                Tracer.Info($"Total size without blank blocks: {totalAcross}");

                var result = new RestoreOperationResult() { RestoredSize = totalAcross };

                IList<SourceFile> sourceFiles = null;

                // The database is opened here only to list the source files and is closed before
                // any transfer starts; each channel is given the path instead.
                using (var db = new BlocksForTransferDatabase(dbPath)) {
                    db.Open(FileMode.Open);

                    sourceFiles = db.GetSourceFiles().ToList();
                }

                var totalTime = Stopwatch.StartNew();

                long finishedSourceFilesProcessed = 0;

                foreach (var sourceFile in sourceFiles) {
                    operationState.CancellationToken.ThrowIfCancellationRequested();

                    Tracer.Info("Restoring source file : ", sourceFile);

#pragma warning disable CS0728 // Possibly incorrect assignment to local which is the argument to a using or lock statement
                    // Offsets channel progress by the sizes of the files already finished, so
                    // reports stay cumulative: with 1000 done and a channel reporting 250, the
                    // server sees 1250 of totalAcross.
                    var progress = new RestoreProgress(this.progress, progressLock, pendingProgress, totalAcross, finishedSourceFilesProcessed);
#pragma warning restore CS0728 // Possibly incorrect assignment to local which is the argument to a using or lock statement

                    using (var sourceStreamLease = streamFactory(sourceFile))
                    using (var tubeSession = new TubeSession(tubeOptions, concurrencyConfig, operationState.CancellationToken, tracer: null)) {
                        var restore = new ChannelSecondaryRestore(
                            tubeSession,
                            restoreProvider,
                            sourceFile,
                            blockmaps[sourceFile.Id],
                            dbPath,
                            descriptor.EncryptionKey,
                            sourceStreamLease.Instance,
                            concurrencyConfig.DegreeOfParallelism,
                            concurrencyConfig.BufferDegreeOfParallelism,
                            restoreOptions.ExpandFileLimit,
                            orderedWriterFetch,
                            processBlankBlocks,
                            descriptor.VerificationChecksumMode,
                            progress,
                            OnCorruptedBlock);

                        try {
                            tubeSession.Run(restore, sink: null);
                            // Runs only if the channel returned normally. After a failure, no
                            // transmitted bytes are added and a conditional lease is disposed
                            // without being marked successful.
                            result.TransmittedSize += restore.TotalReceivedPayloadSize;

                            (sourceStreamLease as IConditionalLease<Stream>)?.SetSuccessful();
                        } catch (Exception ex) {
                            Tracer.Fatal("Failed to run channel", ex);
                            operationState.SetError(ex, OperationStateType.LocalFailure);
                        }

                        tubeSession.TraceStatistics();
                    }

                    // Advanced whether or not the channel succeeded, so the next file's progress
                    // starts after this file's full size.
                    finishedSourceFilesProcessed += blockmaps[sourceFile.Id];
                }

                totalTime.Stop();

                Tracer.Info("Total restore time: " + StringUtilities.FormatTimeSpanAsHumanReadable(totalTime.Elapsed));
                Tracer.Info("Total corrupted blocks: " + corruptedBlockCount);
                Tracer.Info($"Total transmitted payload size: {result.TransmittedSize} ({StringUtilities.FormatBytesAsHumanReadable(result.TransmittedSize)})");

                // Reached only when the loop completes; an exception thrown earlier skips End but
                // still runs the cleanup below.
                restoreProvider.End();

                return result;
            } finally {
                // Setting ended and pulsing under the lock wakes ProgressThread from its wait so
                // it can exit. The join waits at most five minutes, and a failed join only logs a
                // warning.
                ended = true;

                lock (progressLock) {
                    Monitor.PulseAll(progressLock);
                }

                try {
                    progressThread?.Join(TimeSpan.FromMinutes(5));
                } catch (Exception ex) {
                    Tracer.Warn("Failed to join progress thread", ex);
                }
            }
        }

        /// <summary>
        /// Per-file progress adapter handed to the channel. It turns file-relative progress into
        /// totals across all files and publishes them both to the caller's sink and to the pending
        /// slot read by ProgressThread.
        /// </summary>
        private class RestoreProgress : IProgress<BaseProgress> {
            private readonly IProgress<SecondaryRestoreProgress> forward;
            private readonly object progressLock;

            private readonly long finishedSourceFilesProcessed;
            private readonly long totalAcrossSourceFiles;
            private readonly SecondaryRestoreProgress pendingProgress;

            public RestoreProgress(IProgress<SecondaryRestoreProgress> forward, object progressLock, SecondaryRestoreProgress pendingProgress, long totalAcrossSourceFiles, long finishedSourceFilesProcessed) {
                this.forward = forward;
                this.progressLock = progressLock;
                this.pendingProgress = pendingProgress;
                this.totalAcrossSourceFiles = totalAcrossSourceFiles;
                this.finishedSourceFilesProcessed = finishedSourceFilesProcessed;
            }

            public void Report(BaseProgress value) {
                var newPending = new SecondaryRestoreProgress() {
                    Current = finishedSourceFilesProcessed + value.Current,
                    Total = totalAcrossSourceFiles,
                    OperationState = RestoreProgressState.TransferringData
                };

                var report = false;

                lock (progressLock) {
                    // Updates the slot only when the new value is larger than the pending one.
                    // ProgressThread resets Current to -1 after taking a value, so once a value
                    // has been taken, any non-negative value is accepted.
                    if (pendingProgress is null || (pendingProgress is { } && pendingProgress.Current < newPending.Current)) {
                        pendingProgress.Current = newPending.Current;
                        pendingProgress.Total = newPending.Total;
                        pendingProgress.OperationState = newPending.OperationState;

                        Monitor.PulseAll(progressLock);

                        report = true;
                    }
                }

                // The caller's sink is called outside the lock, and only for values that advanced
                // the pending progress.
                if (report)
                    forward.Report(newPending);
            }
        }

        /// <summary>
        /// Loops on its own thread. It waits until a report is pending or the restore has ended,
        /// copies the pending value, and marks the slot empty with -1. It then sends the copy to
        /// the server outside the lock. Errors from ServerProgress are swallowed, so one failed
        /// send does not stop later updates.
        /// </summary>
        public void ProgressThread() {
            while (true) {
                SecondaryRestoreProgress current = null;

                lock (progressLock) {
                    while (pendingProgress.Current == -1 && !ended) {
                        Monitor.Wait(progressLock);
                    }

                    if (ended)
                        break;
                    else {
                        current = new SecondaryRestoreProgress() {
                            Current = pendingProgress.Current,
                            Total = pendingProgress.Total,
                            OperationState = pendingProgress.OperationState
                        };

                        pendingProgress.Current = -1;
                    }
                }

                try {
                    restoreProvider.ServerProgress(current);
                } catch {
                }
            }
        }
    }
}
