using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Lannoto.Common.Compression;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Encryption;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Factories;
using Polly.Contrib.WaitAndRetry;
using Lannoto.Common.Utils;
using Lannoto.Common.Backup;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Blocks;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api.Request;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;
using Lannoto.Store.Foundation.Providers.Common.Exceptions;
using Lannoto.Store.Foundation.Providers.Common.PPF;
using Lannoto.Store.Foundation.Providers.Common.Paths;
using Lannoto.Store.Foundation.Providers.Resource.Properties;
using Lannoto.Store.Kernel;
using Lannoto.Store.Services.Contracts;

namespace Lannoto.Store.Foundation.Providers.Common.Blocks
{
    public class MutableCloudBlockManager : BlockManager, IDisposable
    {
        private readonly ILockProvider _lockProvider;
        private readonly IBackupLocationManager _backupLocationManager;
        private readonly IStore _store;

        private const int _cloudBlockGen = 1;

        // Options
        private readonly IRetentionCleanupOptions _retentionCleanupOptions;
        private readonly LocationOperationDescriptor _locationOperationDescriptor;

        protected readonly IBackupLocationApi _cloudApi;
        protected readonly CloudRealmPathProvider _realmPathProvider;

        // These are opened / reset after OpenOrCreatePPF / ClosePPF
        private int _ppfId;
        /// <summary>
        /// Ten times the configured maximum size, which is far above the cap checked by
        /// ShouldCapPPF against _maxPPFSize.
        /// </summary>
        protected override ulong PPFSizeHardLimit => 10 * _ppfOptions.MaxSize;
        protected override int MaxNumberOfPPFs => _ppfOptions.MaxPPFsPerCloudRealm;

        private CloudPPFMetadata _ppfMetadata;
        private IReleasable _ppfLock;

        public MutableCloudBlockManager(
            ILockProvider lockProvider,
            IRealmInfoProvider realmInfoProvider,
            IPPFOptions ppfOptions,
            IBackupLocationManager backupLocationManager,
            IBackupOptions backupOptions,
            IStore store,
            IRetentionCleanupOptions retentionCleanupOptions,
            LocationOperationDescriptor locationOperationDescriptor,
            IBackupLocationApi cloudApi,
            IMemAllocator<byte> memAllocator,
            PPFStatisticsManager ppfStatisticsManager,
            IRealmPathProvider realmPathProvider)
            : base(realmInfoProvider, memAllocator, ppfStatisticsManager, ppfOptions, backupOptions)
        {
            _lockProvider = lockProvider;
            _backupLocationManager = backupLocationManager;
            _store = store;
            _retentionCleanupOptions = retentionCleanupOptions;
            _locationOperationDescriptor = locationOperationDescriptor;
            _cloudApi = cloudApi;
            _realmPathProvider = (CloudRealmPathProvider) realmPathProvider;
        }

        public override int PPFId => _ppfId;
        public override bool CanAddBlockInParallel => true;
        public override bool SanityAndParanoidChecksSupported => false;

        /// <summary>
        /// Set to false by every statistics delta and back to true only after the statistics
        /// manager has uploaded the new values, so a flush skips that upload when nothing has
        /// changed.
        /// </summary>
        private bool _statsInSyncWithPPFMetadata = true;

        /// <summary>
        /// Block writes hold the read lock so that several can run at once, while a checkpoint
        /// holds the write lock, so statistics are never flushed or the PPF closed halfway through
        /// an upload.
        /// </summary>
        private readonly ReaderWriterLockSlim _checkpointLock = new ReaderWriterLockSlim();

