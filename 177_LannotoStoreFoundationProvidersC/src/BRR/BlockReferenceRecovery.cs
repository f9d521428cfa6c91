/*
 * Rebuilds block references for an entity after a non-first backup whose location is cloud or once
 * had CDP enabled. CheckRecoveryActionRequired decides whether to run.
 * RecoverMissingBlockReferences then links every block from the lifespan and from the previous
 * backup's mapping database through the link solo manager. It also flags PPFs for a full
 * verification scan, uploads the link solos and records the action in the lifespan key-value
 * store. Once any value is stored under that key, later checks return false. The session
 * descriptor must be a LocationOperationDescriptor.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Lannoto.Common.Core;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.ThinDB;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.HealthMonitor;
using Lannoto.Store.Databases;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;
using Lannoto.Store.Foundation.Providers.Common.Paths;

namespace Lannoto.Store.Foundation.Providers.Common.BRR
{
    public class BlockReferenceRecovery : IBlockReferenceRecovery
    {
        /// <summary>
        /// Key in the lifespan key-value store whose presence marks recovery as done;
        /// SetActionTakenIfNotAny writes it and BlockReferenceActionRequired reads it.
        /// </summary>
        private const string _brrActionTakenKey = "BRRActionTaken";
        private const string _brrTracePrefix = "**BRR** ";

        private readonly ILifespanManager _lifespanManager;
        private readonly ILinkSoloManager _linkSoloManager;
        private readonly ILocalFolderProvider _localFolderProvider;
        private readonly IWorkingFolderIntegrityManager _workingFolderIntegrityManager;
        private readonly SessionContext _sessionContext;
        private readonly LocationOperationDescriptor _locationOperationDescriptor;

        public BlockReferenceRecovery(
            ILifespanManager lifespanManager,
            ILinkSoloManager linkSoloManager,
            ILocalFolderProvider localFolderProvider,
            IWorkingFolderIntegrityManager workingFolderIntegrityManager,
            SessionContext sessionContext)
        {
            _lifespanManager = lifespanManager;
            _linkSoloManager = linkSoloManager;
            _localFolderProvider = localFolderProvider;
            _workingFolderIntegrityManager = workingFolderIntegrityManager;
            _sessionContext = sessionContext;
            // This is a direct cast, so any other descriptor type makes construction throw
            // InvalidCastException. The location is read later to tell cloud targets apart.
            this._locationOperationDescriptor = (LocationOperationDescriptor) sessionContext.SessionDescriptor;
        }

        private IRealmPathProvider LocalRealmPathProvider => _localFolderProvider.LocalRealmPathProvider;

        /// <summary>
        /// Both conditions must hold: a qualifying backup and no recorded action. The entity
        /// argument is not consulted, because the marker comes from the lifespan manager.
        /// </summary>
        public bool CheckRecoveryActionRequired(EntityIdentifier entity, BackupOperationDescriptor backupDescriptor)
        {
            if (!CheckBlockReferenceRecoveryConditions(backupDescriptor))
            {
                return false;
            }

            if (!BlockReferenceActionRequired())
            {
                return false;
            }

            return true;
        }

        private bool CheckBlockReferenceRecoveryConditions(BackupOperationDescriptor backupDescriptor)
        {
            // First backups never qualify, whatever the location or CDP history.
            if (backupDescriptor.IsFirstBackup)
            {
                Tracer.Info(FormatAsBRRTrace("Block reference recovery not needed for first backups"), this);
                return false;
            }

            Tracer.Info(FormatAsBRRTrace($"CDP enabled on backup location at some point in time: {backupDescriptor.CdpEnabledOnBackupLocationInPast}, " +
                                         $"is cloud location: {_locationOperationDescriptor.Location.BackupLocationType.IsCloud()}"), this);
            // Otherwise either a past CDP setting on the location or a cloud location type is
            // enough. A non-cloud location that never had CDP returns false.
            return backupDescriptor.CdpEnabledOnBackupLocationInPast || _locationOperationDescriptor.Location.BackupLocationType.IsCloud();
        }

        private bool BlockReferenceActionRequired()
        {
            var brrActionTaken = _lifespanManager.GetKvpValue(_brrActionTakenKey);

            // Any stored value, whatever the action type, counts as taken. Only a missing key
            // means recovery is still needed.
            return brrActionTaken == null;
        }

        /// <summary>
        /// Requires PreviousBackupVersionTime to have a value, because several steps read .Value
        /// and would throw InvalidOperationException otherwise. The marker is written last. If
        /// linking, touching or uploading throws, the exception propagates with no marker set, and
        /// the next check still reports recovery as required.
        /// </summary>
        public void RecoverMissingBlockReferences(EntityIdentifier entity, BackupOperationDescriptor backupDescriptor)
        {
            Tracer.Info(FormatAsBRRTrace($"Recovering missing block references for entity {entity}"), this);
            var stopwatch = Stopwatch.StartNew();

            RecoverMissingBlockReferencesFromLifespanAndLastMapping(entity, backupDescriptor);
            
            TriggerFullScanForAffectedPPFs();
            _workingFolderIntegrityManager.TouchLastSuccessfulBackupInfo(entity);
            _linkSoloManager.UploadLinkSolos();
            SetActionTakenAndUploadLifespan(entity, backupDescriptor);

            Tracer.Info(FormatAsBRRTrace($"Finished recovering missing block references. Elapsed time: {stopwatch.Elapsed.FormatTimeSpanAsHumanReadable()}"), this);
        }

        private void RecoverMissingBlockReferencesFromLifespanAndLastMapping(EntityIdentifier entity, BackupOperationDescriptor backupDescriptor)
        {
            Tracer.Info(FormatAsBRRTrace($"Recovering missing block references from lifespan and last successful backup {backupDescriptor.PreviousBackupVersionTime.Value:yyyy'-'MM'-'dd'T'HH':'mm':'ssK}"), this);
            var version = backupDescriptor.PreviousBackupVersionTime.Value;
            LinkAllLifespanBlocks();
            LinkAllMappingBlocks(entity, version);
        }

        private void LinkAllLifespanBlocks()
        {
            Tracer.Info(FormatAsBRRTrace($"Linking all lifespan blocks"), this);
            // Every block the lifespan manager enumerates is linked with one LinkBlock call each,
            // with no filtering.
            _lifespanManager.ForEachBlock(block => _linkSoloManager.LinkBlock(block));
        }

        private void LinkAllMappingBlocks(EntityIdentifier entity, DateTime version)
        {
            Tracer.Info(FormatAsBRRTrace($"Linking all blocks from backup version {version:yyyy'-'MM'-'dd'T'HH':'mm':'ssK}"), this);

            // Blocks are read from a copy of the mapping database placed at the same entity and
            // version path under the temporary realm root, not from the local file.
            var tempMappingDbFolder = _localFolderProvider.TempRealmPathProvider;
            var localMappingDbPath = LocalRealmPathProvider.GetMappingDbPath(entity, version);
            var tempMappingDbPath = tempMappingDbFolder.GetMappingDbPath(entity, version);
            
            CreateDirectoryIfNotExists(PathHelpers.GetDirectory(tempMappingDbPath));
           
            // Copied without overwrite, so File.Copy throws IOException if a file already exists
            // at the temp path.
            File.Copy(localMappingDbPath, tempMappingDbPath);
            
            try
            {
                using (var tempMappingDatabase = new MappingDatabase(tempMappingDbPath))
                {
                    tempMappingDatabase.Open(FileMode.Open);

                    // ToArray reads the whole source file list before any block query runs against
                    // the same database. Blank blocks are skipped for each source file.
                    foreach (var sourceFile in tempMappingDatabase.GetSourceFiles().ToArray())
                    {
                        foreach (var block in tempMappingDatabase.ReadAllNonBlank(sourceFile.Id))
                        {
                            _linkSoloManager.LinkBlock(block);
                        }
                    }
                }
            }
            finally
            {
                // Removes the temporary copy whether linking finished or threw.
                File.Delete(tempMappingDbPath);
            }
        }
        
        private void TriggerFullScanForAffectedPPFs()
        {
            Tracer.Info(FormatAsBRRTrace("Triggering full scan for all affected PPFs. The scan will be performed on the next retention cleanup"), this);
            // Only sets the monitor state; the scan itself runs during the next retention cleanup.
            _linkSoloManager.SetPPFMonitorState(PPFMonitorState.VerifyAllBlocks);
        }

        /// <summary>
        /// The order matters. The lifespan is closed at the previous backup time, the marker is
        /// written into the local lifespan database, and the lifespan is uploaded. Only then is a
        /// new lifespan set up from the same previous time and CDP backup type.
        /// </summary>
        private void SetActionTakenAndUploadLifespan(EntityIdentifier entity,
            BackupOperationDescriptor backupDescriptor)
        {
            //Setup the lifespan window again as the entire lifespan will be recovered in BRR anyways
            _lifespanManager.CloseLifespan(backupDescriptor.PreviousBackupVersionTime.Value);

            SetActionTakenIfNotAny(entity, BRRActionType.RebuildBlockReferences);

            _lifespanManager.UploadLifespan(_sessionContext.UserAbortCancellation);

            _lifespanManager.SetupLifespan(backupDescriptor.PreviousBackupVersionTime,
                backupDescriptor.CdpBackupType, _sessionContext.UserAbortCancellation);
        }

        /// <summary>
        /// Writes directly into the entity's local lifespan database file and never overwrites: an
        /// existing value is only traced. A null actionTaken stores the enum's default value, so a
        /// call with no argument still sets the marker and stops later recovery.
        /// </summary>
        public void SetActionTakenIfNotAny(EntityIdentifier entity, BRRActionType? actionTaken = null)
        {
            var lifespanMetadata = GetLifespanMetadata(entity);

            using (var lifespanDatabase = new LifespanDatabase(GetLocalFilePath(lifespanMetadata)))
            {
                lifespanDatabase.Open(FileMode.Open);

                var valueToStore = actionTaken.GetValueOrDefault();

                var brrActionTakenValue = lifespanDatabase[_brrActionTakenKey];

                if (brrActionTakenValue == null)
                {
                    Tracer.Info(FormatAsBRRTrace($"Setting BRR action taken to {valueToStore} for entity {entity}"), this);
                    lifespanDatabase.SetStringToKvp(_brrActionTakenKey, valueToStore.ToString());
                }
                else
                {
                    Tracer.Debug(FormatAsBRRTrace($"BRR action {brrActionTakenValue} already taken for entity {entity}"), this);
                }
            }
        }
        
        private string GetLocalFilePath(FileMetadata fileMetadata)
        {
            return LocalRealmPathProvider.GetFilePath(fileMetadata);
        }

        private static FileMetadata GetLifespanMetadata(EntityIdentifier entity)
        {
            return new FileMetadata(FileCategory.Lifespan, new EntityPayload(entity));
        }

        private string FormatAsBRRTrace(string trace)
        {
            return _brrTracePrefix + trace;
        }
        
        private static void CreateDirectoryIfNotExists(string path)
        {
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
        }
    }
}
