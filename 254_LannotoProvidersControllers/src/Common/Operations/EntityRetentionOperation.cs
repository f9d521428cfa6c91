/*
 * Runs free-space retention for one backed-up entity in a realm, either deleting the entity whole
 * or deleting its backup versions against a cutoff, and reports the outcome as an
 * EntityRetentionOperationSummary. PerformRetention picks the path, using backup history that a
 * backup history manager loads into the temp folder through a store query wrapper created on first
 * use. Both delete paths open an entity session before running their store component, and store
 * errors become Fail summaries rather than exceptions. Temp copies of backup history are deleted
 * in finally blocks and on failure, and Dispose releases the query wrapper after the base
 * resources.
 */
using Lannoto.Providers.Controllers.Common.Contracts.Maintenance;
using Lannoto.Providers.Controllers.Common.Mappers;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System;
using System.Linq;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Deduplication.Providers.Retention;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using System.Threading;
using Lannoto.Common.Castle;
using MoreLinq;
using BackupLocation = Lannoto.Store.Contracts.Locations.BackupLocation;

namespace Lannoto.Providers.Controllers.Common.Operations
{
    public class EntityRetentionOperation : RetentionBaseOperation
    {
        /// <summary>
        /// Supplies the realm id for tracing and summaries, and the key check value used to choose
        /// the encryption key for sessions.
        /// </summary>
        private readonly RealmDetails realmDetails;
        IComponentWrapper<IStoreQueryOperation> _storeQueryOperationWrapper;
        /// <summary>
        /// Created on first read with realmDetails and true, then reused until Dispose clears it;
        /// code that only needs to clean up reads the backing field instead so it does not create a
        /// wrapper.
        /// </summary>
        IComponentWrapper<IStoreQueryOperation> StoreQueryOperationWrapper
        {
            get
            {
                if (_storeQueryOperationWrapper == null)
                {
                    _storeQueryOperationWrapper = GetIStoreQueryOperationWrapper(realmDetails, true);
                }

                return _storeQueryOperationWrapper;
            }
        }
        /// <summary>
        /// Only realmDetails is kept here; the query wrapper is not created until first needed, and
        /// everything else, including a false flag, goes to the base operation.
        /// </summary>
        public EntityRetentionOperation(Job job, string rootFolderName, string tempFolderPath,
            RealmDetails realmDetails, EncryptionKeyCollection encKeyCollection,
            Func<IStoreQueryOperation, EntityIdentifier, string, string, CancellationToken, IBackupHistoryManager> getIBackupHistoryManagerInstanceSbl,
            SblStoreServiceDetails storeServiceDetails, BackupLocation sblBackupLocation, CancellationToken cancellationToken) 
            : base(job, storeServiceDetails, sblBackupLocation, getIBackupHistoryManagerInstanceSbl, encKeyCollection, false, tempFolderPath, rootFolderName, cancellationToken)
        {
            this.realmDetails = realmDetails;
        }

        /// <summary>
        /// Routes one entity to whole deletion or version deletion and returns its summary. For
        /// DeleteEntity and DeletePartialEntity the || short-circuits, so ShouldDeleteEntity does
        /// not run and no history is loaded at this point. For DeleteVersionsUsingCutoff, an empty
        /// KeepVersionList sends the entity to DeleteEntity; otherwise it goes to
        /// DeleteBackupVersions.
        /// </summary>
        internal EntityRetentionOperationSummary PerformRetention(EntityFreeSpaceDetails entityFreeSpaceDetails)
        {
            var retentionPolicy = new FreeSpaceWizardPolicy(entityFreeSpaceDetails.CutoffUtc);

            // An item is also deleted whole when the cutoff policy would keep no unmaintained
            // version, whatever method was requested; this check loads backup history and a
            // failure is reported as a Fail summary.
            bool deleteWholeEntity;
            try
            {
                deleteWholeEntity = entityFreeSpaceDetails.Method == FreeSpaceMethod.DeleteEntity ||
                    entityFreeSpaceDetails.Method == FreeSpaceMethod.DeletePartialEntity ||
                    ShouldDeleteEntity(entityFreeSpaceDetails.Entity, retentionPolicy, null);
            }
            catch (Exception e)
            {
                Tracer.Warn($"Error while loading backup history for entity {entityFreeSpaceDetails.Entity} from realm {realmDetails.RealmId}", e, this);
                ClearBackupHistoryFromTempFolder(entityFreeSpaceDetails.Entity);
                // The history may already be partly written to the temp folder, so it is cleared
                // before returning; the summary names DeleteVersionsUsingCutoff as the method run
                // and carries no size.
                return new EntityRetentionOperationSummary(entityFreeSpaceDetails.Method, FreeSpaceMethod.DeleteVersionsUsingCutoff,
                    EntityRetentionOperationResult.Fail, realmDetails.RealmId, entityFreeSpaceDetails.Entity);
            }

            // Any other method that the policy would not delete whole ends in
            // NotSupportedException, which is not caught here.
            if (deleteWholeEntity)
                return DeleteEntity(entityFreeSpaceDetails);
            else if (entityFreeSpaceDetails.Method == FreeSpaceMethod.DeleteVersionsUsingCutoff)
                return DeleteBackupVersions(entityFreeSpaceDetails);
            else
                throw new NotSupportedException($"Free space method {entityFreeSpaceDetails.Method} not supported");
        }

