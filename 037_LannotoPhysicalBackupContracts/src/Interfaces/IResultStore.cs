/*
 * Records job results and answers history queries. Entries are added per job with a scheduled
 * flag, operation type and either a backup location or offsite target, and are read back by job
 * id, as latest entries, or as paged history. Later calls mark entries as synced with CMC,
 * deleted, or start-from-scratch.
 */
using System;
using System.Collections.Generic;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;

namespace Lannoto.PhysicalBackup.Contracts.Interfaces
{
    public interface IResultStore
    {
        void Open();
        /// <summary>
        /// Omitting unavailableReason records the entry as UnavailableReason.Available;
        /// AddOffsiteEntry has the same default.
        /// </summary>
        void AddResultEntry(ResultEntry result, bool scheduled, JobOperationTypes jobOperationType, LocationDetails backupLocation, UnavailableReason unavailableReason = UnavailableReason.Available);
        void AddOffsiteEntry(ResultEntry resultEntry, bool scheduled, JobOperationTypes jobOperationType, OffsiteCopy offsiteCopy, string offsiteServerAddress, UnavailableReason unavailableReason = UnavailableReason.Available);
        ResultEntry GetResultEntryByJobId(string jobId);
        List<ResultEntry> GetAllResultEntries();
        List<ResultEntry> GetLatestResultEntries(int number, JobOperationTypes jobOperationType);
        BackupResultEntry GetLatestScheduledBackup();
        ResultEntry GetLatestScheduledOffsiteCopy();
        /// <summary>
        /// Takes nullable date bounds, result types and sort columns along with pageSize and
        /// pageIndex; the retained-version queries below take only pageSize and page.
        /// </summary>
        OperationHistoryPaged GetOperationHistory(JobOperationTypes jobOperationType, DateTime? fromDate, DateTime? toDate, List<ResultType> resultType, List<ColumnSorting> sortingColumns, int pageSize, int pageIndex);
        OperationHistoryPaged GetRetainedBackupVersions(int pageSize, int page);
        OperationHistoryPaged GetRetainedOffsiteVersions(int pageSize, int page);
        void UpdateResultsSyncedWithCmc(List<OperationHistory> operationHistoryList);
        void UpdateDeletedOffsiteCopyResultEntries(List<AosVersionDetails> availableVersionTimesStamps);
        void UpdateDeletedResultEntriesByRetention(VersionsToDelete versionsToDelete);
        /// <summary>
        /// The backup variant takes realmId as a string while IsPrimaryBackupAvailable takes a
        /// Guid, and the AOS variant takes no realm at all.
        /// </summary>
        void SetBackupResultStartFromScratch(UnavailableReason unavailableReason, string newKeyCheckValue, string newBackupLocation, string realmId);
        void SetAosResultStartFromScratch(UnavailableReason unavailableReason, string newKeyCheckValue, string newBackupLocation);
        bool IsPrimaryBackupAvailable(Guid realmId);
    }
}
