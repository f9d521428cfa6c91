/*
 * Keeps a small database that maps generated identifiers such as Path0 to directory names. The
 * database lives in a shared directory and is worked on as a copy in a working directory.
 * GetBackupData checks the shared file out through FileTransferLocker, which renames the original
 * to ".locked", and then takes a LockFile beside it. AddMapping, ResolveDirectoryName and the
 * identifier generators then use the working copy, and SetBackupData writes that copy back and
 * releases the lock. A ".locked" original whose LockFile is not active is treated as stale and is
 * restored first by GetBackupData and TryRemoveStaleLock.
 */
using Lannoto.Base.IO;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.BackupData.DatabaseTableMappings;
using Lannoto.Providers.BackupData.Helpers;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;

namespace Lannoto.Providers.BackupData.Managers
{
    public class DirectoryMappingsManager : IDirectoryMappingsManager
    {
        private readonly ILogProvider logger;
        /// <summary>
        /// This is built once from the working directory, so every query and insert reads and
        /// writes the working copy that GetBackupData copies in, not the shared file.
        /// </summary>
        private readonly ConnectionStringDetails connectionStringDetails;
        private readonly IDatabase databaseProvider;
        private readonly string databaseFileName;
        private readonly string workingDirectory;

        /// <summary>
        /// This is settable after construction. DatabaseLocation and the existence checks follow
        /// it, but the working-copy connection and the LockFile path were built from the
        /// constructor arguments.
        /// </summary>
        public string DatabaseDirectory { get; set; }

        private string DatabaseLocation
        {
            get
            {
                return Path.Combine(DatabaseDirectory, databaseFileName);
            }
        }

        public bool IsLockFileActive
        {
            get
            {
                return LockFileHandler.IsLockActive();
            }
        }

        /// <summary>
        /// True while the shared database is checked out, meaning it is renamed with the ".locked"
        /// suffix that FileTransferLocker uses.
        /// </summary>
        public bool OriginalLockedDatabaseExists
        {
            get
            {
                return FileOp.Exists(GetLockedFilePath(DatabaseLocation));
            }
        }

        public bool OriginalUnlockedDatabaseExists
        {
            get
            {
                return FileOp.Exists(DatabaseLocation);
            }
        }

        public bool DirectoryMappingsDatabaseExists => DatabaseExists;

        /// <summary>
        /// This is the same check as OriginalUnlockedDatabaseExists, against the plain shared path.
        /// </summary>
        protected bool DatabaseExists => FileOp.Exists(DatabaseLocation);

        private string WorkingDirectoryDatabaseLocation
        {
            get
            {
                return Path.Combine(workingDirectory, databaseFileName);
            }
        }

        private FileTransferLocker FileTransferLocker { get; set; }

        private LockFile LockFileHandler { get; set; }

        public DirectoryMappingsManager(IDatabase databaseProvider, string databaseDirectory, string workingDirectory, string fileName, ILogProvider logger = null)
        {
            this.logger = logger ?? new BlankLogProvider();
            connectionStringDetails = new ConnectionStringDetails
            {
                DataSource = Paths.Combine(workingDirectory, fileName)
            };
            this.databaseProvider = databaseProvider;
            this.DatabaseDirectory = databaseDirectory;
            this.workingDirectory = workingDirectory;
            this.databaseFileName = fileName;
            this.FileTransferLocker = new FileTransferLocker(logger);
            // The LockFile sits beside the shared database as "<fileName>.LockFile". Whether it is
            // active is what separates a live checkout from a stale ".locked" rename.
            this.LockFileHandler = new LockFile(Paths.Combine(databaseDirectory, fileName + ".LockFile"), logger);
        }

