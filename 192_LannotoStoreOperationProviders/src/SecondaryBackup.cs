/*
 * Copies one entity version from a source store to a secondary target. SetupBackupSession must run
 * first: it opens the restore session, stores the descriptor and state, and checks the encryption
 * key. CopyEntity then subscribes to the target provider's events, sends the config files and the
 * mapping file, creates the tube session, and polls until that session ends or the target reports
 * completion. Blocks are pulled by the target: its first block request starts a background thread
 * that runs the channel and sink, and each request puts a block into that channel. The config
 * counter and backupState are shared with the event handlers and that thread.
 */
using System.IO;
using System.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using Lannoto.Common.Compression;
using Lannoto.Common.Core;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.DataTransfer.Tubes;
using Lannoto.Common.Encryption;
using Lannoto.Common.Utils;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Foundation.Providers.Common.Paths;
using Lannoto.Store.Operation.Contracts;
using Lannoto.Store.Operation.Contracts.Backup;
using Lannoto.Store.Operation.Essential.Contracts;
using Lannoto.Store.Operation.Essential.Contracts.Backup;
using Lannoto.Store.Operation.Essential.Contracts.Progress;
using Lannoto.Store.Operation.Providers.DataTransfer;
using Lannoto.Store.Tubes;
using Lannoto.Store.Utils;
using static Lannoto.Store.Operation.Contracts.OperationState;

namespace Lannoto.Store.Operation.Providers
{
    /// <summary>
    /// This class drives the processing for a secondary backup operation
    /// </summary>
    public class SecondaryBackup
    {
        private readonly ITubeOptions tubeOptions;
        private readonly IBackupOptions backupOptions;
        private readonly IConcurrencyConfig concurrencyConfig;

        /// <summary>
        /// Null until SetupBackupSession runs; being non-null is what marks the instance as already
        /// initialised.
        /// </summary>
        private IStoreRestoreSession storeSession;
        private ISecondaryTargetBackupProvider secondaryBackupProvider;
        private SecondaryBackupOpDescriptor descriptor;
        /// <summary>
        /// Created on the first block request and joined, with a bounded wait, in CopyEntity's
        /// finally block.
        /// </summary>
        private Thread runChannelThread;
        /// <summary>
        /// Created in CopyEntity after the config and mapping transfers; OnBlockRequestEvent reads
        /// its State, so it relies on the session existing before the target's first block request.
        /// </summary>
        private TubeSession session;
        /// <summary>
        /// Assigned on the channel thread and reset to null when that thread ends, which is why the
        /// handlers call it with ?. and skip the call once the channel is gone.
        /// </summary>
        private ChannelSecondarySourceBackup channel;
        /// <summary>
        /// Count of config transfers started but not yet confirmed; the send loop and
        /// OnTransferredVmConfigEvent both change it through Interlocked.
        /// </summary>
        private int vmConfigRemainingCount;

        private readonly IProgress<SecondaryBackupProgress> progressHandler;
        /// <summary>
        /// Set once the channel thread has started and the session has left its pre-running states,
        /// so later block requests skip construction.
        /// </summary>
        private bool channelConstructed;
        /// <summary>
        /// Set by OnProgressEvent on OperationComplete; it is one of the two conditions that end
        /// CopyEntity's wait loop.
        /// </summary>
        private bool serverCompleted;
        /// <summary>
        /// Shared cancellation token and error slot: the channel thread records failures here and
        /// CopyEntity polls it to rethrow them.
        /// </summary>
        private OperationState backupState;

        /// <summary>
        /// Reads the descriptor, so it is only usable after SetupBackupSession.
        /// </summary>
        private string TempFolder => descriptor.TempFolder;

        /// <summary>
        /// Creates an instance of a secondary backup operation
        /// </summary>
        /// <param name="progress">Handler that progress events will be directed to</param>
        /// <param name="tubeOptions">Options for tube framework</param>
        /// <param name="backupOptions">Options that are affected by backups</param>
        /// <param name="secondaryBackupProvider">Supplies the provider that will absorb the backup blocks created</param>
        public SecondaryBackup(ISecondaryTargetBackupProvider secondaryBackupProvider, IProgress<SecondaryBackupProgress> progress, ITubeOptions tubeOptions, IBackupOptions backupOptions, IConcurrencyConfig concurrencyConfig)
        {
            this.secondaryBackupProvider = secondaryBackupProvider;
            progressHandler = progress;
            this.tubeOptions = tubeOptions;
            this.backupOptions = backupOptions;
            this.concurrencyConfig = concurrencyConfig;
        }


