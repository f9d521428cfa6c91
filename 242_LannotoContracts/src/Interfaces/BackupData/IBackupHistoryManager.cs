/*
 * Extends IBackupHistoryProvider with reads and writes of BackupHistory entries and their backup
 * data. Reads select entries by exact timestamp, by newest count with optional result, type and
 * sort filters, or by a time range. Writes add, update and remove entries. Other members load or
 * set backup data under a cancellation token, list restore files, total the protected data size,
 * and mark or test a delete-entity-in-progress state.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Store.Contracts;
using BackupFile = Lannoto.Vmb.SharedContracts.Data.BackupData.BackupFile;
using BackupHistory = Lannoto.Vmb.SharedContracts.Data.BackupData.BackupHistory;

namespace Lannoto.Contracts.Interfaces.BackupData
{
    public interface IBackupHistoryManager : IBackupHistoryProvider
    {
        BackupHistory GetHistoryEntry(DateTime timestamp, Data.DataTransfer.TimestampType timestampType, bool includeBackupFiles = true);

        /// <summary>
        /// A non-null filter keeps only the entries of the listed history types; a null in it also
        /// keeps entries without a type.
        /// </summary>
        IEnumerable<BackupHistory> GetLatestHistoryEntries(int topEntries, bool includeBackupFiles = true, CdpBackupHistoryType?[] filter = null);

        BackupHistory GetMostRecentDeleted();

        /// <summary>
        /// This overload requires a BaseResult, so a call with only a count, flag and type filter
        /// resolves to the first overload; here sorting defaults to Descending.
        /// </summary>
        IEnumerable<BackupHistory> GetLatestHistoryEntries(int topEntries, BaseResult backupResult,
            bool includeBackupFiles = true, CdpBackupHistoryType?[] historyTypes = null,
            Sorting sorting = Sorting.Descending);

        /// <summary>
        /// mostRecentVersionTime is nullable and backupResult defaults to null; here the type array
        /// holds non-nullable values, unlike the other type filters.
        /// </summary>
        IEnumerable<BackupHistory> GetEntriesBetween(DateTime oldestVersionTime, DateTime? mostRecentVersionTime,
            BaseResult? backupResult = null, CdpBackupHistoryType[] historyTypes = null);




        void AddHistoryEntry(BackupHistory historyEntry);
        void UpdateHistoryEntry(BackupHistory historyEntry);


        void RemoveHistoryEntries(IEnumerable<BackupHistory> historyEntries);
        /// <summary>
        /// allowCreate defaults to false and throwIfDeleteEntityInProgress to true, so a caller
        /// that wants creation or no throw must pass them explicitly.
        /// </summary>
        void GetOrCreateBackupData(CancellationToken cancellationToken, bool allowCreate = false, bool throwIfDeleteEntityInProgress = true);
        void SetBackupData(CancellationToken cancellationToken);
        /// <summary>
        /// The long overload takes the identifying names and ids as strings; result defaults to
        /// BaseResult.Success, verify to false and operationTimestamp to null.
        /// </summary>
        void SetBackupData(string vmfriendlyName, string hostFriendlyName, string hostName, string clusterFriendlyName,
            string customerId, string virtualMachineId, CancellationToken cancellationToken, DateTime? operationTimestamp = null, Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult result = BaseResult.Success, bool verify = false);

        IEnumerable<BackupFile> GetRestoreFileList(BackupHistory historyEntry);

        DateTime? GetTimeOfFirstBackup(BackupHistory historyEntry, string backupFilePath);

        long GetTotalProtectedVmDataSize();

        void DeleteBackupDataFromTemp();

        VmInfoFile GetVirtualMachineInfoFile(CancellationToken cancallationToken);

        void MarkDeleteEntityInProgress();
        bool IsDeleteEntityInProgress();
    }
}
