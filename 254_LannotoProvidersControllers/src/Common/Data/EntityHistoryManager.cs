/*
 * Keeps the backup history entry for a physical machine during an offsite copy or restore job, and
 * hands all storage work to a custom file entry manager obtained from a factory. The constructor
 * picks the source entry from the job's operation parameters. PrepareBackupData (or
 * GetBackupDataForRetention) must run first, because it creates the manager that most members then
 * use without a null check. A typical run is PrepareBackupData, GetPreviousHistoryEntry,
 * CheckEncryptionKeyHash, BuildInProgressEntry, then EndCustomHistoryManager, which writes the new
 * entry, commits backup data only for a successful result and unlocks the manager.
 */
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Controllers.Common.Contracts;
using Lannoto.Providers.Controllers.Common.Mappers;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lannoto.Common.Backup;
using PhysicalMachineFileEntry = Lannoto.Common.Backup.PhysicalMachineFileEntry;

namespace Lannoto.Providers.Controllers.Common.Data
{
    public class EntityHistoryManager : IEntityHistoryManager
    {
        protected readonly ILogProvider logger;
        protected readonly Job job;
        /// <summary>
        /// Encryption key hash of the current job; CheckEncryptionKeyHash compares it with the hash
        /// stored on the previous successful entry.
        /// </summary>
        private readonly string ecHash;
        protected readonly IBackupPathProviderV7 backupPathProviderV7;
        /// <summary>
        /// The entry this job copies from or restores to; BuildInProgressEntry and VersionTimestamp
        /// read it.
        /// </summary>
        protected readonly PhysicalMachineFileEntry sourceBackupHistoryEntry;
        /// <summary>
        /// Set only after the manager's GetOrCreateIfNotExists returns in PrepareBackupData;
        /// EndCustomHistoryManager processes backup data only when it is true.
        /// </summary>
        private bool gotBackupData;

        private readonly ICustomFileEntryManagerFactory customFileEntryManagerFactory;
        /// <summary>
        /// Null until PrepareBackupData or GetBackupDataForRetention assigns it; the delegating
        /// members below dereference it directly.
        /// </summary>
        private ICustomFileEntryManager CustomFileEntryManager { get; set; }

        /// <summary>
        /// Any read of this property throws; history is handled through the custom file entry
        /// manager.
        /// </summary>
        public IBackupHistoryManager BackupHistoryManager =>
            throw new NotSupportedException();

        private PhysicalMachineFileEntry PreviousCustomFileEntry { get; set; }

        public ICustomFileEntry NewBackupHistoryEntry => NewPhysicalMachineFileEntry;

        private PhysicalMachineFileEntry NewPhysicalMachineFileEntry { get; set; }

        public DateTime VersionTimestamp => sourceBackupHistoryEntry.VersionTimestamp;

        public EntityHistoryManager(Job job, string ecHash, ILogProvider logger, ICustomFileEntryManagerFactory customFileEntryManagerFactory)
        {
            this.logger = logger;
            this.job = job;
            this.ecHash = ecHash;

            // For any parameter type other than these two, no case matches and
            // sourceBackupHistoryEntry stays null, so members that read it need an offsite copy or
            // restore job.
            switch (job.OperationParameters)
            {
                case OffsiteCopyParameters offsiteCopyParameters:
                    // The cast throws InvalidCastException if the latest entry is some other
                    // ICustomFileEntry implementation.
                    sourceBackupHistoryEntry = (PhysicalMachineFileEntry)offsiteCopyParameters.LatestCustomFileEntry;
                    break;
                case OffsiteRestoreParameters offsiteRestoreParameters:
                    // A restore only knows the requested version time, so a bare entry carrying
                    // just that timestamp is built.
                    sourceBackupHistoryEntry = new PhysicalMachineFileEntry
                    {
                        VersionTimestamp = offsiteRestoreParameters.VersionTime
                    };
                    break;
            }

            this.customFileEntryManagerFactory = customFileEntryManagerFactory;
        }
        /// <summary>
        /// Null until GetPreviousHistoryEntry finds a successful entry; SpecifyKind relabels the
        /// stored time as UTC without shifting it, so 10:00 Unspecified becomes 10:00 UTC.
        /// </summary>
        public DateTime? PrevVersionTimestamp
        {
            get
            {
                if (PreviousCustomFileEntry is null)
                    return null;

                return DateTime.SpecifyKind(PreviousCustomFileEntry.VersionTimestamp, DateTimeKind.Utc);
            }
        }