        /// <summary>
        /// Initialises this instance with thte backup info required to backup this job
        /// </summary>
        /// <param name="restoreSession">Session for interogating the ground layer</param>
        /// <param name="opDescriptor">The backup operation descriptor</param>
        public void SetupBackupSession(IStoreRestoreSession restoreSession, SecondaryBackupOpDescriptor opDescriptor, OperationState operationState)
        {
            // A second call on the same instance is rejected rather than replacing the open
            // session.
            if (storeSession != null)
            {
                throw new InvalidOperationException("Session Already Initialised");
            }
            backupState = operationState;
            storeSession = restoreSession;
            descriptor = opDescriptor;

            Tracer.Info("Starting restore session with ground layer", this, "SetupBackupSession");
            var restoreOpDescriptor = new RestoreOperationDescriptor(
                opDescriptor.JobId,
                opDescriptor.ServiceAuthToken,
                TimeUtils.TruncatedUtcNow,
                opDescriptor.Entity,
                opDescriptor.CustomFileEntry.VersionTimestamp,     // Get the backups from the point in time that we have been asked
                false,
                null
                );

            // The restore session is started before the realm details are read, and those details
            // are read from it.
            storeSession.StartRestoreSession();

            var realmDetails = storeSession.GetRealmDetails();

            // The key is only checked when the source realm is encrypted. Encrypted config files
            // and blocks pass through without re-encryption (see the else branch in
            // TransferConfigFiles and the null key given to the channel), so the target key must
            // match the realm's key check value.
            if (realmDetails.EncryptionAlgo != EncryptionAlgorithm.None && !opDescriptor.TargetEncryptionKey.Check(realmDetails.KeyCheckValue))
            {
                Tracer.Fatal($"Source encryption key KCV {realmDetails.KeyCheckValue} " +
                             $"does not match {opDescriptor.TargetEncryptionKey.GenerateKeyCheckValue()}",
                    this, "SetupBackupSession");
                throw new InvalidOperationException("Encryption key mismatch");
            }
            Tracer.Info("Secondary backup operation initialised", this, "SetupBackupSession");
        }


