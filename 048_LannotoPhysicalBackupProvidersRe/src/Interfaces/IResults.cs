/*
 * Declares what the result store can do with its entries. It inserts backup, restore and offsite
 * copy results and reads them back by job id, by date, as the latest entry or as paged history. It
 * also updates stored entries and marks results available or unavailable by encryption key check,
 * backup location or realm id. It is the type of IResultStoreUow.Results, and RepositoryFactory
 * maps it to a Results instance.
 */
namespace Lannoto.PhysicalBackup.Providers.ResultStore.Interfaces
{
    using System;
    using System.Collections.Generic;
    using Contracts.Data;
    using WindowsAgent.Providers.Common.Contracts.Data;

    public interface IResults
    {
        void InsertBackupResultEntry(BackupResultEntry backupResultEntry, bool scheduled, LocationDetails backupLocation, UnavailableReason unavailableReason);
        void InsertRestoreResultEntry(RestoreResultEntry restoreResultEntry, bool scheduled, LocationDetails backupLocation);
        /// <summary>
        /// Only this insert has an optional argument: unavailableReason defaults to
        /// UnavailableReason.NotUnavailable. InsertBackupResultEntry requires that argument, and
        /// the restore inserts take none.
        /// </summary>
        void InsertOffsiteCopyResultEntry(ResultEntry resultEntry, bool scheduled, OffsiteCopy offsiteCopy, string offsiteServerAddress, UnavailableReason unavailableReason = UnavailableReason.NotUnavailable);
        void InsertOffsiteRestoreResultEntry(RestoreResultEntry restoreResultEntry, bool scheduled, OffsiteCopy offsiteCopy, string offsiteServerAddress);
        List<ResultEntry> GetAllResultEntries();
        List<AosVersionDetails> GetAllAvailableOffsiteCopyResultEntries();
        List<ResultEntry> GetLatestResultEntry(int length, JobOperationTypes jobOperationType);
        List<ResultEntry> GetResultEntriesByDate(DateTime fromDate);
        ResultEntry GetResultEntryByJobId(string jobId);
        BackupResultEntry GetLatestBackupResultEntry();
        ResultEntry GetLatestOffsiteCopyResultEntry();
        /// <summary>
        /// fromDate and toDate are nullable, so callers may pass no bound. Results come back one
        /// page at a time, chosen by pageSize and pageIndex.
        /// </summary>
        OperationHistoryPaged GetOperationHistory(JobOperationTypes jobOperationType, DateTime? fromDate, DateTime? toDate, List<ResultType> resultTypes, List<ColumnSorting> sortingColumns, int pageSize, int pageIndex);
        OperationHistoryPaged GetRetainedBackupVersions(int pageSize, int pageIndex);
        OperationHistoryPaged GetRetainedOffsiteVersions(int pageSize, int pageIndex);
        void UpdateResultsSyncedWithCmc(List<OperationHistory> operationHistoryList);
        List<int> GetDatabaseVersion();
        void InsertVersion(int databaseVersion);
        /// <summary>
        /// Returns named tuples, each holding a scheduled flag, a result data string and an
        /// operation type.
        /// </summary>
        List<(bool scheduled, string resultData, JobOperationTypes operationType)> GetFromResultData();
        /// <summary>
        /// The Update methods report through a bool, while the Insert and Set methods return
        /// nothing.
        /// </summary>
        bool UpdateBackupResultEntry(BackupResultEntry resultEntry, bool scheduled);
        bool UpdateRestoreResultEntry(RestoreResultEntry resultEntry, bool scheduled);
        bool UpdateOffsiteResultEntryIsDeletedColumn(AosVersionDetails aosVersionDetails);
        bool UpdateResultEntriesIsDeletedColumn();
        bool UpdateResultEntryIsDeletedColumn(DateTime timeStamp);
        void SetBackupResultAvailable(string newEncryptionKeyCheck, string newBackupLocation, string realmId);
        void SetBackupResultBackUpLocationUnavailable(string backupLoaction);
        void SetBackupResultEncryptionUnavailable(string currentKey);
        void SetBackupResultBackUpRealmIdUnavailable();
        bool IsPrimaryBackupAvailable(Guid realmId);
        void SetAosResultAvailable(string newEncryptionKeyCheck, string newBackupLocation);
        void SetAosResultBackUpLocationUnavailable(string backupLoaction);
        void SetAosResultEncryptionUnavailable(string currentkey);
        void SetAosResultBackUpRealmIdUnavailable(string backupLocation);
        void ReplaceBackupLocation(string oldBackupLocation, string newBackupLocation);
    }
}