        /// <summary>
        /// The new entry copies ECHash from the source entry, not from the ecHash field; uploadDb
        /// is not used here.
        /// </summary>
        public void BuildInProgressEntry(Action uploadDb = null)
        {
            logger.Trace(this, MethodInfo.GetCurrentMethod(), $"Building in progress history entry");

            NewPhysicalMachineFileEntry = new PhysicalMachineFileEntry()
            {
                ECHash = sourceBackupHistoryEntry.ECHash,
                MachineName = sourceBackupHistoryEntry.MachineName,
                MachineRequiresUefi = sourceBackupHistoryEntry.MachineRequiresUefi,
                VersionTimestamp = sourceBackupHistoryEntry.VersionTimestamp
            };

            logger.StartRegion(logger.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Set \"IN PROGRESS\" backup history entry as follows:");
            logger.Trace(this, MethodInfo.GetCurrentMethod(), NewPhysicalMachineFileEntry.ToLog());
            logger.EndRegion(logger.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Set \"IN PROGRESS\" backup history entry as follows:");
        }

        /// <summary>
        /// Depends on GetPreviousHistoryEntry having run; until then PreviousCustomFileEntry is
        /// null and the check is skipped as a first copy.
        /// </summary>
        public void CheckEncryptionKeyHash()
        {
            logger.Trace(this, MethodInfo.GetCurrentMethod(), $"Checking encryption key hash");

            // The comparison ignores case, so hashes "ABC" and "abc" count as equal.
            if (PreviousCustomFileEntry != null)
            {
                //Throw exception when hash mismatches
                if (!string.Equals(PreviousCustomFileEntry.ECHash, ecHash, StringComparison.OrdinalIgnoreCase))
                {
                    logger.Trace(this, MethodInfo.GetCurrentMethod(), $"EC Hash mismatch detected");
                    throw new Exception("ALTERR_SECONDARYTARGETLOGICPROVIDER_004");
                }
            }
            else
            {
                logger.Trace(this, MethodInfo.GetCurrentMethod(), $"First offsite copy. No need to check for EC hash mismatch");
            }
        }

