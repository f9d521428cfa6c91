/*
 * Declares moves of restore database data between a seed and a backup location, each taking
 * temporary paths and verification databases. Its calls read file sizes for a timestamp, append an
 * entry, archive a paging file for a previous time, copy a database file and find the latest
 * timestamp.
 */
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Interfaces.PathBuilders;

namespace Lannoto.Contracts.Interfaces.DataTransfer
{
    public interface ISeedingDataTransferProvider
    {
        RestoreDatabaseEntry GetRestoreDatabaseFileSizes(string pathToDb, string tempPath, string temporaryFolder,
            string seedVerificationDatabase, System.DateTime timestamp, IPathTimestampProvider timestampProvider);

        void AppendRestoreDatabaseEntry(string pathToDb, string tempPath, string backupVerificationDb,
            string temporaryFolder, RestoreDatabaseEntry entry, IPathTimestampProvider timestampProvider);

        void ArchivePagingFile(string currentDb, System.DateTime previousDatetime, string backupVerificationDatabase,
            string temporaryFolder, IPathTimestampProvider timestampProvider);

        /// <summary>
        /// Unlike the other methods, this one takes both the seed and the backup verification
        /// databases and no timestamp provider.
        /// </summary>
        void CopyDatabaseFile(string pathOnSeed, string pathOnBackup, string tempFilePath, string temporaryFolder,
            string seedVerificationDatabase, string backupVerificationDatabase);

        System.DateTime GetLatestTimestamp(string pathToDb, string tempFilePath, string temporaryFolder,
            string backupVerificationDatabase, IPathTimestampProvider timestampProvider);
    }
}
