/*
 * Copies one backup version from a source restore session to a secondary target that pulls blocks
 * through events. CopyVm runs on the caller's thread: VM config files are downloaded, encrypted
 * for the target when needed and transferred, and then the mapping database is encoded to a temp
 * file and uploaded. The caller then waits for the target's first block request. After that, a
 * channel thread fills requested blocks through a ChannelSecondarySourceBackup bridge and sends
 * them, while event handlers queue requests and signal completion. The state and the first error
 * are shared under lock(this); PropagateServerException stores an error once, and waiting threads
 * rethrow it.
 */
namespace Lannoto.Providers.Deduplication.Operations;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities.Threading;
using Lannoto.Common.Compression;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.DataTransfer.Tubes;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.IO;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Deduplication;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.DataTransfer;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Store.Buses;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Kernel.Utilities;
using Lannoto.Store.Operation.Essential.Contracts;
using Lannoto.Store.Operation.Essential.Contracts.Backup;
using BlockTransferBackupEventArgs = Lannoto.Store.Operation.Essential.Contracts.Backup.BlockTransferBackupEventArgs;
using ProgressEventArgs = Lannoto.Store.Buses.SecondaryProgressEventArgs;
using EncryptionKey = Lannoto.Contracts.Data.DataTransfer.Dedup.Operations.EncryptionKey;
using RealmSelector = Lannoto.Store.Contracts.RealmSelector;
using Paths = Lannoto.Base.IO.Paths;
using WriteBufferedStream = Lannoto.Common.Utils.IO.WriteBufferedStream;
using ChannelExpress = Lannoto.Providers.Deduplication.Utils.ChannelExpress;
using static Lannoto.Store.Operation.Providers.DataTransfer.MappingTransfer;

public class SecondaryBackup : Operation
{
    public readonly IStoreRestoreSession storeRestoreSession;
    private readonly string tempFolder;
    private readonly IConcurrencyConfig sourceConcurrencyConfig;
    private readonly ITubeControllerOptions tubeControllerOptions;
    private readonly Telemetry telemetry;

    /// <summary>
    /// May be null. When set, it is passed to the block channel and used to encrypt config files of
    /// an unencrypted source. CopyVm refuses to run without it if the backup descriptor has its own
    /// key.
    /// </summary>
    private readonly EncryptionKey targetEncryptionKey;
    private int vmConfigRemainingCount;
    /// <summary>
    /// Bridge owned by the channel thread. Readers copy it to a local before use because the thread
    /// sets it back to null when it ends.
    /// </summary>
    private Bridge channelFillPayloads;
    /// <summary>
    /// First error reported from any thread, stored wrapped. Later errors are only logged, and
    /// CheckServerException rethrows this same instance.
    /// </summary>
    private Exception serverException;
    /// <summary>
    /// Set once the controller enters Aborting, so ObjectDisposedException caused by the abort can
    /// be ignored or replaced by the stored abort error.
    /// </summary>
    private bool controllerAbortRequested;
    /// <summary>
    /// Set when AbortBackup was already called or the target reported an error, so the
    /// non-cancellation path of CopyVm skips AbortBackup(false).
    /// </summary>
    private bool suppressAbortBackup;
    // protected by lock(this)
    private volatile RunChannelState runChannelState;
    private Thread runChannelThread;
    /// <summary>
    /// Kept as a field so PropagateServerException can dispose it and break off an upload in
    /// progress.
    /// </summary>
    private Stream uploadMappingDataStream; // only dot upload of mapping file
    private IMappingDatabase sourceMappingDatabase;

