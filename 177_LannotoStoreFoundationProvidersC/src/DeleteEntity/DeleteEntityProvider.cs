/*
 * Deletes an entity from the realm in a fixed order. It initializes the link solo manager for the
 * entity and deletes its metadata files. It then queues an unlink of its blocks in every PPF,
 * uploads those link solos, and deletes its realm files. Errors are traced and turned into a
 * returned status instead of being thrown, and the entity's local folder is purged in the finally
 * block.
 */
using System;
using System.Linq;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.DeleteEntity;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Services.Contracts;
using Lannoto.Store.Utils;

namespace Lannoto.Store.Foundation.Providers.Common.DeleteEntity
{
    /// <summary>
    /// Deletes all metadata and content related to an entity from the realm.
    /// </summary>
    internal class DeleteEntityProvider : IDeleteEntityProvider
    {
        private readonly ILinkSoloManager _linkSoloManager;
        private readonly IRealmInfoProvider _realmInfoProvider;
        private readonly IRealmCleanupProvider _realmCleanupProvider;
        private readonly IOperationService _operationService;
        private readonly ILocalFolderProvider _localFolderProvider;
        private readonly IDataVerificationManager _dataVerificationManager;
        private readonly SessionContext _sessionContext;

        public DeleteEntityProvider
        (
            ILinkSoloManager linkSoloManager,
            IRealmInfoProvider realmInfoProvider,
            IRealmCleanupProvider realmCleanupProvider,
            IOperationService operationService,
            ILocalFolderProvider localFolderProvider,
            IDataVerificationManager dataVerificationManager,
            SessionContext sessionContext
        )
        {
            _linkSoloManager = linkSoloManager;
            _realmInfoProvider = realmInfoProvider;
            _realmCleanupProvider = realmCleanupProvider;
            _operationService = operationService;
            _localFolderProvider = localFolderProvider;
            _dataVerificationManager = dataVerificationManager;
            _sessionContext = sessionContext;
        }

        public GroundLayerOperationStatus DeleteEntity(EntityIdentifier entity)
        {
            // Stays null until blocks are unlinked, so any exception before that point yields
            // Fail. After that point, a later exception or a false result leaves PartialSucceed.
            GroundLayerOperationStatus? returnStatus = null;

            try
            {
                // An unsupported session type throws from here and is caught below. Nothing is
                // deleted and Fail is returned, though the local folder is still purged.
                Init(entity);

                var metadataFilesDeleted = _realmCleanupProvider.DeleteEntityMetadataFiles(entity);

                // Runs even when metadata deletion returned false, so blocks are unlinked
                // regardless.
                UnlinkEntityBlocks(entity);

                returnStatus = GroundLayerOperationStatus.PartialSucceed;

                // Realm files are deleted only after metadata deletion succeeded, and Success
                // needs both calls to return true. For example, metadata true and realm false
                // gives PartialSucceed.
                if (metadataFilesDeleted)
                {
                    metadataFilesDeleted = _realmCleanupProvider.DeleteEntityRealmFiles(entity);
                }

                if (metadataFilesDeleted)
                {
                    returnStatus = GroundLayerOperationStatus.Success;
                }
            }
            catch (Exception ex)
            {
                Tracer.Warn("Error while deleting entity", ex, this);
            }
            finally
            {
                CleanupLocalFolders(entity);
            }

            return returnStatus ?? GroundLayerOperationStatus.Fail;
        }

        private void Init(EntityIdentifier entity)
        {
            //if we use prod timestamp, LinkSolo would die with timeout waiting for the maxTimestamp to be reached
            _linkSoloManager.Initialize(TimeUtils.MinValueUtc,
                entity: entity,
                actionAfterLocking: GetLinkSoloActionAfterLocking(),
                cancellationToken: _sessionContext.UserAbortCancellation);
            Tracer.Info("Initialized LinkSolo manager for entity", entity, this);
        }

        /// <summary>
        /// Entity delete sessions (the type their callers open) and central service sessions send an
        /// operation heartbeat after each lock; remote sessions do nothing. Any other session type
        /// throws here, before any deletion.
        /// </summary>
        private Action GetLinkSoloActionAfterLocking()
        {
            switch (_sessionContext.SessionDescriptor.SessionType)
            {
                case SessionType.DeleteEntity:
                case SessionType.CentralService:
                    return () => { _operationService.HeartBeat(); };
                case SessionType.Remote:
                    return () => { };
                default:
                    throw new NotSupportedException(
                        $"Session type {_sessionContext.SessionDescriptor.SessionType} not supported");
            }
        }

        /// <summary>
        /// Creates one unlink link solo for each listed PPF and uploads them together; with no PPFs
        /// nothing is created, but the upload still runs. The entity is reported as removed to data
        /// verification only after the upload.
        /// </summary>
        private void UnlinkEntityBlocks(EntityIdentifier entity)
        {
            foreach (var ppfId in _realmInfoProvider.ListPPFs().ToArray())
            {
                _linkSoloManager.CreateUnlinkEntityBlocksLinkSolo(ppfId);
            }

            _linkSoloManager.UploadLinkSolos();

            _dataVerificationManager.UploadRemovedAffectedEntity(entity, _sessionContext.UserAbortCancellation);
        }

        private void CleanupLocalFolders(EntityIdentifier entity)
        {
            _localFolderProvider.PurgeEntityFolder(entity);
        }
    }
}
