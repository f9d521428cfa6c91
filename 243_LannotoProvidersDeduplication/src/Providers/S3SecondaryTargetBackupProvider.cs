/*
 * Acts as the S3 backup target for one VM backup, building on the shared secondary-target backup
 * base class. Start looks up whether mapping data for this VM and backup timestamp is already
 * tracked in S3, and only when a previous version exists; if it is not tracked, Start builds the
 * S3 backup context and the session context. GetChannelSecondaryTargetBackupWriterInstance reads
 * that session context, so Start must succeed before a writer is requested. TransferVmConfig
 * uploads each VM configuration separately and reports failures as progress events instead of
 * throwing.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Lannoto.Base.IO;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Contracts.Deduplication.Stores.RecordBased;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.OffsiteServer.Data;
using Lannoto.Providers.Deduplication.DataTransfer;
using Lannoto.Providers.Deduplication.S3;
using Lannoto.Providers.Deduplication.Stores;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Providers.Deduplication.Utils;
using SecondaryProgressEventArgs = Lannoto.Store.Buses.SecondaryProgressEventArgs;
using VmConfigDetailsEventArgs = Lannoto.Store.Operation.Essential.Contracts.VmConfigDetailsEventArgs;
using VmConfigDetails = Lannoto.Store.Operation.Essential.Contracts.VmConfigDetails;
using BlockTransferBackupEventArgs = Lannoto.Store.Operation.Essential.Contracts.Backup.BlockTransferBackupEventArgs;
using BlockWithPayload = Lannoto.Store.Contracts.BlockWithPayload;

namespace Lannoto.Providers.Deduplication.Providers
{
    public class S3SecondaryTargetBackupProvider : BaseSecondaryTargetBackupProvider
    {
        /// <summary>
        /// S3 client used here for the already-taken check and the config upload, and handed to the
        /// backup context created in Start.
        /// </summary>
        private readonly S3Api s3Api;

        /// <summary>
        /// Only the temporary folder provider's FolderPath reaches the base class; seedingThreshold
        /// defaults to 0 when omitted.
        /// </summary>
        public S3SecondaryTargetBackupProvider(S3Api s3Api, BackupDescriptor backupDesc, bool firstBackup,
            DateTime? prevVersionTimestamp, IDedupService dedupSvc, IProfileFolderProvider profileFolderProvider,
            IConfigurationProvider configProvider, IDisposableTemporaryFolderProvider tempFolderProvider, ILogProvider Logger, Telemetry telemetry,
            BlockSizeParameters blockSizeParameters, int seedingThreshold = 0) : base(backupDesc, firstBackup,
            prevVersionTimestamp, configProvider, dedupSvc, profileFolderProvider, Logger, tempFolderProvider.FolderPath, telemetry,
            configProvider.AzureDegreeOfParallelism, blockSizeParameters, seedingThreshold)
        {
            this.s3Api = s3Api;
        }

        /// <summary>
        /// Reports enough space for any requested size, so no local capacity check is made for this
        /// target.
        /// </summary>
        protected override bool CheckFreeSpace(long sizeRequired)
        {
            return true;
        }

        /// <summary>
        /// Returns false when this backup already exists, leaving the contexts unset, and returns
        /// true once both contexts are built.
        /// </summary>
        public override bool Start()
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Starting target");
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Temp folder: " + TempFolder);

            // The incomplete-blocks database sits in the temporary folder and is passed to the
            // session context below.
            IncompleteBlocksDbPath = Paths.Combine(TempFolder, "IncompleteBlocks.altdb");

            RootMetric = Telemetry.GetRootMetric();

            // The customer, cluster and VM ids plus this backup's timestamp form the key used for
            // the lookup.
            var timestampPayload = new EntityTimestampPayload(
                new VirtualMachineIdentifier(
                    BackupDescriptor.CustomerId,
                    BackupDescriptor.ClusterId,
                    BackupDescriptor.VmId
                ),
                BackupDescriptor.BackupTimestamp);

            var lookupRecord = new Record(Categories.MappingData, timestampPayload);
            // With no previous version timestamp the remote lookup is skipped entirely, so a
            // backup with no earlier version is never rejected here; the lookup uses the short
            // lock timeout.
            if (PrevVersionTimestamp != null && s3Api.IsTracked(lookupRecord, ConfigurationProvider.DedupFileLockShortTimeout))
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Backup was already taken");
                return false;
            }

            // The lifetime callback delegates to S3UtilFunctions.CreateLifetime with the path and
            // logger it receives.
            repoBackupContext = new S3BackupContext(s3Api, BackupDescriptor,
               (lifetimePath, logger) => { S3UtilFunctions.CreateLifetime(lifetimePath, logger); },
                ConfigurationProvider, blockSizeParameters);

            // Both the writer factory and the base class work through this context, so it must
            // exist before any blocks are written.
            SessionSecondaryContext =
                new SessionSecondaryContext(
                    DedupSvc,
                    repoBackupContext,
                    IncompleteBlocksDbPath,
                    PrevVersionTimestamp,
                    null,
                    Logger,
                    Telemetry
                );

            return true;
        }

        /// <summary>
        /// Exceptions, including a bad checksum, are caught and turned into backup progress events,
        /// so callers never see them thrown from here.
        /// </summary>
        public override void TransferVmConfig(VmConfigDetails vmConfig)
        {
            try
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Processing VM Config ID: " + vmConfig.Id);
                //Validate Config Checksum MD5-16 bytes
                if (vmConfig.PlaintextChecksum == null || vmConfig.PlaintextChecksum.Length != 16)
                    throw new ArgumentException("Checksum must be an MD5 (16 bytes)");

                // SourceStream is a factory called once per config; the stream it returns is
                // disposed after the upload, whether it succeeds or fails.
                using (var configStream = vmConfig.SourceStream.Invoke())
                {
                    //Create Record
                    var configPayload = new CfgIdPayload(
                        BackupDescriptor.CustomerId, 
                        BackupDescriptor.ClusterId,
                        BackupDescriptor.VmId,
                        vmConfig.Id,
                        BackupDescriptor.BackupTimestamp);
                    // The record key adds the config id to the VM and timestamp, so each config of
                    // a backup is stored under its own record.
                    var configRecord = new Record(Categories.VmConfig, configPayload);

                    // Locks the record with the short timeout and uploads the stream compressed,
                    // passing the validated 16-byte plaintext checksum along.
                    s3Api.LockAndPutCompressedFile(configRecord, configStream, ConfigurationProvider.DedupFileLockShortTimeout, null, vmConfig.PlaintextChecksum);
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "VM Config Saved to S3");
                    // Raised only after the upload returns, so subscribers see only saved configs.
                    RaiseUploadVmConfigsEvent(new VmConfigDetailsEventArgs { VmConfigDetails = vmConfig });
                }
            }
            catch (Exception ex)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "VM Config Failed to be Saved", ex);
                RaiseProgressEvent(new SecondaryProgressEventArgs(SecondaryProgressEventArgs.OperationType.Backup, ex));
            }
        }
        
        internal override Bridge GetChannelSecondaryTargetBackupWriterInstance()
        {
            // Builds a new writer on every call, with S3DegreeOfParallelism taken from the
            // session's configuration; the callback turns each (processed, total) pair into a
            // backup progress event.
            return new ChannelSecondaryTargetBackupWriter(null, SessionSecondaryContext,
                SessionSecondaryContext.ConfigurationProvider.S3DegreeOfParallelism, (processed, total) =>
                {
                    RaiseProgressEvent(new SecondaryProgressEventArgs(SecondaryProgressEventArgs.OperationType.Backup,
                        processed, total));
                }, true);
        }
    }
}