    /// <summary>
    /// Validates arguments and makes sure the temp folder exists. Before the restore session is
    /// started, it rejects a target key whose check value does not match the source realm's.
    /// </summary>
    public SecondaryBackup(
        IStoreRestoreSession storeRestoreSession,
        RealmSelector sourceRealmSelector,
        IConcurrencyConfig sourceConcurrencyConfig,
        ITubeControllerOptions tubeControllerOptions,
        EncryptionKey targetEncryptionKey,
        string tempFolder,
        Telemetry telemetry)
    {
        this.sourceConcurrencyConfig = sourceConcurrencyConfig ?? throw new ArgumentNullException(nameof(sourceConcurrencyConfig));
        this.tubeControllerOptions = tubeControllerOptions ?? throw new ArgumentNullException(nameof(tubeControllerOptions));
        this.telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
        this.storeRestoreSession = storeRestoreSession ?? throw new ArgumentNullException(nameof(storeRestoreSession));
        this.tempFolder = tempFolder ?? throw new ArgumentNullException(nameof(tempFolder));

        if (!FolderOp.Exists(tempFolder))
        {
            FolderOp.Create(tempFolder);
            Tracer.Info($"Created source temp folder at {tempFolder}", this);
        }

        Tracer.Info("Preparing SecondaryBackup with configuration.", this);
        Tracer.Info($"Temp folder: {tempFolder}", this);

        this.targetEncryptionKey = targetEncryptionKey;

        Tracer.Info("Selecting realm...", this);
        // The key check runs only when the source realm is encrypted and a target key was given; a
        // null target key passes here.
        if (sourceRealmSelector.EncryptionAlgo != Lannoto.Common.Encryption.EncryptionAlgorithm.None &&
            targetEncryptionKey != null &&
            !targetEncryptionKey.Check(sourceRealmSelector.KeyCheckValue))
        {
            throw new InvalidOperationException("Encryption key mismatch");
        }
        // Started last, so an argument or key failure above throws before the session is started.
        storeRestoreSession.StartRestoreSession();

        Tracer.Info("Secondary backup operation initialised", this);
    }

    /// <summary>
    /// CanUploadBlocks marks the target's first block request and Running marks that requests may
    /// be queued. ServerError and ServerFinished end every wait.
    /// </summary>
    private enum RunChannelState
    {
        Initial,
        CanUploadBlocks,
        Running,
        ServerFinished,
        ServerError,
    }

    /// <summary>
    /// Changes the state under lock(this) and wakes every waiter. With no expected state, the
    /// change happens whenever the new value differs; with one, it happens only when the current
    /// state matches. For example, Set(Running, CanUploadBlocks) while in ServerError only logs and
    /// keeps ServerError. A refused change never throws.
    /// </summary>
    private void StateRunChannelSet(RunChannelState newRunChannelState, RunChannelState? oldRunChannelState = null)
    {
        lock (this)
        {
            if (oldRunChannelState == null ? newRunChannelState != this.runChannelState : this.runChannelState == oldRunChannelState)
            {
                Tracer.Info($"Set state to {newRunChannelState} from {this.runChannelState}", this);
                this.runChannelState = newRunChannelState;
                Monitor.PulseAll(this);
            }
            else
            {
                Tracer.Error($"Cannot set state to {newRunChannelState} because current state is {this.runChannelState} (expected state {oldRunChannelState?.ToString() ?? "<null>"})", this);
            }
        }
    }

    /// <summary>
    /// Blocks until the requested state or ServerError is reached, then rethrows any stored error.
    /// PropagateServerException sets ServerError and the error inside one lock, so a woken waiter
    /// sees both together.
    /// </summary>
    private void StateRunChannelWait(RunChannelState state)
    {
        lock (this)
        {
            Tracer.Info($"Waiting for state {state}", this);
            while (this.runChannelState != state && this.runChannelState != RunChannelState.ServerError)
            {
                Monitor.Wait(this);
            }
            Tracer.Info($"Returning - state is now: {state}", this);
            CheckServerException();
        }
    }