        /// <summary>
        /// A failed flush is only logged when the backup is still running and the metadata upload
        /// itself succeeded; at the end of a backup, or when the PUT of the metadata failed, the
        /// error propagates.
        /// </summary>
        public override void HandleCheckpoint(bool endOfBackup)
        {
            try
            {
                Tracer.Info($"Handling checkpoint ({nameof(endOfBackup)}: {endOfBackup})", this);

                // Taken inside the outer try, so the finally always exits the lock; if entering
                // the lock itself throws, ExitWriteLock throws a SynchronizationLockException as
                // well.
                _checkpointLock.EnterWriteLock();
                try
                {
                    // Flush statistics changes
                    FlushPPF(endOfBackup);
                }
                // If there's an error while uploading PPF metadata or it's end of backup, propagate exception
                // Otherwise, just log a warning and continue
                catch (Exception ex) when (!endOfBackup
                                           && !ex.GetErrorInfos().Any(errorInfo =>
                                               errorInfo.Key == nameof(Resources.FailedToPutFile)))
                {
                    Tracer.Warn($"Error while uploading PPF statistics (end of backup: {endOfBackup})", ex, this);
                }

                // The PPF is closed even when a flush error was swallowed, and capping is only
                // considered for checkpoints in the middle of a backup.
                if (endOfBackup)
                {
                    ClosePPF();
                } else if (ShouldCapPPF())
                {
                    DoCapping();
                }
            }
            catch (Exception ex)
            {
                Tracer.Error($"Error while handling checkpoint", ex, this);
                throw;
            }
            finally
            {
                _checkpointLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Size is estimated from block count rather than stored bytes, so the cap is reached after
        /// _maxPPFSize / 1 MiB blocks, whatever their real size.
        /// </summary>
        private bool ShouldCapPPF() => GetApproximatePPFSize(_ppfMetadata.Statistics) >= checked((long) _maxPPFSize);

        /// <summary>
        /// Each block counts as 1 MiB; for example 300 blocks give 314,572,800. BlockCount * 1024 *
        /// 1024 is computed unchecked and could wrap for very large counts.
        /// </summary>
        private static long GetApproximatePPFSize(CloudPPFStatistics ppfStatistics) =>
            ppfStatistics.BlockCount * 1024 * 1024;

        public override int PerformSanityAndParanoidChecks(IEnumerable<BlockShared> blocksToTest,
            out List<BlockBlack> corruptedBlocks,
            CancellationToken cancellationToken,
            Action<BlockShared> onSanityCheckCompleted = null,
            Action<BlockShared, Exception> onCorruptionDetected = null)
        {
            // An empty sequence is accepted and reports zero corrupted blocks; any actual block to
            // test throws.
            if (blocksToTest.Any())
            {
                throw new NotSupportedException("Sanity and paranoid checks for blocks stored on cloud are not supported");
            }

            corruptedBlocks = new List<BlockBlack>();
            return 0;
        }

        public override void VerifyBlockData(CheckBlockHeaderAndPayloadContext context, BlockShared block, DataVerificationMode verificationMode)
        {
            if (verificationMode != DataVerificationMode.None)
            {
                throw new ArgumentException($"Data verification mode {verificationMode} for cloud is not supported", nameof(verificationMode));
            }

            if (block == null)
            {
                throw new ArgumentNullException(nameof(block));
            }

            // Only existence is checked; the block's contents are never downloaded or compared.
            var location = (PPFBlockLocation)block.Location;

            if (location.PPFId == 0)
            {
                throw new InvalidOperationException("Logical error: PPF Id set to 0.");
            }

            if (!BlockExists(location))
            {
                throw new StoreFileNotFoundException($"Block with treated checksum {block.TreatedChecksum} was not found.");
            }
        }

        public override RemoveBlockResult RemoveBlock(BlockShared block)
        {
            if (block == null)
                throw new ArgumentNullException(nameof(block));

            if (PPFId == 0)
                throw new InvalidOperationException("Paged payload file not opened");

            var location = (PPFBlockLocation)block.Location;

            if (location.PPFId != PPFId)
                throw new ArgumentException($"Block to remove belongs to PPF ({location.PPFId}), which is not the current opened PPF (current: {PPFId})", nameof(block));

            // -1 means nothing was removed; a failed delete is logged and reported as not deleted
            // instead of throwing.
            int removedLen = -1;
            bool deleted = false;

            try
            {
                DeleteBlock(location);
                // Statistics change only after the cloud delete has succeeded, so a failed delete
                // leaves the counts untouched.
                AddDeltaChangeToStatistics(new CloudPPFStatistics(-block.TreatedLength, -1));
                removedLen = block.TreatedLength;
                deleted = true;
            }
            catch (Exception ex)
            {
                Tracer.Warn("Error while removing block", ex, this);
            }

            return new RemoveBlockResult(block, 1, deleted, removedLen);
        }

        protected PPFBlockLocation GetBlockLocation(BlockShared block)
        {
            var location = (PPFBlockLocation)block.Location;

            if (location.PPFId != PPFId)
                throw new ArgumentException($"A block that is being removed belongs to PPF ({location.PPFId}), which is not the current opened PPF (current: {PPFId})", nameof(block));

            return location;
        }

        protected virtual BlockObjectInfo GetBlockObjectInfo(BlockShared block)
        {
            var location = GetBlockLocation(block);
            var objectKey = _realmPathProvider.GetBlockPath(location);

            return new BlockObjectInfo(block, objectKey);
        }

        public override RemoveBlocksResult RemoveBlocks(IEnumerable<BlockShared> blocks)
        {
            if (blocks == null)
                throw new ArgumentNullException(nameof(blocks));

            if (PPFId == 0)
                throw new InvalidOperationException("Paged payload file not opened");
            
            // Materialised once so that the same BlockObjectInfo instances are sent to the API and
            // then looked up among the objects it reports as not deleted; a block from another PPF
            // throws here, before anything is deleted.
            var deleteRequestObjects = blocks.Select(GetBlockObjectInfo).ToArray();

            try
            {
                var cloudDeletionResult = _cloudApi.DeleteObjects(deleteRequestObjects);
                var notDeletedObjects = cloudDeletionResult.NotDeletedObjects?.ToHashSet(ObjectInfoEqualityComparer.Instance);
                var result = new List<RemoveBlockResult>();

                foreach (var bucketOperationBlock in deleteRequestObjects)
                {
                    // A null NotDeletedObjects list counts as every object having been deleted.
                    var deleted = notDeletedObjects == null || !notDeletedObjects.Contains(bucketOperationBlock);
                
                    var removedLen = deleted ? bucketOperationBlock.Block.TreatedLength : -1;
                    if (deleted)
                    {
                        AddDeltaChangeToStatistics(new CloudPPFStatistics(-removedLen, -1));
                    }
                    else
                    {
                        Tracer.Warn("Error while removing block", bucketOperationBlock, this);
                    }

                    result.Add(new RemoveBlockResult(bucketOperationBlock.Block, 1, deleted, removedLen));
                }

                return new RemoveBlocksResult(result);
            }
            catch (Exception ex)
            {
                Tracer.Warn("Error while removing blocks", ex, this);
                // If the batch call throws, every block is reported as not deleted and the
                // statistics stay unchanged.
                return new RemoveBlocksResult(blocks.Select(block => new RemoveBlockResult(block, 1, false, -1)).ToList());
            }
        }

        public override ILease<IBlockDeleter> GetBlockDeleter(
            int ppfId,
            IAbortableSessionContext abortableSessionContext,
            Store.Contracts.Operations.Maintenance.IMaintenanceOperationSummary operationSummary)
        {
            return new DisposableLease<IBlockDeleter>(new BatchedBlockDeleter(
                this,
                ppfId,
                abortableSessionContext,
                operationSummary,
                _retentionCleanupOptions.GetDeleteBlocksDegreeOfParallelism(_locationOperationDescriptor
                    .Location
                    .BackupLocationType)));
        }

        public override ILease<IBlockLoader> GetBlockLoader(IAbortableSessionContext abortableSessionContext, int capacityInBlocks)
        {
            // capacityInBlocks is ignored, because the loader fetches each block synchronously as
            // it is added.
            return new DisposableLease<IBlockLoader>(new SimpleBlockLoader(this, abortableSessionContext.AnyCancellation));
        }

        /// <summary>
        /// Zero once the estimated size reaches the cap; the checked cast throws if the estimate is
        /// negative.
        /// </summary>
        private ulong GetUsableSpace(CloudPPFStatistics ppfStatistics)
        {
            var effectiveSize = checked((ulong) GetApproximatePPFSize(ppfStatistics));
            if (effectiveSize >= _maxPPFSize)
            {
                return 0;
            }

            return _maxPPFSize - effectiveSize;
        }

        protected override void OpenOrCreatePPF(int ppfId, bool canCreate, bool forOptimization)
        {
            if (_ppfLock != null)
                throw new InvalidOperationException("Cannot open multiple PPFs at the same time");

            Tracer.Info($"Opening PPF {ppfId} ({nameof(canCreate)}: {canCreate}, {nameof(forOptimization)}: {forOptimization})", this);

            var fileMetadata = new FileMetadata(FileCategory.CloudPayload, new IdPayload(ppfId));
            var ppfLockFilePath = _realmPathProvider.GetLockFilePath(fileMetadata);

            try
            {
                // A shared lock with a zero timeout fails at once if the lock cannot be taken,
                // instead of waiting.
                _ppfLock = _lockProvider.AcquireLock(ppfLockFilePath, LockMode.Read, TimeSpan.Zero);

                var ppfPath = _realmPathProvider.GetFilePath(fileMetadata);
                // _ppfId must be set before the metadata is read or created, because those steps
                // use PPFId to build the metadata file path.
                if (_backupLocationManager.EnsureConsolidateFile(ppfPath))
                {
                    _ppfId = ppfId;
                    DownloadOrInitPPFMetadata();
                    Tracer.Info($"Opened PPF {ppfId}", _ppfMetadata, this);
                }
                else if (canCreate)
                {
                    _ppfId = ppfId;

                    // Cloud backup doesn't need the header. Set the payload to an empty array
                    using (var emptyStream = new MemoryStream())
                    {
                        _backupLocationManager.UploadFile(emptyStream, ppfPath);
                    }

                    CreatePPFMetadata();
                    Tracer.Info($"Created PPF {ppfId}", _ppfMetadata, this);
                }
                else
                {
                    throw new InvalidOperationException($"Could not open PPF {ppfId}. It does not exist and " +
                                                        $"there are insufficient privileges to create it");
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one while acquiring the lock, resets the id and metadata
                // and releases the lock, so a later open does not hit the "multiple PPFs" guard.
                CleanupPPF(safelyReleasePPFLock: true);
                HandlePPFException(ex, canCreate);
                throw;
            }
        }

        private void CreatePPFMetadata()
        {
            Tracer.Info($"Creating PPF {PPFId} metadata", this);

            _ppfMetadata = new CloudPPFMetadata(PPFId, new CloudPPFStatistics(0, 0));

            // forceSyncStatistics is true so that the new PPF's zero statistics are registered
            // even though the sync flag is still true.
            PersistPPFChanges(_backupOptions.FileLockLongTimeout, true);
        }

        protected override ILease<ReadOnlySequence<byte>> DownloadBlockPayload(BlockShared blockShared)
        {
            var location = (PPFBlockLocation)blockShared.Location;
            using (var stream = DownloadBlock(location))
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);

                return new NoLease<ReadOnlySequence<byte>>(new ReadOnlySequence<byte>(ms.ToArray()));
            }
        }

        public override long OptimizePPF(int ppfId, bool flushAndTruncateBeforeOptimize)
        {
            // We don't ever need to optimize cloud PPF as block are stored as independent files
            return -1;
        }

        /// <summary>
        /// The lock is disposed on error and dispose paths and released on a normal close; in both
        /// cases the field is nulled so a later open is allowed.
        /// </summary>
        private void CleanupPPF(bool safelyReleasePPFLock)
        {
            _ppfId = 0;
            _ppfMetadata = null;
            _statsInSyncWithPPFMetadata = true;

            Tracer.Info($"Releasing PPF lock, if any (safeRelease: {safelyReleasePPFLock})", this);
            if (safelyReleasePPFLock)
            {
                _ppfLock?.Dispose();
            }
            else
            {
                _ppfLock?.Release();
            }
            _ppfLock = null;
        }

        protected override void FlushPPF(bool truncate)
        {
            Tracer.Info($"Flushing PPF {PPFId} ({nameof(truncate)}: {truncate})", this);
            PersistPPFChanges(_backupOptions.FileLockLongTimeout, false);
        }

        protected override void ClosePPF()
        {
            if (_ppfId == 0)
                throw new InvalidOperationException("Paged payload file not opened");

            CleanupPPF(safelyReleasePPFLock: false);
        }

        protected override BlockAddress WriteBlockCore(BlockInfo b, PPFBlockLocation blockLocation, ReadOnlySequence<byte> payload, IDisposable disposeAfterWrite)
        {
            // The payload is copied to an array and the stream is read-only; disposeAfterWrite is
            // disposed after the upload, even when it throws.
            using (disposeAfterWrite)
            using (var ms = new MemoryStream(payload.ToArray(), false))
            {
                const bool verify = true;
                var putRequest = new PutObjectRequest(_realmPathProvider.GetBlockPath(blockLocation), ms, verify);
                _cloudApi.PutObject(putRequest);
            }

            // Not storing payload length because we can use FileSize anyways, and probably not needed.
            return EmptyBlockAddress.Instance;
        }

        protected override BlockLocation WriteBlockCore(BlockInfo block)
        {
            try
            {
                _checkpointLock.EnterReadLock();
                // Statistics are only added after the upload returns, so a failed upload never
                // counts the block.
                block.SharedBlock.Location = base.WriteBlockCore(block);
                block.SharedBlock.SanityChecked = true;
                AddDeltaChangeToStatistics(new CloudPPFStatistics(block.TreatedLength,  1));
                return block.SharedBlock.Location;
            }
            catch (Exception ex)
            {
                Tracer.Error("Error while uploading block", ex, this);
                throw;
            }
            finally
            {
                _checkpointLock.ExitReadLock();
            }
        }

        protected virtual Stream DownloadBlock(PPFBlockLocation blockLocation)
        {
            const bool verify = true;

            return _cloudApi.GetObject(_realmPathProvider.GetBlockPath(blockLocation), verify).Stream;
        }

        protected virtual bool BlockExists(PPFBlockLocation blockLocation)
        {
            const bool verify = true;

            return _cloudApi.ObjectExists(_realmPathProvider.GetBlockPath(blockLocation), verify);
        }

        protected virtual void DeleteBlock(PPFBlockLocation blockLocation)
        {
            _cloudApi.DeleteObject(_realmPathProvider.GetBlockPath(blockLocation));
        }

        public void Dispose()
        {
            CleanupPPF(safelyReleasePPFLock: true);
            _checkpointLock.Dispose();
        }

        public override bool TryConsolidateBlock(BlockInfo block)
        {
            // While consolidating cloud backup with local backup 
            // ( optimizing a cloud bucket ),
            // we should be able to do random file access without
            // having to download the entire cloud bucket to local.
            // For now, we just return true

            return true;
        }

        protected override IEnumerable<PPFCandidate> FilterAndSortPPFCandidates(IEnumerable<PPFCandidate> candidates)
        {
            // Candidates below the usable-space threshold are dropped; the rest are ordered by
            // fewest blocks, with the PPF id breaking ties, so every writer picks the same
            // candidate.
            return candidates // rather than have multiple users contending to get the PPF with the least amount of usable space available, we always pick the same
                .Where(c => GetUsableSpace(c.PPFStatistics.ToCloudPPFStatistics()) >= _ppfOptions.UsableSpaceThreshold)
                .OrderBy(c => c.PPFStatistics.ToCloudPPFStatistics().BlockCount)
                .ThenBy(c => c.PPFId);
        }

        private void AddDeltaChangeToStatistics(CloudPPFStatistics deltaChanges)
        {
            // Mutates shared metadata from parallel writers while they hold only the read lock.
            _ppfMetadata.Statistics.AggregateFrom(deltaChanges);
            _statsInSyncWithPPFMetadata = false;
        }

        private void UploadPPFMetadata()
        {
            try
            {
                Tracer.Info($"Uploading PPF {PPFId} metadata", this);

                using (var ms = new MemoryStream())
                {
                    CloudPPFMetadataSerializer.Serialize(_ppfMetadata, ms);
                    // Rewound so that the store reads the serialised metadata from the start.
                    ms.Position = 0;

                    var fileSite = new FileSite(new FileMetadata(FileCategory.CloudPayloadFooter, new IdPayload(PPFId)));
                    _store.PutFile(fileSite, ms, CancellationToken.None, true);
                }
            }
            catch (Exception ex)
            {
                // Tags the error so that HandleCheckpoint can tell a failed metadata upload from a
                // failed statistics upload and rethrow it.
                ex.Add(new ErrorInfo(nameof(Resources.FailedToPutFile), typeof(Resources)));
                throw;
            }
        }

        private void PersistPPFChanges(TimeSpan timeout, bool forceSyncStatistics)
        {
            // The metadata is uploaded on every flush; only the statistics upload is conditional.
            UploadPPFMetadata();

            var values = new Dictionary<string, object>
            {
                {"inSyncWithPPFMetadata", _statsInSyncWithPPFMetadata},
                {nameof(forceSyncStatistics), forceSyncStatistics}
            };

            Tracer.Info("Determining whether to update PPF statistics", values, this);

            if (!_statsInSyncWithPPFMetadata || forceSyncStatistics)
            {
                Tracer.Info("Updating PPF statistics", this);
                _ppfStatisticsManager.AddOrReplace(PPFId, _ppfMetadata.Statistics);
                _ppfStatisticsManager.UploadStatistics(timeout);

                _statsInSyncWithPPFMetadata = true;
            }
            else
            {
                Tracer.Info("No need to update PPF statistics", this);
            }
        }

        private void DownloadOrInitPPFMetadata()
        {
            try
            {
                Tracer.Info($"Downloading PPF {PPFId} metadata", this);
                using (var ms = new MemoryStream())
                {
                    _store.FetchFile(ms, new FileSite(new FileMetadata(FileCategory.CloudPayloadFooter, new IdPayload(PPFId))), CancellationToken.None, true);
                    ms.Position = 0;

                    var ppfMetadata = CloudPPFMetadataSerializer.Deserialize(ms);

                    // Guards against metadata belonging to a different PPF being stored under this
                    // id.
                    if (ppfMetadata.PPFId != PPFId)
                    {
                        throw new InvalidOperationException($"Unexpected PPF Id read from metadata. Expected: {PPFId}, but was: {ppfMetadata.PPFId}");
                    }

                    _ppfMetadata = ppfMetadata;
                }
            }
            catch (StoreFileNotFoundException ex)
            {
                Tracer.Warn($"PPF {PPFId} metadata does not exist on backup location", ex, this);
                CreatePPFMetadata();
            }
        }

        protected override PPFSelectionErrorReason? GetPPFErrorReason(Exception ex)
        {
            switch (ex)
            {
                case StoreFileNotFoundException _:
                    return PPFSelectionErrorReason.PPFNotFound;
                case LockingServiceException _:
                case LannotoError _:
                    return PPFSelectionErrorReason.LockNotAcquired;
                default:
                    return null;
            }
        }

        protected override PPFInfo GetPPFInfoCore()
        {
            return new PPFInfo
            {
                EffectiveSize = _ppfMetadata.Statistics.Size,
                SizeOnDisk = -1,
                FreeSpace = -1,
                NumBlocks = _ppfMetadata.Statistics.BlockCount
            };
        }
    }
}
