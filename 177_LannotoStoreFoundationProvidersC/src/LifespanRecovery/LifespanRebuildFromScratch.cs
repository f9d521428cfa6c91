/*
 * Decides whether an entity's lifespan database must be rebuilt from scratch, and performs that
 * rebuild. A rebuild is called for only when the backup is not the first one, the backup location
 * either had CDP enabled in the past or is a cloud location, and the local lifespan database lacks
 * a marker key. After rebuilding, the marker is written into the local copy so later checks return
 * false, and the file is then put back from the working folder. Lifespan files are located through
 * the local realm path provider and a FileMetadata built from the entity.
 */
using System.IO;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Databases;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;
using Lannoto.Store.Foundation.Contracts.LifespanRecovery;

namespace Lannoto.Store.Foundation.Providers.Common.LifespanRecovery
{
    public class LifespanRebuildFromScratch : ILifespanRebuildFromScratch
    {
        /// <summary>
        /// Only the presence of this key matters; its stored value is the key itself, and a null
        /// lookup means the rebuild is still pending.
        /// </summary>
        private const string _lifespanRebuildFromScratchNotRequiredKey = "RebuildFromScratchNotRequired";

        private readonly IRealmInfoProvider _realmInfoProvider;
        private readonly IStore _store;
        private readonly IWorkingFolderIntegrityManager _workingFolderIntegrityManager;
        private readonly IBackupHistoryProvider _backupHistoryProvider;
        private readonly LifespanBuilder _lifespanBuilder;
        private readonly SessionContext _sessionContext;
        private readonly LocationOperationDescriptor _locationOperationDescriptor;
        private readonly IRealmPathProvider _localRealmPathProvider;

        public LifespanRebuildFromScratch(IRealmInfoProvider realmInfoProvider,
            IStore store,
            ILocalFolderProvider localFolderProvider,
            IWorkingFolderIntegrityManager workingFolderIntegrityManager,
            IBackupHistoryProvider backupHistoryProvider,
            LifespanBuilder lifespanBuilder,
            SessionContext sessionContext)
        {
            this._realmInfoProvider = realmInfoProvider;
            this._store = store;
            _localRealmPathProvider = localFolderProvider.LocalRealmPathProvider;
            this._workingFolderIntegrityManager = workingFolderIntegrityManager;
            this._backupHistoryProvider = backupHistoryProvider;
            this._lifespanBuilder = lifespanBuilder;
            this._sessionContext = sessionContext;
            // A direct cast, so a session whose descriptor is not a LocationOperationDescriptor
            // throws InvalidCastException at construction.
            this._locationOperationDescriptor = (LocationOperationDescriptor) sessionContext.SessionDescriptor;
        }

        public void RebuildFromScratch(EntityIdentifier entity)
        {
            Tracer.Info($"Rebuilding lifespan from scratch for entity {entity}", this);

            FileMetadata lifespanMetadata = GetLifespanMetadata(entity);

            _lifespanBuilder.Build(_backupHistoryProvider, _localRealmPathProvider, entity);

            // Marking as not required comes after Build and before PutFileFromWorkingFolder, so
            // the copy put back from the working folder already carries the marker. If Build
            // throws, the marker is never set and a later check still asks for a rebuild.
            SetRebuildFromScratchNotRequired(entity);

            _workingFolderIntegrityManager.TouchLastSuccessfulBackupInfo(entity);

            _workingFolderIntegrityManager.PutFileFromWorkingFolder(lifespanMetadata);
        }

        public bool RebuildFromScratchRequired(EntityIdentifier entity, BackupOperationDescriptor backupDescriptor)
        {
            bool conditionsMet = CheckRebuildFromScratchConditions(entity, backupDescriptor);

            if (!conditionsMet)
            {
                Tracer.Info($"Rebuild from scratch conditions do not apply", this);

                return false;
            }

            // Evaluated only after the descriptor checks pass, so the lifespan file is fetched
            // only when a rebuild could apply.
            bool rebuildRequired = LifespanRequiresRebuildFromScratch(entity);

            if (!rebuildRequired)
            {
                Tracer.Info($"Rebuild from scratch already done", this);

                return false;
            }

            Tracer.Info($"Rebuild from scratch conditions were met and the action had not been done yet", this);

            return true;
        }

        private bool CheckRebuildFromScratchConditions(EntityIdentifier entity, BackupOperationDescriptor backupDescriptor)
        {
            if (backupDescriptor.IsFirstBackup)
            {
                Tracer.Info($"Rebuild from scratch not needed for first backups", this);

                return false;
            }

            Tracer.Info(
                $"CDP enabled on backup location at some point in time: {backupDescriptor.CdpEnabledOnBackupLocationInPast}, " +
                $"is cloud location: {_locationOperationDescriptor.Location.BackupLocationType.IsCloud()}"
                , this);

            // Example: a non-first backup to a cloud location with CDP never enabled still
            // qualifies, since either condition alone is enough.
            return backupDescriptor.CdpEnabledOnBackupLocationInPast ||
                   _locationOperationDescriptor.Location.BackupLocationType.IsCloud();
        }

        private bool LifespanRequiresRebuildFromScratch(EntityIdentifier entity)
        {
            FileMetadata lifespanMetadata = GetLifespanMetadata(entity);
            // The local copy must exist before the database is opened with FileMode.Open, so it is
            // fetched first when absent.
            _workingFolderIntegrityManager.FetchFileToWorkingFolderIfNotExists(lifespanMetadata);

            using (LifespanDatabase lifespanDb = new LifespanDatabase(GetLifespanLocalPath(lifespanMetadata)))
            {
                lifespanDb.Open(FileMode.Open);

                return IsRebuildFromScratchRequired(lifespanDb);
            }
        }

        private string GetLifespanLocalPath(FileMetadata lifespanMetadata)
        {
            return _localRealmPathProvider.GetFilePath(lifespanMetadata);
        }

        private bool IsRebuildFromScratchRequired(LifespanDatabase lifespanDb)
        {
            return lifespanDb[_lifespanRebuildFromScratchNotRequiredKey] == null;
        }

        /// <summary>
        /// Unlike the check, this does not fetch the file first; it opens the local lifespan path
        /// with FileMode.Open, so the file must already be in the working folder.
        /// </summary>
        public void SetRebuildFromScratchNotRequired(EntityIdentifier entity)
        {
            FileMetadata lifespanMetadata = GetLifespanMetadata(entity);

            using (LifespanDatabase lifespanDb = new LifespanDatabase(GetLifespanLocalPath(lifespanMetadata)))
            {
                lifespanDb.Open(FileMode.Open);

                Tracer.Info($"Setting lifespan rebuild from scratch status to not required", this);

                lifespanDb.SetStringToKvp(_lifespanRebuildFromScratchNotRequiredKey, _lifespanRebuildFromScratchNotRequiredKey);
            }
        }

        /// <summary>
        /// Creates fresh metadata on each call; the lifespan category plus the entity payload
        /// identify the file used for fetching, for local paths and for putting back.
        /// </summary>
        private static FileMetadata GetLifespanMetadata(EntityIdentifier entity)
        {
            return new FileMetadata(FileCategory.Lifespan,
                new EntityPayload(entity));
        }
    }
}