    /// <summary>
    /// Runs the whole copy and returns only after the target completes BackupFinish or All.
    /// Handlers are attached before any transfer, so early events are not missed, and they are
    /// detached in finally.
    /// </summary>
    public void CopyVm(BackupDescriptor backupDescriptor, ISecondaryTargetBackupProvider secondaryTargetBackupProvider, IControlEvents controlEvents, IAbortableSessionContext abortableSession)
    {
        Tracer.Info("*** Copying VM ***", backupDescriptor, this);

        // An encrypted source backup cannot be copied without a target key. A target key for an
        // unencrypted source is allowed and leads to encryption in CopyVmConfigFiles.
        if (backupDescriptor.EncKey != null && this.targetEncryptionKey == null)
        {
            throw new ArgumentException("Target encryption key is required", nameof(this.targetEncryptionKey));
        }

        try
        {
            secondaryTargetBackupProvider.ProgressEvent += this.OnProgressEvent;
            secondaryTargetBackupProvider.BlockRequestEvent += this.OnBlockRequestEvent;
            secondaryTargetBackupProvider.TransferredVmConfigEvent += this.OnTransferredVmConfigEvent;
            controlEvents.StateChange += this.OnStateChangeEvent;

            Progress.Total = 0;
            Progress.AllowAbort = false;
            Progress.CurrentSubOperationCode = "STARTINGBACKUPSESSION";
            FireProgressEvent(0, 0);

            Tracer.Info("Uploading VM config files", this);
            // Config files go first, then the mapping file, both on this thread. Each checks for a
            // stored server error, so an early target failure stops them.
            this.CopyVmConfigFiles(backupDescriptor, secondaryTargetBackupProvider);

            Tracer.Info("Starting upload of mapping file", this);
            this.UploadMappingFile(secondaryTargetBackupProvider);
            Tracer.Info("Mapping file uploaded... waiting for server to request first block...", this);

            // The first block request calls WaitForChannelToOpen, which sets CanUploadBlocks and
            // then polls for the channel started below to open.
            this.StateRunChannelWait(RunChannelState.CanUploadBlocks);

            Tracer.Info("Starting thread for channel to upload requested blocks...", this);
            // The thread is not joined; its errors reach this thread only through
            // PropagateServerException and the ServerError state.
            this.runChannelThread = Threads.Create(() => this.RunChannelThreadMethod(backupDescriptor, controlEvents, abortableSession, secondaryTargetBackupProvider), nameof(this.RunChannelThreadMethod));
            this.runChannelThread.Start();

            Tracer.Info("Waiting for server to finish", this);
            this.StateRunChannelWait(RunChannelState.ServerFinished);

            Tracer.Info("*** Completed Copying VM ***", backupDescriptor, this);
        }
        catch (Exception e)
        {
            // Unwrapped so a cancellation wrapped by PropagateServerException is still recognised.
            var inner = WrappedException.Unwrap(e);
            Tracer.Error($"Re-throwing {inner.GetType().FullName} {inner.Message}", inner, this);
            // Cancellation aborts the target with true and rethrows the original exception,
            // skipping the server-error check below.
            if (inner is OperationCanceledException)
            {
                this.suppressAbortBackup = true;
                secondaryTargetBackupProvider.AbortBackup(true);
                throw;
            }

            // Any other failure aborts the target with false, unless an abort was already sent or
            // the target itself reported an error.
            if (this.suppressAbortBackup)
            {
                Tracer.Warn("AbortBackup is suppressed", this);
            }
            else
            {
                this.suppressAbortBackup = true;
                secondaryTargetBackupProvider.AbortBackup(false);
            }

            // A stored server error is thrown in place of the local one; otherwise the local error
            // is wrapped as BothBackupEndsUnsuccessfully.
            try
            {
                this.CheckServerException();
            }
            catch (Exception)
            {
                Tracer.Error("A server exception exists, suppressing subsequent exception", inner, this);
                throw;
            }


            throw new DedupException(DedupException.Codes.BothBackupEndsUnsuccessfully, innerException: inner);
        }
        finally
        {
            secondaryTargetBackupProvider.TransferredVmConfigEvent -= this.OnTransferredVmConfigEvent;
            secondaryTargetBackupProvider.BlockRequestEvent -= this.OnBlockRequestEvent;
            secondaryTargetBackupProvider.ProgressEvent -= this.OnProgressEvent;
            controlEvents.StateChange -= this.OnStateChangeEvent;

            Tracer.Info("Exiting", this);
        }
    }

