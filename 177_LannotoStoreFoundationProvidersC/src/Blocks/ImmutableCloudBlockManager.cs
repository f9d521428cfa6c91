/*
 * Stores blocks as versioned cloud objects under a retention lock. Every upload gets a KeepUntil
 * time from the IObjectLifetimeProvider, and the version id returned by the upload becomes the
 * block's ImmutableBlockAddress. Downloads, existence checks, deletes and object info all address
 * a block by path plus that version id. Consolidation extends the retention of the stored version
 * to the current KeepUntil. Paths and cloud calls go through the inherited _realmPathProvider and
 * _cloudApi.
 */
using System;
using System.Buffers;
using System.IO;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Blocks;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api.Request;
using Lannoto.Store.Foundation.Contracts.Retention;
using Lannoto.Store.Foundation.Providers.Common.PPF;
using Lannoto.Store.Kernel;

namespace Lannoto.Store.Foundation.Providers.Common.Blocks {
    public class ImmutableCloudBlockManager : MutableCloudBlockManager {
        private readonly IObjectLifetimeProvider _objectLifetimeProvider;

        public ImmutableCloudBlockManager(
            ILockProvider lockProvider,
            IRealmInfoProvider realmInfoProvider,
            IPPFOptions ppfOptions,
            IBackupLocationManager backupLocationManager,
            IBackupOptions backupOptions,
            IStore store,
            IRetentionCleanupOptions retentionCleanupOptions,
            LocationOperationDescriptor locationOperationDescriptor,
            IMemAllocator<byte> memAllocator,
            PPFStatisticsManager ppfStatisticsManager,
            IRealmPathProvider realmPathProvider,
            IBackupLocationApi backupLoctionApi,
            IObjectLifetimeProvider objectLifetimeProvider)
            : base(
                lockProvider,
                realmInfoProvider,
                ppfOptions,
                backupLocationManager,
                backupOptions,
                store,
                retentionCleanupOptions,
                locationOperationDescriptor,
                backupLoctionApi,
                memAllocator,
                ppfStatisticsManager, 
                realmPathProvider
            ) {
            // KeepUntil is checked once here, after the base constructor has run, but it is read
            // again through .Value at each upload and consolidation. It must still be set at those
            // points, or Nullable throws InvalidOperationException.
            _objectLifetimeProvider = objectLifetimeProvider;

            if (!objectLifetimeProvider.KeepUntil.HasValue)
                throw new NotSupportedException(
                    "Immutable block manager should have the keep until populated");
        }

        /// <summary>
        /// Traces any exception together with the block and rethrows it unchanged; a false result
        /// is returned without tracing.
        /// </summary>
        public override bool TryConsolidateBlock(BlockInfo block) {
            try {
                return TryConsolidateBlockCore(block);
            } catch (Exception ex) {
                Tracer.Error(
                    "Error while consolidating block",
                    block,
                    ex,
                    this,
                    nameof(TryConsolidateBlock));

                throw;
            }
        }

        /// <summary>
        /// Returns true once the retention of the stored version is extended to KeepUntil. It
        /// returns false only when the API rejects the period with key
        /// InvalidRetentionPeriodSetError; any other failure propagates. The location and address
        /// casts throw InvalidCastException for blocks not addressed by ImmutableBlockAddress.
        /// </summary>
        private bool TryConsolidateBlockCore(BlockInfo block) {
            var blockLocation = (PPFBlockLocation)block.SharedBlock.Location;
            var pageBlockAddress = (ImmutableBlockAddress)blockLocation.Address;

            var blockPath = _realmPathProvider.GetBlockPath(blockLocation);
            var keepUntil = _objectLifetimeProvider.KeepUntil.Value;

            try {
                _cloudApi.ExtendRetentionPeriod(
                    blockPath,
                    keepUntil,
                    objectSecured: true,
                    versionId: pageBlockAddress.VersionId);

                return true;
            } catch (ApiException ex) when (ex.Key == "InvalidRetentionPeriodSetError") {
                return false;
            }
        }

        /// <summary>
        /// payload.ToArray copies the whole sequence into one array, which is wrapped in a
        /// non-writable MemoryStream for the upload. disposeAfterWrite is disposed when the upload
        /// ends, whether it succeeds or throws.
        /// </summary>
        protected override BlockAddress WriteBlockCore(
            BlockInfo b,
            PPFBlockLocation blockLocation,
            ReadOnlySequence<byte> payload,
            IDisposable disposeAfterWrite) {
            using (disposeAfterWrite) {
                using (var payloadStream = new MemoryStream(payload.ToArray(), false)) {
                    var request = new PutObjectRequest(
                        _realmPathProvider.GetBlockPath(blockLocation),
                        payloadStream,
                        true,
                        null) {
                            KeepUntil = _objectLifetimeProvider.KeepUntil.Value, };

                    // The version id returned by PutObject is the only handle later used to read,
                    // check or delete this exact version.
                    return new ImmutableBlockAddress(_cloudApi.PutObject(request).VersionId);
                }
            }
        }

        /// <summary>
        /// Fetches the exact stored version named by the block's address and returns the response
        /// stream as it is.
        /// </summary>
        protected override Stream DownloadBlock(PPFBlockLocation blockLocation) {
            var address = (ImmutableBlockAddress)blockLocation.Address;
            return _cloudApi.GetObject(
                _realmPathProvider.GetBlockPath(blockLocation),
                address.VersionId,
                true).Stream;
        }

        protected override bool BlockExists(PPFBlockLocation blockLocation) {
            var address = (ImmutableBlockAddress)blockLocation.Address;
            return _cloudApi.ObjectExists(
                _realmPathProvider.GetBlockPath(blockLocation),
                address.VersionId,
                true);
        }

        /// <summary>
        /// Deletes only the version recorded in the block's address, not the whole object path.
        /// </summary>
        protected override void DeleteBlock(PPFBlockLocation blockLocation) {
            var address = (ImmutableBlockAddress)blockLocation.Address;
            _cloudApi.Legacy_DeleteObject(
                _realmPathProvider.GetBlockPath(blockLocation),
                address.VersionId);
        }

        /// <summary>
        /// Pairs the block with its object path and the version id from its address.
        /// </summary>
        protected override BlockObjectInfo GetBlockObjectInfo(BlockShared block) {
            var blockLocation = GetBlockLocation(block);
            var blockBlockAddress = (ImmutableBlockAddress)blockLocation.Address;
            var blockPath = _realmPathProvider.GetBlockPath(blockLocation);

            return new BlockObjectInfo(block, blockPath, blockBlockAddress.VersionId);
        }
    }
}