        /// <summary>
        /// Discover config files associated with this backup job
        /// and backup them up to the secondary backup location
        /// </summary>
        [SuppressMessage("ReSharper", "CatchAllClause", Justification = "Wraps it into an <see cref=\"OperationException\"/> and re-throws")]
        internal void TransferConfigFiles()
        {
            // Polls the counter every 500 ms until it reaches zero. It throws TimeoutException
            // once the configured deadline passes, and OperationCanceledException if cancelled.
            void WaitForAllConfigFilesToBeSent()
            {
                var deadline = new Deadline(backupOptions.WaitForConfigTransferTimeout);
                Tracer.Info($"Waiting for config files (deadline {deadline})", this, "TransferConfigFiles");

                TimeSpan delay = TimeSpan.FromMilliseconds(500);
                int pending = vmConfigRemainingCount;
                // Starting at -1 makes the first pending count always get logged; after that, a
                // line is logged only when the count changes.
                int lastPending = -1;

                while (pending > 0)
                {
                    backupState.CancellationToken.ThrowIfCancellationRequested();
                    if (lastPending != pending)
                    {
                        Tracer.Info($"{pending} config file(s) remaining", this, "TransferConfigFiles");
                        lastPending = pending;
                    }
                    // A false result means the deadline has passed before the count reached zero.
                    if (!deadline.SleepAtMost(delay))
                    {
                        Tracer.Info($"Deadline exceeded", this, "TransferConfigFiles");
                        throw new TimeoutException();
                    }
                    pending = vmConfigRemainingCount;
                }

                Tracer.Info($"All Config files were transferred", this, "TransferConfigFiles");
            }

            Tracer.Info("Discovering Config Files", this, "TransferConfigFiles");
            try
            {

                var vmConfigsToSend = new List<VmConfigDetails>();

                // Materialised so that the logged count and the loop below work on the same set of
                // ids.
                var configIds = storeSession.GetAllCfgIdsForEntityVersion().ToList();

                Tracer.Info($"Discovered {configIds.Count} config files for this version", this, "TransferConfigFiles");

                foreach (var configId in configIds)
                {
                    backupState.CancellationToken.ThrowIfCancellationRequested();

                // The metadata serves only to derive the temp file names, from the entity, config
                // id and version timestamp.
                var metadata = new FileMetadata(
                    FileCategory.VmConfig,
                    new CfgIdPayload(descriptor.Entity, configId, descriptor.CustomFileEntry.VersionTimestamp));
                        // Re-encryption happens only for a plaintext source with a target key.
                        // Example: IsSourceEncrypted false with a null key takes the else branch,
                        // and the file is copied as stored.
                        if (!descriptor.IsSourceEncrypted && descriptor.TargetEncryptionKey != null)
                        {
                            Tracer.Info("Source backup location is not encrypted, downloading and encrypting", this, "TransferConfigFiles");

                            var uncompressedFilename = UncompressedFilenameProvider.Instance.GetFileName(metadata);
                            var fullPath = Path.Combine(TempFolder, uncompressedFilename);
                            Tracer.Info($"Copying config: {fullPath}", this, "TransferConfigFiles");
                            // CreateNew makes this throw if a file with the same name is already
                            // in TempFolder. The failure then surfaces as OperationException.
                            using (var outputStream = new FileStream(fullPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                            {
                                storeSession.TransferVmConfigFile(outputStream, configId, null);
                                outputStream.Close();
                            }

                            var compressedFilename = CompressedFilenameProvider.Instance.GetFileName(metadata);
                            var compressedPath = Path.Combine(TempFolder, compressedFilename);

                            // CompressionAlgorithm.None with the target key produces an encrypted
                            // but uncompressed file at compressedPath. The returned plaintext
                            // checksum is sent along with the config details.
                            var plaintextChecksum = ChannelExpress.Compress(
                                fullPath,
                                compressedPath,
                                Foundation.Providers.Common.Constants.ChannelExpressDegreeOfParallelism,
                                CompressionAlgorithm.None,
                                descriptor.TargetEncryptionKey,
                                null);

                            Tracer.Info($"Finished encrypting to {compressedPath} PlaintextChecksum : {BitConverter.ToString(plaintextChecksum)}", this, "TransferConfigFiles");

                            // SourceStream is a factory, so the temp file is only opened when the
                            // provider asks for it. The file must still exist at that point.
                            vmConfigsToSend.Add(new VmConfigDetails
                            {
                                Id = configId,
                                PlaintextChecksum = plaintextChecksum,
                                SourceStream = () => new FileStream(compressedPath, FileMode.Open, FileAccess.Read, FileShare.Read)
                            });


                        }
                        else
                        {
                            Tracer.Info("Backup source is already encrypted.", this, "TransferConfigFiles");

                            var compressedFilename = CompressedFilenameProvider.Instance.GetFileName(metadata);
                            var compressedFullPath = Path.Combine(TempFolder, compressedFilename);

                            Tracer.Info($"Copying config: {compressedFullPath}", this, "TransferConfigFiles");

                            // The data stays encrypted end to end here, so no plaintext checksum
                            // can be computed locally.
                            byte[] plaintextChecksum = null; // We don't know the checksum yet

                            using (var outputStreamEnc = new FileStream(compressedFullPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read))
                            {
                                storeSession.TransferVmConfigFile(outputStreamEnc, configId, null, true);
                                outputStreamEnc.Close();
                            }


                            vmConfigsToSend.Add(new VmConfigDetails
                            {
                                Id = configId,
                                PlaintextChecksum = plaintextChecksum,
                                SourceStream = () => new FileStream(compressedFullPath, FileMode.Open, FileAccess.Read, FileShare.Read)
                            });

                            Tracer.Info($"Queuing {compressedFullPath}", this, "TransferConfigFiles");
                        }
                }

                // Sending starts only after every config file has been downloaded, so a download
                // failure stops the work before anything reaches the target.
                foreach (var toSend in vmConfigsToSend)
                {
                    try
                    {
                        // The counter is incremented before the call, so a completion event raised
                        // during TransferVmConfig cannot drive it below zero. Example: 0 becomes
                        // 1, the event brings it back to 0, and the wait returns at once.
                        Interlocked.Increment(ref vmConfigRemainingCount);
                        Tracer.Info($"Transferring Config ID: {toSend.Id}", this, "TransferConfigFiles");
                        secondaryBackupProvider.TransferVmConfig(toSend);
                        Tracer.Info($"Transferred Config ID: {toSend.Id}", this, "TransferConfigFiles");
                    }
                    catch
                    {
                        // Undoes the increment for a transfer that never started, then rethrows so
                        // the outer catch can wrap the failure.
                        Interlocked.Decrement(ref vmConfigRemainingCount);
                        throw;
                    }
                }

                WaitForAllConfigFilesToBeSent();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Every other failure, including timeout, reaches the caller as
                // OperationException; cancellation passes through to the cancel
                // handler in CopyEntity.
                throw new OperationException("SecondaryTransferConfigFailed", e);
            }
        }

        /// <summary>
        /// Raised by the target provider when it has absorbed a config file; the decrement here is
        /// what lets WaitForAllConfigFilesToBeSent finish. Event arguments without details are
        /// rejected.
        /// </summary>
        private void OnTransferredVmConfigEvent(object sender, VmConfigDetailsEventArgs vmConfigDetails)
        {
            if (vmConfigDetails.VmConfigDetails == null)
            {
                throw new NotSupportedException();
            }
            Tracer.Info($"Received config ready event for {vmConfigDetails.VmConfigDetails.Id}", this, "OnTransferredVmConfigEvent");
            Interlocked.Decrement(ref vmConfigRemainingCount);
        }


        /// <summary>
        /// This method drives the entire secondary backup process
        /// </summary>
        [SuppressMessage("ReSharper", "RedundantCatchClause", Justification = "Added a new case, the catch branch has to remain because it should execute before the finally.")]
        public void CopyEntity()
        {
            Tracer.Info("*** Copying Entity ***", this, "CopyEntity");

            try
            {
                // subscribe to backup to secondary events
                secondaryBackupProvider.ProgressEvent += OnProgressEvent;
                secondaryBackupProvider.BlockRequestEvent += OnBlockRequestEvent;
                // These handlers must be attached before TransferConfigFiles. Without the config
                // event, the counter never drops and the wait ends in a timeout.
                secondaryBackupProvider.TransferredVmConfigEvent += OnTransferredVmConfigEvent;

                // subscribe to progress updates from secondary provider and report them if we are not cancelled
                var blockProgress = new SecondaryBackupProgress { OperationState = ProgressState.Starting, Current = 0, Total = 0 };
                // Reported directly because OnProgressEvent throws NotSupportedException for the
                // Starting state.
                progressHandler.Report(blockProgress);

                Tracer.Info("Uploading config files", this, "CopyEntity");

                TransferConfigFiles();

                Tracer.Info("Starting upload of mapping file", this, "CopyEntity");
                secondaryBackupProvider.TransferMapping(storeSession.GetBackupVersionMappingFile(), TempFolder);

                Tracer.Info("Constructing tube session", this, "CopyEntity");

                // The session is created only after the config and mapping files are sent. Block
                // requests that arrive later depend on it.
                session = new TubeSession(tubeOptions, concurrencyConfig, backupState.CancellationToken, null);

                // Loop until both session and server complete
                Tracer.Info("Waiting for server to finish", this, "CopyEntity");
                var timeout = TimeSpan.FromMinutes(5);
                var deadline = new Deadline(timeout);
                // The loop ends when the session reaches a final state or the server reports
                // completion. The deadline only triggers a log line every five minutes; it never
                // fails the wait.
                while (!TubeSession.IsFinalState(session.State) && !serverCompleted)
                {
                    if (deadline.Expired)
                    {
                        Tracer.Info($"Server not yet finished: Session state {session.State}, Server Completed {serverCompleted}", this, "CopyEntity");
                        deadline = new Deadline(timeout);
                    }
                    // Because of the 30 second sleep, errors from the channel thread or the
                    // session can surface up to 30 seconds late.
                    Thread.Sleep(TimeSpan.FromSeconds(30));

                    // This is where failures recorded by RunChannelThreadMethod reach the caller.
                    var backupStateException = this.backupState.Exception;
                    if (backupStateException != null)
                    {
                        Tracer.Error("Backup state has error - throwing " + backupStateException?.Message, this, "CopyEntity");
                        throw backupStateException;
                    }

                    var sessionException = session.Error;
                    if (sessionException != null)
                    {
                        Tracer.Error("Tube session has error - throwing " + sessionException?.Message, this, "CopyEntity");
                        throw sessionException;
                    }
                }

                Tracer.Info("*** Completed Copying Entity ***", this, "CopyEntity");
            }
            catch (OperationCanceledException)
            {
                // On cancellation the target is told to abort, and the same exception is rethrown
                // without being recorded as an error.
                secondaryBackupProvider.AbortBackup();
                throw; // State already set to aborted by OnProgress
            }
            catch (Exception e)
            {
                // The exception returned by SetError, not the original, is what the caller
                // receives.
                var ex = backupState.SetError(e, OperationStateType.LocalFailure);
                secondaryBackupProvider.AbortBackup();
                throw ex;
            }
            finally
            {
                // unsubscribe events
                secondaryBackupProvider.TransferredVmConfigEvent -= OnTransferredVmConfigEvent;
                secondaryBackupProvider.BlockRequestEvent -= OnBlockRequestEvent;
                secondaryBackupProvider.ProgressEvent -= OnProgressEvent;

                // We need to dispose of the session last
                if (runChannelThread != null && runChannelThread.IsAlive)
                {
                    Tracer.Info("Joining channel thread", this, "CopyEntity");
                    runChannelThread.Join(tubeOptions.JoinTasksWaitTime);
                }

                session?.Dispose();

                Tracer.Info("Exiting", this, "CopyEntity");
            }
        }

        /// <summary>
        /// This method drives the source data processing for this backup operation
        /// </summary>
        private void RunChannelThreadMethod(ISecondaryTargetBackupProvider secondaryBackupProvider)
        {
            try
            {
                var parallelismConfig = concurrencyConfig;

                Tracer.Info($"Degree of parallelism config: {parallelismConfig}", this, "RunChannelThreadMethod");

                //Should never be a case where source is encrypted and we need to re-encrypt since the backup location is already encrypted.
                if (descriptor.IsSourceEncrypted)
                {
                    // Example: a plaintext source with a target key takes the else branch and
                    // gives the channel that key; an encrypted source gives it null.
                    channel = new ChannelSecondarySourceBackup(session, storeSession, null, parallelismConfig);
                }
                else
                {
                    channel = new ChannelSecondarySourceBackup(session, storeSession, descriptor.TargetEncryptionKey, parallelismConfig);
                }
                Tracer.Info("Running channel...", this, "RunChannelThreadMethod");
                // Each block leaving the tubes is handed to the target provider. Returning true
                // marks the block as accepted.
                var sinkSecondaryBackupProvider = new TubeSinkAction<BlockInfo>(session, "SinkTransferBlock", block =>
                {
                    secondaryBackupProvider.TransferBlock(block);
                    return true;
                });

                // Run executes on this thread; the statistics and exit trace follow once it
                // returns.
                session.Run(channel, sinkSecondaryBackupProvider);

                session.TraceStatistics();
                Tracer.Info("Done, exiting.", this, "RunChannelThreadMethod");
            }
            catch (Exception e)
            {
                // The thread has no caller to rethrow to, so the error is stored in backupState
                // for CopyEntity's loop to find.
                Tracer.Error("Channel error", e, this, "RunChannelThreadMethod");
                // When the channel aborts signal this to the main
                // thread so the backup execution can be aborted
                backupState.SetError(e, OperationStateType.LocalFailure);
            }
            finally
            {
                Tracer.Info("Channel finished...", this, "RunChannelThreadMethod");
                // Release the channel when finished
                channel = null;
            }
        }

        /// <summary>
        /// Extracts a block from the source location using the restore session and 
        /// pushes it into the tubes for shipment to the secondary location
        /// </summary>
        private void OnBlockRequestEvent(object sender, BlockTransferBackupEventArgs evt)
        {
            // The channel is built lazily on the first request, on its own thread. This handler
            // blocks until the session is Running or final, polling every 10 seconds with no
            // overall limit.
            if (!channelConstructed)
            {
                Tracer.Info($"Channel not constructed, constructing", this, "OnBlockRequestEvent");

                //We should not be constructing a channel on the server since it is built on first request
                if (channel != null)
                {
                    throw new InvalidOperationException("Secondary Backup Channel already opened");
                }
                //This thread will exit when the backup channel has been completed
                runChannelThread = Threads.Create(
                        () => { RunChannelThreadMethod(secondaryBackupProvider); },
                        nameof(RunChannelThreadMethod));

                // The thread runs RunChannelThreadMethod, which blocks inside session.Run until
                // the channel completes.
                runChannelThread.Start();

                // Wait for the channel to be constructed...
                var constructChannel = TimeSpan.FromMinutes(5);
                var deadline = new Deadline(constructChannel);
                while (session.State != TubeSession.Status.Running && !TubeSession.IsFinalState(session.State))
                {
                    if (deadline.Expired)
                    {
                        Tracer.Info($"Channel has not finished constructing: {session.State}", this, "OnBlockRequestEvent");
                        // Expiry only logs and restarts the five-minute window; the wait itself
                        // continues.
                        deadline = new Deadline(constructChannel);
                    }

                    Thread.Sleep(TimeSpan.FromSeconds(10));

                }
                channelConstructed = true;
            }

            // Each request identifies a block by source file id and offset. NeedsTreatment is set
            // for every block sent through this path.
            var blockInfo = new BlockInfo()
            {
                SourceFileId = evt.SourceFileId,
                OffsetInSource = evt.SourceFileOffset,
                NeedsTreatment = true
            };

            try
            {
                // If the channel thread has already ended and cleared the channel, the block is
                // dropped here without an error.
                channel?.Put(blockInfo);
            }
            catch (Exception e) when ((backupState.IsAborted()))
            {
                Tracer.Warn("Ignoring exception during abort: (" + e.GetType().FullName + ") " + e.Message, this, "OnBlockRequestEvent");
            }
        }

        /// <summary>
        /// Informs the store it can close the restore session it has with the ground layer.
        /// </summary>
        /// <param name="status">The final operation state, Ok or Failed</param>
        public void StopBackupSession(GroundLayerOperationStatus status)
        {
            // Passes the caller's final status to the ground layer; it needs the session opened by
            // SetupBackupSession.
            storeSession.EndRestoreSession(status);
        }


        /// <summary>
        /// This handler processes progress events from the secondary target and forwards them unless the operation was aborted
        /// </summary>
        private void OnProgressEvent(object sender, SecondaryBackupProgress args)
        {
            // BlockTransferComplete closes the channel's input, and OperationComplete releases
            // CopyEntity's wait loop. Both then fall through to forwarding. Any other state,
            // including Starting, throws back into the provider that raised the event.
            switch (args.OperationState)
            {
                case ProgressState.BlockTransferComplete:
                    Tracer.Info("Server signaled that the block transfer is complete", this, "OnProgressEvent");
                    channel?.CompletePut();
                    goto case ProgressState.TransferringData;

                case ProgressState.OperationComplete:
                    Tracer.Info("Signaling backup complete", this, "OnProgressEvent");
                    serverCompleted = true;
                    goto case ProgressState.TransferringData;

                case ProgressState.TransferringData:
                case ProgressState.CheckingChangeData:
                case ProgressState.Completing:
                    bool shouldReport = true;
                    // The abort check is made under a lock on backupState. Once the operation is
                    // aborted, progress is no longer forwarded to the handler.
                    lock (backupState)
                    {
                        if (backupState.IsAborted())
                            shouldReport = false;
                    }
                    if (shouldReport)
                        progressHandler.Report(args);
                    break;

                default:
                    throw new NotSupportedException("Invalid operation: " + args.OperationState);

            }
        }

    }
}