        /// <summary>
        /// The session is opened before the delete component is created, and both are disposed when
        /// the block ends. Any exception becomes Fail. The summary always names DeleteEntity and
        /// passes 0 in the position where the cutoff path puts postCleanupActualProtectedDataSize.
        /// </summary>
        private EntityRetentionOperationSummary DeleteEntity(EntityFreeSpaceDetails entityFreeSpaceDetails)
        {
            EntityRetentionOperationResult result;
            try
            {
                using (StartEntitySession(entityFreeSpaceDetails.Entity,SessionType.DeleteEntity))
                using (var deleteEntityOperation = _sblInception.CreateDeleteEntity())
                {
                    // For a partial delete, the item is removed only if it was already marked
                    // delete-in-progress; otherwise the result is NotRun without any deletion.
                    result = EnsureDeleteInProgress(entityFreeSpaceDetails);
                    if (result != EntityRetentionOperationResult.NotRun)
                    {
                        Tracer.Info($"Deleting entity {entityFreeSpaceDetails.Entity} from realm {realmDetails.RealmId}",this);
                        // The store's own delete outcome is mapped to the retention result, so a
                        // failed store delete can still be reported without an exception.
                        result = deleteEntityOperation.Component.DeleteEntity().ToEntityRetentionOperationResult();
                    }
                }
            }
            catch (Exception e)
            {
                Tracer.Warn($"Error while deleting entity {entityFreeSpaceDetails.Entity} from realm {realmDetails.RealmId}", e, this);
                result = EntityRetentionOperationResult.Fail;
            }

            return new EntityRetentionOperationSummary(entityFreeSpaceDetails.Method, FreeSpaceMethod.DeleteEntity, result, realmDetails.RealmId,
                entityFreeSpaceDetails.Entity, 0);
        }

        /// <summary>
        /// Loads history, then either writes the delete-in-progress mark or, for
        /// DeletePartialEntity, only reads it. Partial runs pass false as the last
        /// GetOrCreateBackupData argument where other methods pass true. DeleteVersionsUsingCutoff
        /// arrives here only when the policy would keep nothing, and it is marked like a full
        /// delete, so a later DeletePartialEntity call for the same entity returns Success instead
        /// of NotRun.
        /// </summary>
        private EntityRetentionOperationResult EnsureDeleteInProgress(EntityFreeSpaceDetails entityFreeSpaceDetails)
        {
            IBackupHistoryManager backupHistoryManager = GetIBackupHistoryManagerInstanceSbl(StoreQueryOperationWrapper.Component, entityFreeSpaceDetails.Entity, _tempFolderPath, "BackupData.altdb", _cancellationToken);

            try
            {
                backupHistoryManager.GetOrCreateBackupData(_cancellationToken, false, entityFreeSpaceDetails.Method != FreeSpaceMethod.DeletePartialEntity);
                switch (entityFreeSpaceDetails.Method)
                {
                    case FreeSpaceMethod.DeleteEntity:
                    case FreeSpaceMethod.DeleteVersionsUsingCutoff:
                    {
                        backupHistoryManager.MarkDeleteEntityInProgress();
                        return EntityRetentionOperationResult.Success;
                    }
                    case FreeSpaceMethod.DeletePartialEntity:
                        return backupHistoryManager.IsDeleteEntityInProgress()
                            ? EntityRetentionOperationResult.Success
                            : EntityRetentionOperationResult.NotRun;
                    default:
                        throw new NotSupportedException($"Free space method {entityFreeSpaceDetails.Method} not supported");
                }
            }
            finally
            {
                // Runs on every exit, including the NotSupportedException thrown for an unknown
                // method.
                backupHistoryManager.DeleteBackupDataFromTemp();
            }
        }