    /// <summary>
    /// Downloads every VM config file of the backup version into the temp folder and prepares each
    /// one. Only after all are ready does it hand them to the target, one by one. Any failure,
    /// including a stored server error, is wrapped as CopyVmConfigFilesUnsuccessfully.
    /// </summary>
    private void CopyVmConfigFiles(BackupDescriptor backupDescriptor, ISecondaryTargetBackupProvider secondaryTargetBackupProvider)
    {
        var vmConfigDescriptorsToBeTransferred = new List<VmConfigDetails>();
        try
        {
            Tracer.Info("Discovering VM Config Files", this);
            var ids = this.storeRestoreSession.GetAllCfgIdsForEntityVersion();
            Tracer.Info($"Discovered {ids.Count()} VM Config Files ", this);

            foreach (var id in ids)
            {
                // Stops between files once the target or controller has reported an error.
                this.CheckServerException();

                Tracer.Info("Getting VM Config File: " + id, this);
                // Files are named by their id; FileMode.CreateNew below throws if that name
                // already exists in the temp folder.
                var tempCfgPath = Paths.Combine(this.tempFolder, id);
                Tracer.Info("Downloading config: " + tempCfgPath, this);

                // Files go as stored when the source has a key or no target key exists. They are
                // encrypted here only when the source has no key and a target key was given.
                var isBackupAlreadyEncrypted = backupDescriptor.EncKey != null || this.targetEncryptionKey == null;

                byte[] sourcePlaintextHash;
                using (var dataStream = new CompatibleFileStream(tempCfgPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, FileOp.FileAttrib.Temporary))
                {
                    this.storeRestoreSession.TransferVmConfigFile(dataStream, id, isBackupAlreadyEncrypted ? null : backupDescriptor.EncKey.ToCommon(), isBackupAlreadyEncrypted);
                    // Rewinds so the hash covers the whole downloaded file.
                    dataStream.Position = 0;
                    // This computes an MD5 over the downloaded file, the checksum the target
                    // providers take. For a re-encrypted file, the hash is later replaced by the
                    // one Compress returns.
                    using var hash = HashAlgorithmHelpers.CreateHashAlgorithm(HashAlgorithmType.MD5);
                    using var hashingStream = new HashComputingStream(dataStream, hash);
                    hashingStream.CopyTo(Stream.Null);
                    sourcePlaintextHash = hashingStream.Hash;
                }

                string uploadFilePath;
                if (!isBackupAlreadyEncrypted)
                {
                    Tracer.Info("Compress and encrypt VM Config File: " + id, this);

                    var compressedCfgPath = Paths.Combine(this.tempFolder, id + ".compressed");
                    // Compression stays disabled; Compress is used for writing the copy with the
                    // target key and for the checksum it returns.
                    var compressionAlgorithm = CompressionAlgorithm.Disabled;
                    Tracer.Info("Compress and encrypting " + id, this);
                    sourcePlaintextHash = ChannelExpress.Compress(tempCfgPath, compressedCfgPath, Lannoto.Contracts.Data.DataTransfer.Constants.ChannelExpressBufferDegreeOfParallelism, compressionAlgorithm.ToDedup(), this.targetEncryptionKey);
                    uploadFilePath = compressedCfgPath;
                }
                else
                {
                    Tracer.Info("Blocks are already encrypted", this);
                    uploadFilePath = tempCfgPath;
                }


                // SourceStream is a factory, so the file, or its encrypted copy, is opened only
                // when the target asks for it.
                vmConfigDescriptorsToBeTransferred.Add(new VmConfigDetails
                {
                    Id = id,
                    PlaintextChecksum = sourcePlaintextHash,
                    SourceStream = () => new CompatibleFileStream(uploadFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, FileOp.FileAttrib.SequentialScan),
                });
                Tracer.Info("Saved VM Config File: " + id, this);
            }

            // Transfers start only after every file was downloaded and hashed, so a failed
            // download sends nothing to the target.
            foreach (var vmConfigDescriptor in vmConfigDescriptorsToBeTransferred)
            {
                secondaryTargetBackupProvider.TransferVmConfig(vmConfigDescriptor);
            }

            if (ids.Any())
            {
                Tracer.Info("All VM Config files were transferred", this);
            }
        }
        catch (Exception e)
        {
            throw new DedupException(DedupException.Codes.CopyVmConfigFilesUnsuccessfully, innerException: e);
        }
    }