        public void CreateDatabaseMappingsDatabase()
        {
            var methodBaseLabel = logger.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name);
            // Refuses to run when the shared file exists under either name, so an existing or
            // checked-out database is never replaced.
            if (OriginalLockedDatabaseExists)
            {
                throw new Exception("OriginalLockedDatabaseExists already exists - cannot create new BackupData");
            }
            if (OriginalUnlockedDatabaseExists)
            {
                throw new Exception("OriginalUnlockedDatabaseExists already exists - cannot create new BackupData");
            }
            try
            {
                if (!FolderOp.Exists(DatabaseDirectory))
                {
                    FolderOp.Create(DatabaseDirectory);
                }
                // This opens the shared path directly rather than the working copy, so the new
                // database is created in place and needs no write-back.
                using (IDatabaseContext databaseContext = databaseProvider.GetContext(new ConnectionStringDetails
                {
                    DataSource = Paths.Combine(DatabaseDirectory, databaseFileName)
                }, false))
                {
                    FoldersTableMapping.CreateTable(databaseContext);
                    databaseContext.Commit();
                }
            }
            catch (Exception exception)
            {
                // A partly created file is deleted so that a retry does not trip the exists checks
                // above. A failed delete is only logged, and the original exception is rethrown
                // with its stack.
                logger.Trace(methodBaseLabel, "Failed to create BackupData - will delete any created files.", exception);
                try
                {
                    if (OriginalUnlockedDatabaseExists)
                    {
                        FileOp.SafeDelete(Paths.Combine(DatabaseDirectory, databaseFileName));
                    }
                }
                catch (Exception ex2)
                {
                    logger.Trace(methodBaseLabel, "Failed to delete any created files.", ex2);
                }
                throw;
            }
        }

        public void AddMapping(string directoryIdentifier, string directoryName)
        {
            // Inserts into the working copy and commits. Nothing reaches the shared database until
            // SetBackupData copies it back.
            using (IDatabaseContext databaseContext = databaseProvider.GetContext(connectionStringDetails, false))
            {
                databaseContext.ExecuteNonQuery(FoldersTableMapping.BuildInsertCommand(databaseProvider, directoryIdentifier, directoryName));
                databaseContext.Commit();
            }
        }