        private EntityRetentionOperationSummary DeleteBackupVersions(EntityFreeSpaceDetails entityFreeSpaceDetails)
        {
            // Thrown before the try, so a wrong method reaches the caller as an exception rather
            // than a Fail summary.
            if (entityFreeSpaceDetails.Method != FreeSpaceMethod.DeleteVersionsUsingCutoff)
            {
                throw new ArgumentException($"Free space method {entityFreeSpaceDetails.Method} != {FreeSpaceMethod.DeleteVersionsUsingCutoff}", nameof(entityFreeSpaceDetails));
            }

            try
            {
                return DeleteVersionsWithRetentionPolicy(entityFreeSpaceDetails);
            }
            catch (Exception e)
            {
                Tracer.Warn($"Error while deleting backup versions for entity {entityFreeSpaceDetails.Entity} from realm {realmDetails.RealmId}", e, this);
                return new EntityRetentionOperationSummary(entityFreeSpaceDetails.Method, FreeSpaceMethod.DeleteVersionsUsingCutoff, 
                    EntityRetentionOperationResult.Fail, realmDetails.RealmId, entityFreeSpaceDetails.Entity);
            }
            finally
            {
                // Runs after success and after Fail, removing the history copy loaded by
                // ShouldDeleteEntity and by the deletion itself.
                ClearBackupHistoryFromTempFolder(entityFreeSpaceDetails.Entity);
            }
        }

        private void ClearBackupHistoryFromTempFolder(EntityIdentifier entity)
        {
            // With no wrapper yet, nothing has loaded history for this operation, so nothing needs
            // removing.
            if (_storeQueryOperationWrapper != null)
            {
                IBackupHistoryManager backupHistoryManager= GetIBackupHistoryManagerInstanceSbl(StoreQueryOperationWrapper.Component, entity, _tempFolderPath, "BackupData.altdb", _cancellationToken);
                backupHistoryManager.DeleteBackupDataFromTemp();
            }
        }

        /// <summary>
        /// Loads the full history (int.MaxValue entries, newest first), drops entries marked
        /// Maintained, and applies the policy to what is left. Example: with three entries, two
        /// Maintained and one not, only that one is judged; if the policy keeps it, the result is
        /// false and the entity is not deleted whole.
        /// </summary>
        private bool ShouldDeleteEntity(EntityIdentifier entity, IRetentionPolicy retentionPolicy, DateTime? lastSuccessfulMilestoneVersion)
        {
            var backupHistoryManager = GetIBackupHistoryManagerInstanceSbl(StoreQueryOperationWrapper.Component, entity, _tempFolderPath, "BackupData.altdb", _cancellationToken);
            backupHistoryManager.GetOrCreateBackupData(_cancellationToken, false, true);

            var backupHistoryEntries = backupHistoryManager.GetLatestHistoryEntries(int.MaxValue, BaseResult.RanWithExceptionWarnings, true, null, Sorting.Descending)
                .Where(entry => !entry.Maintained);

            return !retentionPolicy.ApplyPolicy(backupHistoryEntries, lastSuccessfulMilestoneVersion).KeepVersionList.Any();
        }

