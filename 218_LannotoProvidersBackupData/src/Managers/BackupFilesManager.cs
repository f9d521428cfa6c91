/*
 * Reads and writes backup file records in a database file whose path is fixed at construction.
 * BackupFilesTableMapping builds each SQL command and maps each result row. Each query compares
 * one timestamp type with a single comparison, opens its own context (with a second argument of
 * true), and copies the rows into a list before that context is disposed. Add, update and remove
 * accept an optional shared context: when one is given, commands run on it and committing is left
 * to the caller. When it is null, each record gets its own context that is committed at once, so a
 * failure partway through a batch leaves earlier records written. Two helpers build a repository
 * path and test whether a file name ends in vhd or vhdx.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Base.IO;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Providers.BackupData.DatabaseTableMappings;
using Lannoto.Vmb.SharedContracts.Data.BackupData;

namespace Lannoto.Providers.BackupData.Managers
{
    public class BackupFilesManager : IBackupFilesManager
    {
        #region Fields

        /// <summary>
        /// Built once from the directory and file name and reused for every context this manager
        /// opens.
        /// </summary>
        private readonly ConnectionStringDetails connectionStringDetails;
        private readonly IDatabase databaseProvider;

        #endregion

        #region Constructors

        public BackupFilesManager(IDatabase databaseProvider, string databaseDirectory, string databaseFileName)
        {
            connectionStringDetails = new ConnectionStringDetails
                                      {
                                          DataSource = Paths.Combine(databaseDirectory, databaseFileName)
                                      };
            this.databaseProvider = databaseProvider;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Query for all BackupFiles that are older than the specified Datetime (Timestamps are of the Format "yyyy-MM-dd HH:mm:ss.fff")
        /// </summary>
        public IEnumerable<BackupFile> QueryOlderThan(DateTime timestamp, TimestampType timestampType)
        {
            // All four query methods differ only in the Comparison value passed here.
            var queryCommand = BackupFilesTableMapping.ConstructQueryCommand(databaseProvider, timestamp, Comparison.LessThan, timestampType);

            return ExecuteQueryAndParse(queryCommand);
        }

        /// <summary>
        /// Query for all BackupFiles that are older or equal to the specified Datetime (Timestamps are of the Format "yyyy-MM-dd HH:mm:ss.fff")
        /// </summary>
        public IEnumerable<BackupFile> QueryOlderThanOrEqualTo(DateTime timestamp, TimestampType timestampType)
        {
            var queryCommand = BackupFilesTableMapping.ConstructQueryCommand(databaseProvider, timestamp, Comparison.LessOrEquals, timestampType);

            return ExecuteQueryAndParse(queryCommand);
        }
        /// <summary>
        /// Query for all BackupFiles that are newer or equal to the specified DateTime (Timestamps are of the Format "yyyy-MM-dd HH:mm:ss.fff")
        /// </summary>
        public IEnumerable<BackupFile> QueryNewerThanOrEqualTo(DateTime timestamp, TimestampType timestampType)
        {
            var queryCommand = BackupFilesTableMapping.ConstructQueryCommand(databaseProvider, timestamp, Comparison.GreaterOrEquals, timestampType);

            return ExecuteQueryAndParse(queryCommand);
        }

        /// <summary>
        /// Query for all BackupFiles that are excactly as the specified DateTime (Timestamps are of the Format "yyyy-MM-dd HH:mm:ss.fff")
        /// </summary>
        public IEnumerable<BackupFile> QueryExact(DateTime timestamp, TimestampType timestampType)
        {
            var queryCommand = BackupFilesTableMapping.ConstructQueryCommand(databaseProvider, timestamp, Comparison.Equals, timestampType);

            return ExecuteQueryAndParse(queryCommand);
        }

        /// <summary>
        /// Add BackupFiles to the Database
        /// </summary>
        public void AddBackupFiles(IEnumerable<BackupFile> backupFiles,
            IDatabaseContext currentDbContext = null)
        {
            // A null collection is a no-op. Each entry is then written one by one through
            // AddBackupFile.
            if (backupFiles == null)
                return;

            foreach (var backupFilesEntry in backupFiles)
                AddBackupFile(backupFilesEntry, currentDbContext);
        }

        /// <summary>
        /// Update a set of given <paramref name="backupFiles"/>
        /// </summary>
        public void UpdateBackupFiles(IEnumerable<BackupFile> backupFiles,
            IDatabaseContext currentDbContext = null)
        {
            if (backupFiles == null)
                return;

            foreach (var backupFile in backupFiles)
                UpdateBackupFile(backupFile, currentDbContext);
        }

        /// <summary>
        /// Every other record goes through the same own-or-shared context branching as
        /// AddBackupFile and RemoveBackupFiles.
        /// </summary>
        private void UpdateBackupFile(BackupFile backupFile,
            IDatabaseContext currentDbContext = null)
        {
            // This check runs before any database work for the record. In a batch without a shared
            // context, records already updated stay committed when a later one throws.
            if (string.IsNullOrEmpty(backupFile.ID))
            {
                throw new Exception("A backup file needs to have an ID; otherwise, it can't be updated");
            }

            if (currentDbContext == null)
            {
                using (var databaseContext = databaseProvider.GetContext(connectionStringDetails))
                {
                    databaseContext.ExecuteNonQuery(BackupFilesTableMapping.BuildUpdateCommand(databaseProvider, backupFile));
                    databaseContext.Commit();
                }
            }
            else
            {
                currentDbContext.ExecuteNonQuery(BackupFilesTableMapping.BuildUpdateCommand(databaseProvider, backupFile));
            }
        }

        /// <summary>
        /// Remove a set of given <paramref name="fileEntries"/>
        /// </summary>
        public void RemoveBackupFiles(IEnumerable<BackupFile> fileEntries,
            IDatabaseContext currentDbContext = null)
        {
            if (fileEntries == null)
                return;

            // The ID check and the delete happen per entry, so an entry without an ID stops the
            // loop after earlier deletes have run. Without a shared context, those earlier deletes
            // are already committed.
            foreach (var fileEntry in fileEntries)
            {
                if (string.IsNullOrEmpty(fileEntry.ID))
                {
                    throw new Exception("A backup file needs to have an ID; otherwise, it can't be deleted");
                }

                if (currentDbContext == null)
                {
                    using (var databaseContext = databaseProvider.GetContext(connectionStringDetails))
                    {
                        databaseContext.ExecuteNonQuery(BackupFilesTableMapping.BuildDeleteCommand(databaseProvider, fileEntry));
                        databaseContext.Commit();
                    }
                }
                else
                {
                    currentDbContext.ExecuteNonQuery(BackupFilesTableMapping.BuildDeleteCommand(databaseProvider, fileEntry));
                }
            }
        }

        private void AddBackupFile(BackupFile backupFile,
            IDatabaseContext currentDbContext = null)
        {
            // Any existing ID is overwritten, and the caller's BackupFile object is changed in
            // place. The ID is set before the insert command is built, so the insert carries it.
            backupFile.ID = BackupFile.GenerateId();
            if (currentDbContext == null)
            {
                using (var databaseContext = databaseProvider.GetContext(connectionStringDetails))
                {
                    databaseContext.ExecuteNonQuery(BackupFilesTableMapping.BuildInsertCommand(databaseProvider, backupFile));
                    databaseContext.Commit();
                }
            }
            else
            {
                currentDbContext.ExecuteNonQuery(BackupFilesTableMapping.BuildInsertCommand(databaseProvider, backupFile));
            }
        }

        private IEnumerable<BackupFile> ExecuteQueryAndParse(string query)
        {
            // ToList runs the query and copies every row inside the using block, so the returned
            // sequence never touches the disposed context. An empty result gives an empty list.
            using (var databaseContext = databaseProvider.GetContext(connectionStringDetails, true))
            {
                return databaseContext.ExecuteQuery(query)
                    .Rows.Cast<System.Data.DataRow>()
                    .Select(row => BackupFilesTableMapping.Map(databaseProvider, row))
                    .ToList();
            }
        }

        /// <summary>
        /// Construct the absolute path within Offsite-Server-Designated folder
        /// </summary>
        public string ConstructAbsoluteRepositoryPath(BackupFile backupFile, string baseRepositoryPath, string filename = "")
        {
            // For example, base "repo", DirectoryIdentifier "d1" and an empty filename give
            // Paths.Combine("repo/d1", BackupFileName). A non-empty filename replaces
            // BackupFileName.
            var directoryIdentifier = Paths.Combine(baseRepositoryPath, backupFile.DirectoryIdentifier);
            var optFilename = string.IsNullOrEmpty(filename) ? backupFile.BackupFileName : filename;
            return Paths.Combine(directoryIdentifier, optFilename);
        }

        /// <summary>
        /// Is this an delta/incrmenetal file/path
        /// </summary>
        public bool IsDeltaFile(BackupFile backupFile)
        {
            // A null or empty name is never treated as a delta file.
            if (string.IsNullOrEmpty(backupFile.BackupFileName))
            {
                return false;
            }

            var vhdTails = new[] { "vhd", "vhdx" }
                .Select(tail => tail.ToLowerInvariant());

            // Lowercasing the name makes the test case-insensitive; for example, "Disk.VHDX"
            // becomes "disk.vhdx", which ends with "vhdx" and returns true.
            var filename = backupFile.BackupFileName.ToLowerInvariant();

            return vhdTails.Any(filename.EndsWith);
        }

        #endregion
    }
}
