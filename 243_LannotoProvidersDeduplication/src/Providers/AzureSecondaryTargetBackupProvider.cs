/*
 * Backs up to a secondary target in cloud storage. Start sets the local path of the
 * incomplete-blocks database. If a previous version is given and a mapping database already exists
 * for this session and backup timestamp, Start stops. Otherwise it builds a cloud backup context
 * and wraps it in the session secondary context. The writer returned by
 * GetChannelSecondaryTargetBackupWriterInstance works on that session context, so it depends on
 * Start having built it. TransferVmConfig uploads VM configuration files one at a time. It reports
 * success and failure through events and does not throw.
 */
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Data;
using Lannoto.Providers.Deduplication.DataTransfer;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using System;
using System.Reflection;
using RenvaNor.Contracts.CloudStorage.Interfaces;
using Lannoto.Base.IO;
using Lannoto.Providers.Deduplication.Utils;
using SecondaryProgressEventArgs = Lannoto.Store.Buses.SecondaryProgressEventArgs;
using VmConfigDetailsEventArgs = Lannoto.Store.Operation.Essential.Contracts.VmConfigDetailsEventArgs;
using VmConfigDetails = Lannoto.Store.Operation.Essential.Contracts.VmConfigDetails;
using BlockTransferBackupEventArgs = Lannoto.Store.Operation.Essential.Contracts.Backup.BlockTransferBackupEventArgs;
using BlockWithPayload = Lannoto.Store.Contracts.BlockWithPayload;

namespace Lannoto.Providers.Deduplication.Providers
{
    public class AzureSecondaryTargetBackupProvider : BaseSecondaryTargetBackupProvider
    {
        private readonly ICloudStorageProvider CloudProvider;
        private readonly Guid sessionId;

        public AzureSecondaryTargetBackupProvider(ICloudStorageProvider cloudProvider, Guid sessionId, BackupDescriptor backupDesc, bool firstBackup,
            DateTime? prevVersionTimestamp, IDedupService dedupSvc, IProfileFolderProvider profileFolderProvider,
            IConfigurationProvider configProvider, IDisposableTemporaryFolderProvider tempFolderProvider, ILogProvider Logger,
            Telemetry telemetry, BlockSizeParameters blockSizeParameters, int seedingThreshold = 0)
            : base(backupDesc, firstBackup, prevVersionTimestamp, configProvider, dedupSvc, profileFolderProvider, Logger, tempFolderProvider.FolderPath, telemetry, configProvider.AzureDegreeOfParallelism, blockSizeParameters, seedingThreshold)
        {
            // The session id keys every cloud call here (the mapping database lookup, config
            // uploads and the backup context), so an empty one is rejected.
            if (sessionId == Guid.Empty)
            {
                throw new ArgumentException(nameof(sessionId));
            }

            CloudProvider = cloudProvider;
            this.sessionId = sessionId;
        }

        /// <summary>
        /// Reports enough space whatever size is asked, so free space is never checked for this
        /// target.
        /// </summary>
        protected override bool CheckFreeSpace(long sizeRequired)
        {
            return true;
        }

        public override bool Start()
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Starting target");
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Temp folder: " + TempFolder);

            // The incomplete-blocks database is kept in the local temp folder passed to the base
            // and is handed to the session context below.
            IncompleteBlocksDbPath = Paths.Combine(TempFolder, "IncompleteBlocks.altdb");

            // The root metric is taken before the early return, so it is set even when Start
            // returns false.
            RootMetric = Telemetry.GetRootMetric();

            // If we are backing up to a previously populated location there will be a mapping db already
            if (PrevVersionTimestamp.HasValue && CloudProvider.ExistsMappingDb(sessionId, BackupDescriptor.BackupTimestamp))
            {
                // No contexts are created on this path, so SessionSecondaryContext is not built by
                // this call.
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Backup was already taken");
                return false;
            }

            // The backup context is built first because the session context wraps it.
            repoBackupContext = new AzureBackupContext(CloudProvider, sessionId, ConfigurationProvider, BackupDescriptor, blockSizeParameters,
                Telemetry);
            SessionSecondaryContext = new SessionSecondaryContext(DedupSvc, repoBackupContext,
                IncompleteBlocksDbPath, PrevVersionTimestamp, null, Logger, Telemetry);

            return true;
        }

        public override void TransferVmConfig(VmConfigDetails vmConfig)
        {
            try
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Processing VM Config ID: {vmConfig.Id}");

                // Only a 16-byte checksum, the MD5 digest length, passes. A null or, for example,
                // 20-byte checksum throws here and is caught below, so nothing is uploaded.
                if (vmConfig.PlaintextChecksum == null || vmConfig.PlaintextChecksum.Length != 16)
                {
                    throw new ArgumentException("Checksum must be an MD5 (16 bytes)");
                }

                // The source stream is disposed once the upload and the event have run, even if
                // either throws.
                using (var vmConfigStream = vmConfig.SourceStream())
                {
                    CloudProvider.UploadConfigFile(sessionId, BackupDescriptor.BackupTimestamp, vmConfig.Id, vmConfigStream);
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), $"VM Config Saved");
                    // This event fires only after UploadConfigFile returns without throwing.
                    RaiseUploadVmConfigsEvent(new VmConfigDetailsEventArgs { VmConfigDetails = vmConfig });
                }
            }
            catch (Exception ex)
            {
                // The failure is not rethrown. It is logged and reported as a RequestBlocks
                // progress event that carries the exception.
                Logger.Trace(this, MethodBase.GetCurrentMethod(), $"VM Config Failed to Save", ex);
                RaiseProgressEvent(new SecondaryProgressEventArgs(SecondaryProgressEventArgs.OperationType.RequestBlocks, ex));
            }
        }

        internal override Bridge GetChannelSecondaryTargetBackupWriterInstance()
        {
            // Each call returns a new writer over the shared session context, using the Azure
            // parallelism from its configuration. The callback turns processed and total counts
            // into RequestBlocks progress events.
            return new ChannelSecondaryTargetBackupWriter(
                null,
                SessionSecondaryContext,
                SessionSecondaryContext.ConfigurationProvider.AzureDegreeOfParallelism, (processed, total) =>
                RaiseProgressEvent(new SecondaryProgressEventArgs(SecondaryProgressEventArgs.OperationType.RequestBlocks, processed, total)));
        }
    }
}