        /// <summary>
        /// Opens a DeleteShortTerm session, creates the stale-entity inline retention component and
        /// a tracing region, then builds a fresh policy from the same cutoff that PerformRetention
        /// used.
        /// </summary>
        private EntityRetentionOperationSummary DeleteVersionsWithRetentionPolicy(EntityFreeSpaceDetails entityFreeSpaceDetails)
        {
            using (StartEntitySession(entityFreeSpaceDetails.Entity, SessionType.DeleteShortTerm))
            using (var staleEntityInlineRetentionWrapper = _sblInception.CreateStoreStaleEntityInlineRetention())
            using (Tracer.Region($"Processing entity: {entityFreeSpaceDetails.Entity}", this))
            {
                EntityRetentionOperationResult result;
                long? postCleanupActualProtectedDataSize = null;
                var retentionPolicy = new FreeSpaceWizardPolicy(entityFreeSpaceDetails.CutoffUtc);

                result = DeleteBackupVersions(staleEntityInlineRetentionWrapper.Component, retentionPolicy, entityFreeSpaceDetails.Entity,
                    null, _cancellationToken);

                // Size is measured only after Success; on Fail it stays null in the summary.
                if (result == EntityRetentionOperationResult.Success)
                {
                    // History is loaded again after the deletion so the total protected size
                    // reflects only the versions that remain.
                    var backupHistoryManager = GetIBackupHistoryManagerInstanceSbl(StoreQueryOperationWrapper.Component, entityFreeSpaceDetails.Entity, _tempFolderPath, "BackupData.altdb", _cancellationToken);
                    backupHistoryManager.GetOrCreateBackupData(_cancellationToken, false, true);
                    postCleanupActualProtectedDataSize = backupHistoryManager.GetTotalProtectedVmDataSize();
                }

                return new EntityRetentionOperationSummary(entityFreeSpaceDetails.Method, FreeSpaceMethod.DeleteVersionsUsingCutoff, result,
                    realmDetails.RealmId, entityFreeSpaceDetails.Entity, postCleanupActualProtectedDataSize);

            }
        }

        /// <summary>
        /// The caller owns the returned wrapper, and disposing it ends the session; the key is
        /// chosen by the realm's key check value.
        /// </summary>
        private IComponentWrapper<ISession> StartEntitySession(EntityIdentifier entity, SessionType sessionType)
        {
            var descriptor = new EntitySessionOperationDescriptor(_jobId, _job.StoreAuthToken, _job.OperationTimeUtc, _sblBackupLocation,
                realmDetails.RealmId, entity, _rootFolderName, sessionType, GetEncryptionKey(realmDetails.KeyCheckValue),false, false,_storeServiceDetails.Address);
            return _sblInception.StartEntitySession(descriptor,_cancellationToken);
        }

        private EntityRetentionOperationResult DeleteBackupVersions(IStoreStaleEntityInlineRetention staleEntityInlineRetention, IRetentionPolicy retentionPolicy, EntityIdentifier entity,
             DateTime? lastSuccessfulMilestoneVersion, CancellationToken cancellationToken)
        {
            // Exceptions inside this method become Fail, so the outer catch in
            // DeleteBackupVersions mainly sees failures from session setup, component creation or
            // the size lookup.
            var backupHistoryManager = GetIBackupHistoryManagerInstanceSbl(StoreQueryOperationWrapper.Component, entity, _tempFolderPath, "BackupData.altdb", cancellationToken);
            try
            {
                // getting the backup history snapshot before deleting backup versions. 
                backupHistoryManager.GetOrCreateBackupData(cancellationToken, false, true);

                // Runs against the snapshot loaded just above, so the deletion decisions use
                // history taken before any versions are removed.
                VmRetentionManager.DeleteBackupVersions(entity, staleEntityInlineRetention, retentionPolicy,
                    backupHistoryManager, cancellationToken, lastSuccessfulMilestoneVersion);

                return EntityRetentionOperationResult.Success;
            }
            catch (Exception e)
            {
                Tracer.Warn("Failed to delete entity versions for entity", entity, e, this);
                return EntityRetentionOperationResult.Fail;
            }
        }

        /// <summary>
        /// The wrapper is released after the base resources and its field cleared, so
        /// ClearBackupHistoryFromTempFolder then skips work and the property would create a new
        /// wrapper if read again.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            _storeQueryOperationWrapper?.Dispose();
            _storeQueryOperationWrapper = null;
        }
    }
}