        public string GetUniqueDirectoryIdentifier()
        {
            int pathNumber = 0;
            // Tries Path0, Path1 and so on, and returns the first one that resolves to no name. An
            // identifier whose name is an empty string also counts as free. Once pathNumber passes 1000
            // it throws, so at most Path0 to Path1000 are checked.
            for (string directoryIdentifier = "Path" + pathNumber; !string.IsNullOrEmpty(ResolveDirectoryName(directoryIdentifier)); directoryIdentifier = "Path" + pathNumber)
            {
                pathNumber++;
                if (pathNumber > 1000)
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "GetUniqueDirectoryIdentifier - cannot generate unique directory identifier");
                    throw new Exception("GetUniqueDirectoryIdentifier - cannot generate unique directory identifier");
                }
            }
            logger.Trace(MethodBase.GetCurrentMethod().Name, "GetUniqueDirectoryIdentifier - New Unique Identifier: Path" + pathNumber);
            return "Path" + pathNumber;
        }

        /// <summary>
        /// Works like the overload above, but an identifier also counts as taken when it appears
        /// among the cache's values; the keys are not checked. For example, if Path0 resolves to a
        /// name and the cache holds the value "Path1", Path2 is returned. A null cache is treated
        /// as empty, and the same limit of Path1000 applies.
        /// </summary>
        public string GetUniqueDirectoryIdentifier(Dictionary<string, string> folderMappingsCache)
        {
            int pathNumber = 0;
            string directoryIdentifier = "Path" + pathNumber;
            if (folderMappingsCache == null)
            {
                folderMappingsCache = new Dictionary<string, string>();
            }
            while (!string.IsNullOrEmpty(ResolveDirectoryName(directoryIdentifier)) || folderMappingsCache.ContainsValue(directoryIdentifier))
            {
                pathNumber++;
                directoryIdentifier = "Path" + pathNumber;
                if (pathNumber > 1000)
                {
                    logger.Trace(MethodBase.GetCurrentMethod().Name, "GetUniqueDirectoryIdentifier - cannot generate unique directory identifier");
                    throw new Exception("GetUniqueDirectoryIdentifier - cannot generate unique directory identifier");
                }
            }
            logger.Trace(MethodBase.GetCurrentMethod().Name, "GetUniqueDirectoryIdentifier - New Unique Identifier: Path" + pathNumber);
            return "Path" + pathNumber;
        }

        public string ResolveDirectoryName(string directoryIdentifier)
        {
            // Finds the row whose ID equals the identifier and returns its name, or null when no
            // row matches.
            string query = BuildResolvingSqlStatement(FoldersTableMapping.Field_ID, directoryIdentifier);
            return ExecuteQuery(query, FoldersTableMapping.Field_Name);
        }

        public string ResolveDirectoryIdentifier(string directoryName)
        {
            string query = BuildResolvingSqlStatement(FoldersTableMapping.Field_Name, directoryName);
            return ExecuteQuery(query, FoldersTableMapping.Field_ID);
        }

        public void GetBackupData(bool lockAfterTransfer = true)
        {
            // A stale rename is undone first, so a checkout whose LockFile is no longer active
            // does not block this one. With lockAfterTransfer false, the file is only copied:
            // there is no rename and no LockFile, and a later SetBackupData throws because it
            // expects the ".locked" file.
            if (OriginalLockedDatabaseExists && !IsLockFileActive)
            {
                UnlockBackupData();
            }
            FileTransferLocker.CopyAndLockSourceFile(DatabaseLocation, WorkingDirectoryDatabaseLocation, lockAfterTransfer);
            if (lockAfterTransfer)
            {
                // The LockFile is taken only after the rename. If AcquireLock throws, the shared
                // file stays renamed, which is the state the stale checks above test for.
                LockFileHandler.AcquireLock();
            }
        }

        public void SetBackupData()
        {
            try
            {
                // Copies the working copy over the shared name, moves the ".locked" original to a
                // ".bck" backup and deletes the working copy. The finally block releases the lock
                // even when the write-back fails, and a failure before the backup move leaves the
                // ".locked" file in place.
                FileTransferLocker.CopyAndUnlockDestinationFile(WorkingDirectoryDatabaseLocation, DatabaseLocation, deleteSourceFile: true);
            }
            finally
            {
                LockFileHandler.ReleaseLock();
            }
        }

        public bool TryRemoveStaleLock()
        {
            // Returns true only when it found and restored a stale checkout. A checkout whose
            // LockFile is active is left alone and false is returned.
            if (OriginalLockedDatabaseExists && !IsLockFileActive)
            {
                UnlockBackupData();
                return true;
            }
            return false;
        }

        public void UnlockBackupData()
        {
            try
            {
                // The LockFile is released in the finally block even when UnlockFile throws
                // because no ".locked" file exists.
                FileTransferLocker.UnlockFile(DatabaseLocation);
            }
            finally
            {
                LockFileHandler.ReleaseLock();
            }
        }

        private string ExecuteQuery(string query, string fieldToExtract)
        {
            using (IDatabaseContext databaseContext = databaseProvider.GetContext(connectionStringDetails, true))
            {
                DataTable dataTable = databaseContext.ExecuteQuery(query);
                // Only the first row is read, so if several rows share the searched value, the
                // first row returned wins. No rows gives null, which the identifier generators
                // treat as free.
                if (dataTable.Rows.Count == 0)
                {
                    return null;
                }
                return databaseProvider.ParseDataRowMember<string>(dataTable.Rows[0], fieldToExtract, false);
            }
        }

        private string BuildResolvingSqlStatement(string knownFieldName, string knownFieldValue)
        {
            // Builds a select of all columns from the folders table where the known field equals
            // the value, using the SQLite default comparison mode. ExecuteQuery then extracts the
            // other field.
            IQueryBuilder queryBuilder = databaseProvider.GetQueryBuilder();
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(FoldersTableMapping.TableName);
            queryBuilder.AddWhere(knownFieldName, Comparison.Equals, knownFieldValue, ComparisonMode.SqliteDefault);
            return queryBuilder.BuildQuery();
        }

        private string GetLockedFilePath(string filepath)
        {
            // This must stay identical to FileTransferLocker.GetLockedFilePath, or
            // OriginalLockedDatabaseExists would look for a name the locker never creates.
            return $"{filepath}.locked";
        }
    }
}