    /// <summary>
    /// Handles the target's notice that a config file arrived; a null payload is rejected.
    /// </summary>
    private void OnTransferredVmConfigEvent(object sender, VmConfigDetailsEventArgs vmConfigDetails)
    {
        if (vmConfigDetails.VmConfigDetails == null)
        {
            throw new NotSupportedException();
        }

        Tracer.Info("Received VM Config ready event for " + vmConfigDetails.VmConfigDetails.Id, this);
        Interlocked.Decrement(ref this.vmConfigRemainingCount);
    }

    /// <summary>
    /// Lists each source file in the mapping database by name and size, leaving the other
    /// descriptor fields null or false.
    /// </summary>
    public List<ExtendedStoreSourceDescriptor> GetSourceDescriptor()
    {
        var mappingFile = this.GetSourceMappingDb();
        return mappingFile.GetSourceFiles().Select(s => new ExtendedStoreSourceDescriptor(s.Filename, null, null, false, null, false, s.Size)).ToList();
    }

    /// <summary>
    /// Loads the mapping database on first use and reuses it afterwards; there is no lock around
    /// the check.
    /// </summary>
    private IMappingDatabase GetSourceMappingDb()
    {
        if (this.sourceMappingDatabase == null)
        {
            this.sourceMappingDatabase = this.storeRestoreSession.GetBackupVersionMappingFile();
        }

        return this.sourceMappingDatabase;
    }