        /// <summary>
        /// uploadDb is forwarded to ProcessSetBackupData, which throws NotSupportedException
        /// whenever it is non-null.
        /// </summary>
        public void EndCustomHistoryManager(BaseOperationResult returnResult, ErrorMessage mainErrorMessage = null, Action uploadDb = null)
        {
            try
            {
                // Without a built entry or a manager there is nothing to write; backup data is
                // still processed if a manager exists and data was prepared.
                if (NewPhysicalMachineFileEntry == null || CustomFileEntryManager == null)
                {
                    if (CustomFileEntryManager != null && gotBackupData)
                    {
                        // The result argument is left at its default value here, so whether data
                        // is committed depends on that default.
                        ProcessSetBackupData(default, false, uploadDb: uploadDb);
                    }
                    logger.Trace(this, MethodInfo.GetCurrentMethod(), $"Returning from end backup due to null references");
                    return;
                }

                //Update history entry
                try
                {
                    // With a result the entry is written whatever the outcome, but
                    // ProcessSetBackupData commits backup data only when JobResult is Success.
                    if (returnResult != null)
                    {
                        CustomFileEntryManager.UpdateHistoryEntry(NewPhysicalMachineFileEntry);

                        if (gotBackupData)
                        {
                            logger.Trace(this, MethodInfo.GetCurrentMethod(), $"Setting backup data...");
                            ProcessSetBackupData(default, returnResult.JobResult == BaseResult.Success, returnResult.JobResult, uploadDb: uploadDb);
                        }
                    }
                    else if (gotBackupData)
                    {
                        logger.Trace(this, MethodInfo.GetCurrentMethod(), $"Setting backup data without update db");
                        ProcessSetBackupData(default, false, uploadDb: uploadDb);
                    }

                    logger.StartRegion(logger.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                        $"Set FINAL backup custom file entry as follows:");
                    logger.Trace(this, MethodInfo.GetCurrentMethod(), NewPhysicalMachineFileEntry.ToLog());
                    logger.EndRegion(logger.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Set FINAL backup custom file entry as follows:");
                }
                catch (Exception ex)
                {
                    if (gotBackupData)
                    {
                        logger.Trace(this, MethodInfo.GetCurrentMethod(), $"Setting backup data...");
                        ProcessSetBackupData(default, false, uploadDb: uploadDb);
                    }
                    logger.Trace(this, MethodInfo.GetCurrentMethod(), $"Backup custom file could not be updated", ex);
                    throw;
                }
            }
            finally
            {
                // Runs on the early return, on success and on exception; the null-conditional
                // skips it when no manager was ever created.
                CustomFileEntryManager?.Unlock();
            }
        }

        /// <summary>
        /// Requires the manager to exist; the cast throws if the manager returns a different entry
        /// type, while a null result is kept as null.
        /// </summary>
        public void GetPreviousHistoryEntry()
        {
            logger.Trace(this, MethodInfo.GetCurrentMethod(), $"Retrieving previous successful custom file entry");
            PreviousCustomFileEntry = (PhysicalMachineFileEntry)CustomFileEntryManager.GetLastSuccessfulBackup();

            logger.Trace(this, MethodInfo.GetCurrentMethod(), PreviousCustomFileEntry != null ?
                $"Previous success custom file entry has Version Timestamp {PreviousCustomFileEntry.VersionTimestamp}" :
                $"A previous successful backup custom file entry was not found");
        }

        /// <summary>
        /// The cancellation token is not used.
        /// </summary>
        public void BackupData(CancellationToken cancellationToken)
        {
           
          CustomFileEntryManager.GetBackupData(true, FileMode.CreateNew);
        }

        /// <summary>
        /// storeQueryOperation, entity and cancellationToken are ignored; the manager is always
        /// built for job.Entity.
        /// </summary>
        public void PrepareBackupData(IStoreQueryOperation storeQueryOperation, EntityIdentifier entity, bool createBackupData, string targetWorkingDirectory,
            CancellationToken cancellationToken)
        {
            logger.Trace(this, MethodInfo.GetCurrentMethod(), $"Getting custom file entry manager");
            CustomFileEntryManager = customFileEntryManagerFactory.GetCustomFileEntryManager(job.Entity, targetWorkingDirectory);

            logger.Trace(this, MethodInfo.GetCurrentMethod(), $"Preparing backup data");
            CustomFileEntryManager.GetOrCreateIfNotExists(createBackupData);
            // If GetOrCreateIfNotExists throws, the flag stays false and EndCustomHistoryManager
            // will not process backup data.
            gotBackupData = true;
            logger.Trace(this, MethodInfo.GetCurrentMethod(), $"Backup data prepared");
        }

        /// <summary>
        /// vmBackupFolder is ignored; this overload does the same work as the other one.
        /// </summary>
        public void PrepareBackupData(string vmBackupFolder, bool createBackupData, string targetWorkingDirectory)
        {
            logger.Trace(this, MethodInfo.GetCurrentMethod(), $"Getting custom file entry manager");
            CustomFileEntryManager = customFileEntryManagerFactory.GetCustomFileEntryManager(job.Entity, targetWorkingDirectory);

            logger.Trace(this, MethodInfo.GetCurrentMethod(), $"Preparing backup data");
            CustomFileEntryManager.GetOrCreateIfNotExists(createBackupData);
            gotBackupData = true;
            logger.Trace(this, MethodInfo.GetCurrentMethod(), $"Backup data prepared");
        }

        /// <summary>
        /// cancellationToken and verify are not used; only result decides whether SetBackupData
        /// runs.
        /// </summary>
        public void ProcessSetBackupData(CancellationToken cancellationToken, bool verify = false, BaseResult result = default(BaseResult), Action uploadDb = null)
        {
            if (uploadDb != null)
            {
                // Any non-null uploadDb is rejected before anything else happens.
                throw new NotSupportedException("S3 and Cloud are not supported.");
            }

            if (result == BaseResult.Success)
            {
                logger.Trace(this, MethodInfo.GetCurrentMethod(), $"Setting backup data...");
                try
                {
                    CustomFileEntryManager.SetBackupData();
                }
                catch (Exception ex)
                {
                    logger.Trace(this, MethodInfo.GetCurrentMethod(), $"Failed to set backup data", ex);
                    // The manager's error is wrapped under an error-code message, and the original
                    // exception is kept as the inner exception.
                    throw new Exception("ALTERR_SECONDARYTARGETLOGICPROVIDER_001", ex);
                }
            }
            else
            {
                logger.Trace(this, MethodInfo.GetCurrentMethod(), $"On {result} skip set backup data.");
            }

        }

        /// <summary>
        /// Both UpdateBackupHistory overloads ignore their arguments and return a new, empty
        /// BackupHistory.
        /// </summary>
        public BackupHistory UpdateBackupHistory(DateTime backupTimestamp)
        {
            return new BackupHistory();
        }

        public BackupHistory UpdateBackupHistory(ICollection<BackupStatistics> backupStatistics)
        {
            return new BackupHistory();
        }

        /// <summary>
        /// timestampType and includeBackupFiles are ignored; lookup is by timestamp alone.
        /// </summary>
        public ICustomFileEntry GetHistoryEntry(DateTime timestamp, TimestampType timestampType, bool includeBackupFiles = true)
        {
            return CustomFileEntryManager.GetHistoryEntry(timestamp);
        }

        /// <summary>
        /// Returns null, so callers must handle a null file list.
        /// </summary>
        public IEnumerable<BackupFile> GetRestoreFileList(BackupHistory historyEntry)
        {
            return null;
        }

        public void Unlock()
        {
            CustomFileEntryManager.Unlock();
        }

        public void GetBackupData(CancellationToken cacnelllationToken)
        {
            CustomFileEntryManager.GetBackupData(true, FileMode.CreateNew);
        }

        /// <summary>
        /// topEntries and includeBackupFiles are ignored; every entry the manager returns is
        /// converted.
        /// </summary>
        public IEnumerable<ICustomFileEntry> GetLatestNonMaintainedHistoryEntries(int topEntries, bool includeBackupFiles = true)
        {
            return CustomFileEntryManager.GetLatestHistoryEntries().ToBackupHistoryList();
        }

        public void UpdateHistoryEntry(ICustomFileEntry historyEntry)
        {
            CustomFileEntryManager.UpdateHistoryEntry(historyEntry);
        }

        public void SetBackupData()
        {
            CustomFileEntryManager.SetBackupData();
        }

        /// <summary>
        /// Replaces any current manager with one for the given entity, and does not set
        /// gotBackupData.
        /// </summary>
        public void GetBackupDataForRetention(EntityIdentifier entity,
            string targetWorkingDirectory)
        {
            CustomFileEntryManager = customFileEntryManagerFactory.GetCustomFileEntryManager(entity, targetWorkingDirectory);
            CustomFileEntryManager.GetBackupData(true, FileMode.CreateNew);
        }

        /// <summary>
        /// topEntries and includeBackupFiles are ignored; only backupResult is passed on as a
        /// filter.
        /// </summary>
        public IEnumerable<BackupHistory> GetLatestHistoryEntries(int topEntries, BaseResult backupResult, bool includeBackupFiles)
        {
            return CustomFileEntryManager.GetLatestHistoryEntries(backupResult).ToBackupHistoryList();
        }

        public void DeleteHistoryEntries(IList<ICustomFileEntry> customFileEntries)
        {
            CustomFileEntryManager.DeleteHistoryEntries(customFileEntries);
        }

        public void DeleteCustomFileFromTemp()
        {
            CustomFileEntryManager.DeleteCustomFileFromTemp();
        }

        /// <summary>
        /// This overload always throws; the other overload handles retention.
        /// </summary>
        public void GetBackupDataForRetention(IStoreQueryOperation storeQueryOperation, EntityIdentifier entity, string targetWorkingDirectory, CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }
    }
}
