/*
 * Declares the operations on stored job results. It inserts backup, restore and generic history
 * entries. It queries them by job id, date, operation type and endpoint, and pages through
 * history. It marks entries as synced or usage-synced, and switches backup entries between
 * available and unavailable by location, key or realm. It also reads and writes the database
 * version.
 */
using System;
using System.Collections.Generic;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;

namespace Lannoto.EndPointBackup.Providers.ResultStore.Interfaces
{
    public interface IResults
    {
        #region AllJobTypes

        void InsertOperationHistory(OperationHistory operationHistory);
        void InsertBackupResultEntry(BackupResultEntry backupResultEntry, bool scheduled, string endpointId, string entityId, BaseLocation backupLocation);
        void InsertRestoreResultEntry(RestoreResultEntry restoreResultEntry, bool scheduled, string endpointId, string entityId, BaseLocation backupLocation);
        List<ResultEntry> GetAllResultEntries();
        List<ResultEntry> GetLatestResultEntry(int length, JobOperationTypes jobOperationType);
        List<ResultEntry> GetResultEntriesByDate(DateTime fromDate);
        ResultEntry GetResultEntryByJobId(string jobId);
        BackupResultEntry GetLatestBackupResultEntry();
        ResultEntry GetLatestOffsiteCopyResultEntry();
        OperationHistory GetOperationHistoryByJobId(string jobId);
        OperationHistory GetLatestResult(string endpointId, JobOperationTypes jobOperationType);
        OperationHistory GetLatestSuccessfulResult(string endpointId, JobOperationTypes jobOperationType);
        /// <summary>
        /// fromDate and toDate are nullable, unlike the required start date of
        /// GetResultEntriesByDate; pageSize and pageIndex select one page of the filtered, sorted
        /// result.
        /// </summary>
        OperationHistoryPaged GetOperationHistory(JobOperationTypes jobOperationType, string endpointId, DateTime? fromDate, DateTime? toDate, List<ResultType> resultTypes, List<ColumnSorting> sortingColumns, int pageSize, int pageIndex);
        OperationHistoryPaged GetOperationHistoryPendingUsageSync();
        OperationHistoryPaged GetRetainedBackupVersions(int pageSize, int pageIndex);
        void UpdateSyncedResults(List<OperationHistory> operationHistoryList);
        void UpdateUsageSyncedResults(List<OperationHistory> operationHistoryList);

        #endregion


        #region General
        /// <summary>
        /// Returns a list of ints, while InsertVersion takes a single int.
        /// </summary>
        List<int> GetDatabaseVersion();
        void InsertVersion(int databaseVersion);

        #endregion

        List<OperationHistory> GetUnsyncedOperationHistory();

        #region Backup Result Entry Changes

        /// <summary>
        /// Returns bool, while the Set methods below return nothing.
        /// </summary>
        bool UpdateResultEntryIsDeletedColumn(DateTime timeStamp);

        void SetBackupResultAvailable(string newEncryptionKeyCheck, string newBackupLocation, string realmId);

        void SetBackupResultBackUpLocationUnavailable(string backupLoaction);

        void SetBackupResultEncryptionUnavailable(string currentKey);

        void SetBackupResultBackUpRealmIdUnavailable();

        /// <summary>
        /// Takes realmId as a Guid, while SetBackupResultAvailable takes it as a string.
        /// </summary>
        bool IsPrimaryBackupAvailable(Guid realmId);

        #endregion
    }
}