    /// <summary>
    /// Encodes the source mapping database into a temp file and uploads it to the target from the
    /// start of that file. The file stream is exposed through a field so an error elsewhere can cut
    /// the upload off.
    /// </summary>
    private void UploadMappingFile(ISecondaryTargetBackupProvider secondaryTargetBackupProvider)
    {
        BinaryWriter writer = null;
        // Runs before each block is encoded, so a stored server error stops encoding of a large
        // mapping early.
        var encoder = new Encoder
        {
            OnBeforeEncodeBlock = _ => this.CheckServerException(),
        };

        try
        {
            var db = this.GetSourceMappingDb();

            var tempFilePath = Paths.Combine(this.tempFolder, "MapData.bin");
            Tracer.Info("Preparing " + tempFilePath + " Thread", this);
            this.uploadMappingDataStream = new CompatibleFileStream(tempFilePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
            // Uses a 2 MB write buffer. leaveOpen on both layers keeps the file stream usable for
            // the upload after the writer is flushed.
            writer = new BinaryWriter(new WriteBufferedStream(this.uploadMappingDataStream, 2 * 1024 * 1024 /* 2MB */, leaveOpen: true), System.Text.Encoding.UTF8, true);
            encoder.EncodeMapping(db, writer);

            Tracer.Info("Starting upload", this);
            // Flushes before rewinding; otherwise buffered mapping data would be missing from the
            // upload.
            writer.Flush();
            this.uploadMappingDataStream.Position = 0;
            secondaryTargetBackupProvider.TransferMappingData(encoder.TotalNonBlankBlocks, this.uploadMappingDataStream);
            Tracer.Info("Completed upload successfully", this);
        }
        catch (ObjectDisposedException e)
        {
            Tracer.Error("Upload mapping database disposed exception", e, this);
            if (this.controllerAbortRequested)
            {
                this.CheckServerException();
            }

            throw;
        }
        catch (Exception e)
        {
            Tracer.Error("Upload mapping database exception", e, this);
            throw;
        }
        finally
        {
            // The writer is disposed before the stream it buffers into.
            writer?.Dispose();
            this.uploadMappingDataStream?.Dispose();
        }
    }

    /// <summary>
    /// Runs on the target's event threads before a block is queued or the end marker is sent. It
    /// returns at once from Running or later states. Otherwise it moves Initial to CanUploadBlocks,
    /// which releases CopyVm to start the channel thread. It then polls once a second until the
    /// bridge is open or the state changes, and finally moves to Running even if the bridge never
    /// opened.
    /// </summary>
    private void WaitForChannelToOpen()
    {
        var rcs = this.runChannelState;
        if (rcs is RunChannelState.Running or RunChannelState.ServerFinished or RunChannelState.ServerError)
        {
            return;
        }

        Tracer.Info("Waiting for channel to open", this);
        Tracer.Info("Setting to can upload blocks", this);
        // A concurrent second caller finds CanUploadBlocks already set; the refused change is only
        // logged, and that caller joins the polling.
        this.StateRunChannelSet(RunChannelState.CanUploadBlocks, RunChannelState.Initial);
        Tracer.Info("Waiting...", this);
        bool wait;
        // With the post-decrement test below, 300 allows 301 passes, each sleeping one second
        // while waiting, so roughly five minutes.
        var numTries = 300;
        do
        {
            var channel = this.channelFillPayloads;
            wait = this.runChannelState == RunChannelState.CanUploadBlocks && (channel == null || !channel.IsOpen);
            if (wait)
            {
                Tracer.Info("Waiting for ChannelSecondarySourceBackup to start", this);
                Thread.Sleep(1000);
            }
        }
        while (wait && numTries-- > 0);

        Tracer.Info($"Moving on, state is {this.runChannelState}", this);
        // If an error moved the state to ServerError meanwhile, this change is refused and only
        // logged.
        this.StateRunChannelSet(RunChannelState.Running, RunChannelState.CanUploadBlocks);
        Tracer.Info("Exiting", this);
    }

    /// <summary>
    /// Body of the channel thread. It builds the bridge, publishes it for the event handlers and
    /// runs it, sending each filled block to the target. It does not throw; failures become the
    /// stored server error.
    /// </summary>
    private void RunChannelThreadMethod(BackupDescriptor backupDescriptor, IControlEvents controlEvents, IAbortableSessionContext abortableSession, ISecondaryTargetBackupProvider secondaryTargetBackupProvider)
    {
        try
        {
            Tracer.Info("Running channel...", this);
            // The using disposes the bridge when the try block ends, before the finally clears the
            // field.
            using var bridge = this.channelFillPayloads = new ChannelSecondarySourceBackup(
                backupDescriptor,
                abortableSession,
                this.storeRestoreSession,
                this.sourceConcurrencyConfig,
                this.tubeControllerOptions,
                this.targetEncryptionKey,
                controlEvents,
                this.telemetry);
            try
            {
                // Each block handed to the callback is converted and sent with TransferBlock.
                this.channelFillPayloads.Run(block => secondaryTargetBackupProvider.TransferBlock(this.ConvertBlockSource(block)));
            }
            catch (Exception e)
            {
                // The error is put on the bridge only if none is there yet, so one placed by
                // PropagateServerException is kept.
                if (this.channelFillPayloads.Error == null)
                {
                    Tracer.Error("Putting error on fill payloads bridge", this);
                    this.channelFillPayloads.PutError(e);
                }
                throw;
            }

            Tracer.Info("Done. Exiting.", this);
        }
        catch (Exception argsError)
        {
            var unwrappedError = WrappedException.Unwrap(argsError);
            Tracer.Error("Channel error", unwrappedError, this);
            // Cancellation keeps the original, possibly wrapped, exception; anything else becomes
            // ChannelUnsuccessful with the unwrapped cause.
            unwrappedError = unwrappedError is OperationCanceledException ? argsError : unwrappedError = new DedupException(DedupException.Codes.ChannelUnsuccessful, innerException: unwrappedError);

            this.PropagateServerException(unwrappedError);
        }
        finally
        {
            Tracer.Info("Channel finished...", this);
            // Cleared so later block requests fail as closed rather than reach a finished bridge.
            this.channelFillPayloads = null;
        }
    }

    /// <summary>
    /// Copies the filled block's payload and its length, IV and checksum fields into the target's
    /// type; the plaintext checksum comes from SharedBlock.
    /// </summary>
    internal BlockWithPayload ConvertBlockSource(BlockInfo block)
    {
        return new BlockWithPayload
        {
            Payload = block.Payload,
            PlaintextChecksum = block.SharedBlock.PlaintextChecksum,
            PlaintextLength = block.PlaintextLength,
            EncryptionIV = block.EncryptionIV,
            TreatedLength = block.TreatedLength,
            TreatedChecksum = block.TreatedChecksum,
            CompressedChecksum = block.CompressedChecksum,
        };
    }

    /// <summary>
    /// For each block the target asks for, this ensures the channel is running. It then queues the
    /// block by source file id and offset, marked NeedsTreatment, for the bridge to fill.
    /// </summary>
    private void OnBlockRequestEvent(object sender, BlockTransferBackupEventArgs evt)
    {
        this.WaitForChannelToOpen();

        var channel = this.channelFillPayloads;
        // Null means the channel thread has ended or has not yet published its bridge; the
        // exception goes back to the code that raised the event.
        if (channel == null)
        {
            throw new InvalidOperationException("Secondary Backup Channel is closed");
        }

        var blockInfo = new BlockInfo
        {
            SourceFileId = evt.SourceFileId,
            OffsetInSource = evt.SourceFileOffset,
            NeedsTreatment = true,
        };
        try
        {
            channel.PutBlock(blockInfo);
        }
        catch (ObjectDisposedException e) when (this.controllerAbortRequested)
        {
            Tracer.Warn("Ignoring exception during abort: (" + e.GetType().FullName + ") " + e.Message, this);
        }
    }

    /// <summary>
    /// Translates the target's progress and error events. Errors are stored through
    /// PropagateServerException, and only cancellations continue to normal handling. Completion of
    /// Backup or Primary ends the block stream; completion of BackupFinish or All ends the copy.
    /// Exceptions raised while handling are stored, not thrown back.
    /// </summary>
    private void OnProgressEvent(object sender, ProgressEventArgs args)
    {
        if (args.MigrationOperation)
        {
            throw new InvalidOperationException("Migration Operation not supported");
        }

        if (args.Error != null)
        {
            // When we receive a SERVERABORT message, we should propagate an OperationCanceledException
            var exception = args.Error.Message.Equals("SERVERABORT") ? (Exception)new OperationCanceledException("SERVERABORT") : args.Error;
            this.PropagateServerException(exception);

            // For any operation but Remove, a reported error also suppresses the later
            // AbortBackup(false) in CopyVm.
            if (args.Operation != ProgressEventArgs.OperationType.Remove)
            {
                Tracer.Warn("Suppressing Abort Backup", this);
                this.suppressAbortBackup = true;
            }

            // A non-cancellation error ends handling here; a cancellation still updates progress
            // and can deliver completion signals.
            if (WrappedException.Unwrap(exception) is not OperationCanceledException)
            {
                return;
            }
        }

        try
        {
            // While the sub-operation code is ABORTING, progress is neither updated nor fired, but
            // completion signals are still acted on.
            var isSoftAbort = this.Progress.CurrentSubOperationCode.Equals("ABORTING"); // don't update the Progress
            if (!isSoftAbort)
            {
                args.ConvertToProgressObject(this.Progress);
            }
            switch (args.Operation)
            {
                case ProgressEventArgs.OperationType.Backup:
                case ProgressEventArgs.OperationType.Primary:
                    // When the server sends the completed signal for sending
                    // blocks, this channel should be signalled that there
                    // are no more blocks coming.
                    if (args.IsOperationComplete)
                    {
                        Tracer.Info("Server signaled that the block transfer is complete", this);
                        this.WaitForChannelToOpen();
                        // Null is the bridge's end-of-blocks marker. WaitForChannelToOpen first
                        // gets the channel started even if no block was ever requested.
                        this.channelFillPayloads?.PutBlock(null);
                    }

                    if (!isSoftAbort)
                    {
                        this.FireProgressEvent();
                    }

                    break;

                case ProgressEventArgs.OperationType.BackupFinish:
                case ProgressEventArgs.OperationType.All:
                    if (args.IsOperationComplete)
                    {
                        Tracer.Info("Signaling backup complete", this);
                        // Only a Running channel may finish; from any other state the change is
                        // refused and only logged.
                        this.StateRunChannelSet(RunChannelState.ServerFinished, RunChannelState.Running);
                    }

                    if (!isSoftAbort)
                    {
                        this.FireProgressEvent();
                    }

                    break;
                case ProgressEventArgs.OperationType.BackupStart:
                case ProgressEventArgs.OperationType.RepositoryStatistics:
                case ProgressEventArgs.OperationType.Validate:
                case ProgressEventArgs.OperationType.BackupWrite:
                case ProgressEventArgs.OperationType.CentralizedBackup:
                case ProgressEventArgs.OperationType.Reader:
                case ProgressEventArgs.OperationType.Retention:
                    if (!isSoftAbort)
                    {
                        this.FireProgressEvent();
                    }

                    break;
                // Unlisted operations, Remove among them, reach the catch below and become the
                // stored server error.
                default:
                    throw new NotSupportedException("Invalid operation: " + args.Operation);
            }
        }
        catch (Exception e)
        {
            Tracer.Error("Internal event handler exception", this);
            this.PropagateServerException(e);
        }
    }

    /// <summary>
    /// A controller Aborting state becomes an OperationCanceledException stored as the server
    /// error. It is thrown and caught here so it carries a stack trace.
    /// </summary>
    private void OnStateChangeEvent(object sender, ControlEventArgs e)
    {
        if (e.NewState == ControlEventArgs.State.Aborting)
        {
            this.controllerAbortRequested = true;

            Exception error;
            try
            {
                throw new OperationCanceledException("ABORT");
            }
            catch (OperationCanceledException ex)
            {
                error = ex;
            }

            this.PropagateServerException(error);
        }
    }

    /// <summary>
    /// Records an error from any thread. Under the lock, it keeps only the first exception,
    /// wrapped. It also moves the state to ServerError, waking StateRunChannelWait, unless the copy
    /// already failed or finished. Outside the lock, it disposes the mapping upload stream and puts
    /// the error on the bridge so both stop. A null argument does nothing.
    /// </summary>
    private void PropagateServerException(Exception ex)
    {
        if (ex != null)
        {
            bool propagate;
            var initial = false;
            lock (this)
            {
                // After ServerFinished, a late error is still stored if it is the first, but
                // nothing is interrupted.
                propagate = this.runChannelState is not (RunChannelState.ServerError or RunChannelState.ServerFinished);
                if (propagate)
                {
                    this.StateRunChannelSet(RunChannelState.ServerError, null);
                }

                if (this.serverException == null)
                {
                    this.serverException = WrappedException.Wrap(ex);
                    initial = true;
                    Tracer.Info("Server exception was set", this);
                }
                else
                {
                    Tracer.Warn("Swallowing subsequent server exception", this);
                }
            }

            var unwrapped = WrappedException.Unwrap(ex);
            if (propagate)
            {
                if (initial)
                {
                    Tracer.Error("Propagating error to main thread", unwrapped, this);
                }
                else
                {
                    Tracer.Warn("Propagating error to main thread", unwrapped, this);
                }

                // Disposing breaks off an upload in progress in UploadMappingFile.
                this.uploadMappingDataStream?.Dispose();

                // Copied to a local because the channel thread may clear the field at any time; a
                // failure to put the error is only logged.
                var localChannelFillPayloads = this.channelFillPayloads;
                if (localChannelFillPayloads != null)
                {
                    try
                    {
                        localChannelFillPayloads.PutError(ex);
                    }
                    catch (Exception exception)
                    {
                        Tracer.Error("Failed to propagate exception via channelFillPayloads", exception, this);
                    }
                }
            }
            else
            {
                Tracer.Warn($"Ignoring propagate error to main thread in state {this.runChannelState}", unwrapped, this);
            }
        }
    }

    /// <summary>
    /// Rethrows the stored wrapped error. The field is read once, so the value tested is the value
    /// thrown.
    /// </summary>
    private void CheckServerException()
    {
        var localCopy = this.serverException;
        if (localCopy != null)
        {
            Tracer.Error("Throwing propagated error...", this);
            throw localCopy;
        }
    }
}
