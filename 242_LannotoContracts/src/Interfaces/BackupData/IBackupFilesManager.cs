/*
 * Queries and maintains BackupFile records. Four queries compare each file's timestamp of a given
 * TimestampType against a time: older, older or equal, newer or equal, or exact. Three methods
 * add, update or remove batches of files. Two helpers build an absolute repository path and test
 * for delta files.
 */
using System;
using System.Collections.Generic;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Interfaces.Database;

namespace Lannoto.Contracts.Interfaces.BackupData
{
    public interface IBackupFilesManager
    {
        IEnumerable<BackupFile> QueryOlderThan(DateTime timestamp, TimestampType timestampType);
        IEnumerable<BackupFile> QueryOlderThanOrEqualTo(DateTime timestamp, TimestampType timestampType);
        IEnumerable<BackupFile> QueryNewerThanOrEqualTo(DateTime timestamp, TimestampType timestampType);
        IEnumerable<BackupFile> QueryExact(DateTime timestamp, TimestampType timestampType);
        /// <summary>
        /// The three batch writes take an optional IDatabaseContext, null by default, so a caller
        /// can pass a context it already holds.
        /// </summary>
        void AddBackupFiles(IEnumerable<BackupFile> backupFiles, IDatabaseContext currentDbContext = null);
        void UpdateBackupFiles(IEnumerable<BackupFile> backupFiles, IDatabaseContext currentDbContext = null);
        void RemoveBackupFiles(IEnumerable<BackupFile> fileEntries, IDatabaseContext currentDbContext = null);
        /// <summary>
        /// filename defaults to an empty string.
        /// </summary>
        string ConstructAbsoluteRepositoryPath(BackupFile backupFile, string baseRepositoryPath, string filename = "");
        bool IsDeltaFile(BackupFile backupFile);
    }
}
