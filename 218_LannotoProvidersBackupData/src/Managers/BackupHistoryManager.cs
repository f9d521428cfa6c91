/*
 * Keeps a per-entity backup history database as a local file in a temp directory, moves it to and
 * from the backup location through the store query operation, and answers queries over its
 * history, file and key-value tables. The constructor sets the temp paths and at once downloads
 * the file to decide whether its stored schema version differs from the supported one. The local
 * file must exist before entries are read or written, which GetOrCreateBackupData ensures by
 * downloading or creating it; SetBackupData then validates the file and uploads it. Each query or
 * change opens its own database context on that same temp file, and backup file rows go through a
 * BackupFilesManager built over the same file.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.String;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.Serialization;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.Database.Clauses;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Providers.BackupData.DatabaseTableMappings;
using Lannoto.Providers.SblStore.Helper;
using Lannoto.Providers.SblStore.Mappers;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Data.Enums;
using Lannoto.Store.Foundation.Providers;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Foundation.Providers.Common.Paths;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.DataTransfer;
using BackupFile = Lannoto.Vmb.SharedContracts.Data.BackupData.BackupFile;
using BackupHistory = Lannoto.Vmb.SharedContracts.Data.BackupData.BackupHistory;
using VirtualMachineRestoreDetails = Lannoto.Vmb.SharedContracts.Data.BackupData.VirtualMachineRestoreDetails;
using FullBackupReason = Lannoto.Vmb.SharedContracts.Data.DataTransfer.FullBackupReason;
using Lannoto.Store.Foundation.Providers.Utils;


namespace Lannoto.Providers.BackupData.Managers
{
    /// <summary>
    /// Implements both the manager and the provider interface over one local database file, so
    /// instances built with the same temp directory, realm, entity and file name work on the same
    /// path.
    /// </summary>
    public class BackupHistoryManager : IBackupHistoryManager, IBackupHistoryProvider
    {
        #region Consts

        /// <summary>
        /// Schema version written into new databases and the only version accepted; any other
        /// stored value, including 0 for a missing version table, counts as needing an upgrade.
        /// </summary>
        private const int CurrentVersion = 1;

        #endregion Consts

        #region Members

        /// <summary>
        /// Points every ordinary read and write at the temp database file; the creation and upgrade
        /// paths build their own details for the same path.
        /// </summary>
        readonly ConnectionStringDetails connectionStringDetails;
        private readonly string tempDirectory;

        private readonly IStoreQueryOperation storeQueryOperation;
        private readonly EntityIdentifier entity;
        /// <summary>
        /// Set once by the constructor and false when no history exists remotely, so a database
        /// created later in GetOrCreateBackupData skips the upgrade step.
        /// </summary>
        private readonly bool upgradeDatabase;
        private readonly string databaseFileName;
        private readonly IDatabase databaseProvider;
        private readonly IBackupFilesManager backupFilesManager;

        /// <summary>
        /// Entity folder under tempDirectory and the realm id, with forward slashes from the path
        /// provider turned into the platform separator.
        /// </summary>
        private readonly string TempEntityDirectory;

        /// <summary>
        /// Full path of the local database file; DownloadBackupHistory treats the bare existence of
        /// a file here as already downloaded.
        /// </summary>
        private readonly string TempDirectoryDatabaseLocation;

        #endregion Members

        #region Constructors

        /// <summary>
        /// Field order matters: the temp paths must be set before CheckIfDatabaseNeedsUpgrade
        /// downloads into them, so building an instance already touches the backup location and the
        /// file system, and any download error other than a missing remote file propagates from the
        /// constructor.
        /// </summary>
        public BackupHistoryManager(IDatabase databaseProvider, IStoreQueryOperation storeQueryOperation, EntityIdentifier entity, string tempDirectory, string fileName, CancellationToken cancellationToken)
        {
            this.databaseProvider = databaseProvider;
            this.tempDirectory = tempDirectory;
            this.storeQueryOperation = storeQueryOperation;

            this.entity = entity;
            this.databaseFileName = fileName;

            // The realm id is formatted with "N", 32 hex digits without hyphens, and FixLongPath
            // is applied to the combined path before the entity folder is appended.
            var realmFolderPathProvider = new RealmFolderPathProvider(PathHelpers.FixLongPath(Path.Combine(tempDirectory, this.storeQueryOperation.RealmId.ToString("N"))), UncompressedFilenameProvider.Instance);
            TempEntityDirectory = realmFolderPathProvider.GetEntityFolder(this.entity).Replace('/', Path.DirectorySeparatorChar);
            TempDirectoryDatabaseLocation = Path.Combine(TempEntityDirectory, this.databaseFileName);

            connectionStringDetails = new ConnectionStringDetails { DataSource = TempDirectoryDatabaseLocation };

            // Given the same folder and file name, so history rows and file rows live in one
            // database file.
            backupFilesManager = new BackupFilesManager(databaseProvider, TempEntityDirectory, this.databaseFileName);

            upgradeDatabase = CheckIfDatabaseNeedsUpgrade(cancellationToken);
        }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// Matches the entry whose chosen timestamp exactly equals the given one and by default
        /// loads its files too; ExecuteQueryAndParse yields an empty list when nothing matches, so
        /// First then throws InvalidOperationException.
        /// </summary>
        public BackupHistory GetHistoryEntry(DateTime timestamp, TimestampType timestampType, bool includeBackupFiles = true)
        {
            string query = BackupHistoriesTableMapping.ConstructQueryCommand(databaseProvider, timestamp,
                Comparison.Equals, timestampType);

            IEnumerable<BackupHistory> historyCollection = ExecuteQueryAndParse(query, includeBackupFiles);
            if (historyCollection == null)
            {
                return null;
            }
            return historyCollection.First();
        }


        /// <summary>
        /// Returns up to topEntries entries, newest operation timestamp first, optionally limited
        /// to the listed history types.
        /// </summary>
        public IEnumerable<BackupHistory> GetLatestHistoryEntries(int topEntries, bool includeBackupFiles = true, CdpBackupHistoryType?[] filter = null)
        {
            IQueryBuilder query = databaseProvider.GetQueryBuilder();

            query.SelectAllColumns();
            query.SelectFromTable(BackupHistoriesTableMapping.TableName);

            // Unlike historyTypes of the other overload, the filter lists the types to keep.
            if (filter != null)
            {
                // Null items are dropped from the IN list and handled by the OR clause below; for
                // example a filter of Forced and null keeps rows typed Forced plus rows whose type
                // column is null.
                string historyTypesToKeep = String.Join(",", filter.Where(n => n.HasValue).Select(x => (int)x.Value));

                var wh = new WhereClause(BackupHistoriesTableMapping.Field_Extra8, Comparison.In, historyTypesToKeep, ComparisonMode.SqliteDefault);

                // Needed because a null column never matches an IN list in SQL, so without this
                // clause untyped rows would be dropped.
                if (filter.Contains(null))
                {
                    wh.AddClause(LogicOperator.Or, BackupHistoriesTableMapping.Field_Extra8, Comparison.Equals, null, ComparisonMode.SqliteDefault);
                }

                query.AddWhere(wh);
            }

            query.AddOrderBy(BackupHistoriesTableMapping.Field_OperationTimestamp, Sorting.Descending);

            query.LimitRecords = topEntries;

            IEnumerable<BackupHistory> historyCollection = ExecuteQueryAndParse(query.BuildQuery("GetLatestHistoryEntries"),
                includeBackupFiles);
            return historyCollection ?? new List<BackupHistory>();
        }

        /// <summary>
        /// Returns the newest entry by operation timestamp whose Maintained column is true, without
        /// its files, or null when none exists.
        /// </summary>
        public BackupHistory GetMostRecentDeleted()
        {
            IQueryBuilder query = databaseProvider.GetQueryBuilder();

            query.SelectAllColumns();
            query.SelectFromTable(BackupHistoriesTableMapping.TableName);
            query.AddWhere(
                BackupHistoriesTableMapping.Field_Maintained,
                Comparison.Equals, true, ComparisonMode.SqliteDefault);
            query.AddOrderBy(BackupHistoriesTableMapping.Field_OperationTimestamp, Sorting.Descending);

            query.LimitRecords = 1;

            return ExecuteQueryAndParse(query.BuildQuery("GetMostRecentDeleted"), false).FirstOrDefault();
        }


        /// <summary>
        /// Same shape as the other overload, but restricted to one backup result, with the listed
        /// history types removed and a caller-chosen sort direction; GetAllSuccessfulMilestones
        /// relies on that direction.
        /// </summary>
        public IEnumerable<BackupHistory> GetLatestHistoryEntries(int topEntries, BaseResult backupResult, bool includeBackupFiles = true, CdpBackupHistoryType?[] historyTypes = null, Sorting sorting = Sorting.Descending)
        {
            IQueryBuilder query = databaseProvider.GetQueryBuilder();

            query.SelectAllColumns();
            query.SelectFromTable(BackupHistoriesTableMapping.TableName);
            query.AddWhere(
                BackupHistoriesTableMapping.Field_BackupResult,
                Comparison.Equals, (int)backupResult, ComparisonMode.SqliteDefault);

            if (historyTypes != null)
            {
                // Here the list names types to drop, so rows must have Extra8 NOT IN it; a null
                // item adds the OR below so untyped rows are kept, since a null column never
                // satisfies NOT IN either.
                string historyTypesToFilterOut = String.Join(",", historyTypes.Where(n => n.HasValue).Select(x => (int)x.Value));
                
                var wh = new WhereClause(BackupHistoriesTableMapping.Field_Extra8, Comparison.NotIn, historyTypesToFilterOut, ComparisonMode.SqliteDefault);
                
                if (historyTypes.Contains(null))
                {
                    wh.AddClause(LogicOperator.Or, BackupHistoriesTableMapping.Field_Extra8, Comparison.Equals, null, ComparisonMode.SqliteDefault);
                }

                query.AddWhere(wh);
            }

            query.AddOrderBy(BackupHistoriesTableMapping.Field_OperationTimestamp, sorting, ComparisonMode.SqliteDefault);

            query.LimitRecords = topEntries;

            IEnumerable<BackupHistory> historyCollection = ExecuteQueryAndParse(query.BuildQuery("GetLatestHistoryEntries"),
                includeBackupFiles);
            return historyCollection ?? new List<BackupHistory>();
        }

        /// <summary>
        /// Returns every entry whose version timestamp lies in the inclusive range from
        /// oldestVersionTime to mostRecentVersionTime, with no upper bound when the latter is null,
        /// ordered by newest operation timestamp and without files.
        /// </summary>
        public IEnumerable<BackupHistory> GetEntriesBetween(DateTime oldestVersionTime, DateTime? mostRecentVersionTime, BaseResult? backupResult = null, CdpBackupHistoryType[] historyTypes = null)
        {
            IQueryBuilder query = databaseProvider.GetQueryBuilder();

            query.SelectAllColumns();
            query.SelectFromTable(BackupHistoriesTableMapping.TableName);

            if (backupResult != null)
            {
                query.AddWhere(BackupHistoriesTableMapping.Field_BackupResult,
                    Comparison.Equals, (int)backupResult.Value, ComparisonMode.SqliteDefault);
            }

            query.AddWhere(BackupHistoriesTableMapping.Field_VersionTimestamp,
                    Comparison.GreaterOrEquals, oldestVersionTime, ComparisonMode.SqliteDefault);
            if (mostRecentVersionTime != null)
            {
                query.AddWhere(BackupHistoriesTableMapping.Field_VersionTimestamp,
                    Comparison.LessOrEquals, mostRecentVersionTime, ComparisonMode.SqliteDefault);
            }

            if (historyTypes != null)
            {
                // This filter has no null handling, so whenever historyTypes is given, rows whose
                // type column is null fail NOT IN and are left out.
                string historyTypesFilter = string.Join(",", historyTypes.Select(x => (int)x));
                query.AddWhere(BackupHistoriesTableMapping.Field_Extra8, Comparison.NotIn, historyTypesFilter, ComparisonMode.SqliteDefault);
            }

            query.AddOrderBy(BackupHistoriesTableMapping.Field_OperationTimestamp, Sorting.Descending);

            // Int32.MaxValue effectively removes the row limit.
            query.LimitRecords = Int32.MaxValue;

            IEnumerable<BackupHistory> historyCollection = ExecuteQueryAndParse(query.BuildQuery("GetEntriesBetween"), false);
            return historyCollection ?? new List<BackupHistory>();
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Create and initialize database in the temp entity directory
        /// </summary>
        private void CreateDatabaseInBackupDirectory()
        {
            // Built in two contexts: the first creates the history, file and key-value tables and
            // commits them; the second reopens the file, checks the history table is really there,
            // then writes the version and reads it back. Any failure deletes the local file and
            // rethrows, so a half-built database is not left for DownloadBackupHistory to take as
            // a downloaded one.
            try
            {
                using (IDatabaseContext dbContext = databaseProvider.GetContext(new ConnectionStringDetails { DataSource = TempDirectoryDatabaseLocation }))
                {
                    //Main database structure

                    //BackupHistory
                    BackupHistoriesTableMapping.CreateTable(dbContext);
                    BackupHistoriesTableMapping.CreateLookupTables(dbContext, databaseProvider);

                    //BackupFiles
                    BackupFilesTableMapping.CreateTable(dbContext);
                    BackupFilesTableMapping.CreateLookupTables(dbContext, databaseProvider);

                    dbContext.CreateTableIfNotExists(BackupLannotoKvpTableMapping.TableName, BackupLannotoKvpTableMapping.Fields.ToList());

                    dbContext.Commit();
                }

                //Verify and save database version
                using (IDatabaseContext dbContext = databaseProvider.GetContext(new ConnectionStringDetails { DataSource = TempDirectoryDatabaseLocation }))
                {
                    if (!dbContext.TableExists(BackupHistoriesTableMapping.TableName))
                    {
                        Tracer.Error("BackupData is corrupted since BackupHistory table does not exist", this, nameof(CreateDatabaseInBackupDirectory));
                        throw new Exception("Corrupted BackupData");
                    }
                    // The version is written and read back inside this context before Commit; a
                    // mismatch throws and the catch below removes the file.
                    SetAndVerifyDatabaseVersion(dbContext);

                    dbContext.Commit();
                }
            }
            catch (Exception e)
            {
                Tracer.Error("Failed to create BackupData - will delete any created files.", e, this, nameof(CreateDatabaseInBackupDirectory));
                DeleteBackupDataFromTemp();
                throw;
            }
        }


        /// <summary>
        /// Saves database file to Entity dedicated SBL folder under Backup Location
        /// </summary>
        private void SaveBackupHistoryToBackupLocation(bool isProtected = true)
        {
            // FileMode.Open requires the temp database to exist already. isProtected is passed as
            // the last descriptor argument: SetBackupData passes true, MarkDeleteEntityInProgress
            // passes false.
            using (FileStream fileStream = new FileStream(TempDirectoryDatabaseLocation, FileMode.Open))
            {
                var customFileDescriptor = new CustomFileDescriptor(databaseFileName, fileStream, null, true, false, null, isProtected);
                storeQueryOperation.SaveEntityCustomFileToBackupLocation(entity, customFileDescriptor, CancellationToken.None);
                fileStream.Close();
            }
        }

        private void SetDatabaseVersion(IDatabaseContext dbContext)
        {
            // Runs on a database just created, which has no version row yet.
            string query = BackupLannotoKvpTableMapping.BuildSetDatabaseVersionCommand(databaseProvider,
                null, CurrentVersion);

            dbContext.ExecuteNonQuery(query);
        }


        /// <summary>
        /// The write is checked by reading it back in the same context, so VerifyDatabaseVersion
        /// throws unless the stored value equals CurrentVersion.
        /// </summary>
        private void SetAndVerifyDatabaseVersion(IDatabaseContext dbContext)
        {
            SetDatabaseVersion(dbContext);

            VerifyDatabaseVersion(dbContext);
        }

        /// <summary>
        /// Reads the version from the key-value table; a missing table is reported as 0 instead of
        /// an error, which DatabaseNeedsUpgrade treats as needing an upgrade and
        /// UpgradeBackupDataDbSchema rejects. Other database errors propagate.
        /// </summary>
        private int GetDatabaseVersion(IDatabaseContext dbContext)
        {
            try
            {
                string query = BackupLannotoKvpTableMapping.BuildCurrentVersionCommand(databaseProvider);

                string databaseVersionStr = dbContext.ExecuteScalar(query);
                return DBNull.Value.Equals(databaseVersionStr) ? 0 : int.Parse(databaseVersionStr);

            }
            catch (DbException sqlEx) when (sqlEx.ErrorCode == (int)DatabaseErrorCode.NoSuchTable)
            {
                Tracer.Error("An upgrade might be needed. " + sqlEx.Message, this, nameof(GetDatabaseVersion));
                return 0;
            }
        }

        private void VerifyDatabaseVersion(IDatabaseContext dbContext)
        {
            int actualVersion = GetDatabaseVersion(dbContext);

            if (actualVersion != CurrentVersion)
            {
                Tracer.Error($"Current BackupData database version: {CurrentVersion} while actual database version: {actualVersion}", this, nameof(VerifyDatabaseVersion));
                throw new Exception("Failed to insert database version in BackupData");
            }
        }

        /// <summary>
        /// Downloads the remote file when no local copy exists and compares its stored version with
        /// CurrentVersion. A missing remote file yields false, and the local file that
        /// DownloadBackupHistory created for the failed download is deleted so the next download
        /// attempt is not skipped.
        /// </summary>
        private bool CheckIfDatabaseNeedsUpgrade(CancellationToken cancellationToken)
        {
            try
            {
                DownloadBackupHistory(cancellationToken);

                return DatabaseNeedsUpgrade(TempDirectoryDatabaseLocation);
            }
            catch (StoreFileNotFoundException e)
            {
                Tracer.Warn("No Backup history found in backup location " + e?.Message, this, nameof(CheckIfDatabaseNeedsUpgrade));

                if (File.Exists(TempDirectoryDatabaseLocation))
                {
                    Tracer.Warn($"Delete {TempDirectoryDatabaseLocation} empty Backup history", this, nameof(CheckIfDatabaseNeedsUpgrade));
                    File.Delete(TempDirectoryDatabaseLocation);
                }

                return false;
            }
        }

        /// <summary>
        /// Returns true for any stored version other than CurrentVersion, for example 0 when the
        /// key-value table is missing.
        /// </summary>
        private bool DatabaseNeedsUpgrade(string databasePath)
        {
            ConnectionStringDetails connectionStringDetails = new ConnectionStringDetails { DataSource = databasePath };

            using (IDatabaseContext dbContext = databaseProvider.GetContext(connectionStringDetails, true))
            {
                int actualVersion = GetDatabaseVersion(dbContext);

                if (actualVersion != CurrentVersion)
                {
                    Tracer.Info($"Current db version is {actualVersion} while last db version is {CurrentVersion}", this, nameof(DatabaseNeedsUpgrade));
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Add BackupHistory to database and all associated BackupFiles
        /// </summary>
        /// <param name="historyEntry"></param>
        public void AddHistoryEntry(BackupHistory historyEntry)
        {
            // A null or empty ID is replaced by a new GUID on the caller's own object, so the
            // caller sees the ID that was inserted.
            if (String.IsNullOrEmpty(historyEntry.ID))
            {
                historyEntry.ID = Guid.NewGuid().ToString();
            }

            // The history row and its file rows are written in one context and applied together by
            // a single Commit.
            using (IDatabaseContext dbContext = databaseProvider.GetContext(connectionStringDetails))
            {
                string query = BackupHistoriesTableMapping.BuildInsertCommand(databaseProvider, historyEntry);
                dbContext.ExecuteNonQuery(query);

                if (historyEntry.Files != null)
                {
                    backupFilesManager.AddBackupFiles(historyEntry.Files, dbContext);
                }

                dbContext.Commit();
            }
        }


        /// <summary>
        /// Updates BackupHistory and all its associated BackupFiles entries
        /// </summary>
        /// <param name="historyEntry"></param>
        public void UpdateHistoryEntry(BackupHistory historyEntry)
        {
            // Files are updated only when the list is not null; a null list leaves the stored file
            // rows as they are.
            using (IDatabaseContext dbContext = databaseProvider.GetContext(connectionStringDetails))
            {
                string query = BackupHistoriesTableMapping.BuildUpdateCommand(databaseProvider, historyEntry);
                dbContext.ExecuteNonQuery(query);

                if (historyEntry.Files != null)
                {
                    backupFilesManager.UpdateBackupFiles(historyEntry.Files, dbContext);
                }

                dbContext.Commit();
            }
        }


        /// <summary>
        /// Remove BackupHistory and all associated BackupFiles
        /// </summary>
        /// <param name="historyEntries"></param>
        public void RemoveHistoryEntries(IEnumerable<BackupHistory> historyEntries)
        {
            // Deletes each entry's history row and then its file rows within one context; on any
            // failure the context is rolled back and the exception rethrown, otherwise one Commit
            // applies every deletion.
            using (IDatabaseContext dbContext = databaseProvider.GetContext(connectionStringDetails))
            {
                try
                {
                    StringBuilder sb = new StringBuilder();
                    try
                    {
                        sb.Append("Deleting entries:");
                        foreach (var entry in historyEntries)
                        {
                            sb.AppendLine();
                            // The "K" specifier appends time-zone information according to each
                            // DateTime's Kind, so UTC and local timestamps stay distinguishable in
                            // the log.
                            sb.Append("\t" + entry.OperationTimestamp.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK") + " " +
                                      entry.VersionTimestamp.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK") + " " +
                                      entry.ID);
                            //Remove BackupHistory
                            string query = BackupHistoriesTableMapping.BuildDeleteCommand(databaseProvider, entry);
                            dbContext.ExecuteNonQuery(query);

                            //Remove BackupFiles
                            backupFilesManager.RemoveBackupFiles(entry.Files, dbContext);
                        }
                    }
                    finally
                    {
                        // Placed in finally so the log lists the entries handled up to a failure
                        // as well as on success.
                        Tracer.Info(sb.ToString(), this, nameof(RemoveHistoryEntries));
                    }

                    dbContext.Commit();
                }
                catch (Exception ex)
                {
                    Tracer.Error("Failed to Delete History Entries. Performing roll back", ex, this, nameof(RemoveHistoryEntries));
                    dbContext.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// The upgrade path runs only when the constructor found a differing version, and
        /// UpgradeBackupDataDbSchema throws for version 0. The database is then read once as a
        /// check whose failure is only logged.
        /// </summary>
        private void GetBackupData(CancellationToken cancellationToken)
        {
            if (upgradeDatabase)
            {
                using (IDatabaseContext dbContext = databaseProvider.GetContext(new ConnectionStringDetails { DataSource = TempDirectoryDatabaseLocation }))
                {
                    int actualVersion = GetDatabaseVersion(dbContext);

                    Tracer.Info($"BackupData database need an upgrade, from version: {actualVersion} to: {CurrentVersion}", this, nameof(GetBackupData));
                    UpgradeBackupDataDbSchema(dbContext, actualVersion);
                }
            }

            EnsureBackupDataValid(true);
        }

        /// <summary>
        /// Makes the local database ready: downloads it, or, when the remote file is missing,
        /// either creates a fresh one in firstBackupMode or deletes the leftover local file and
        /// rethrows. It then runs the upgrade step and, if asked, refuses with error 008 when the
        /// delete-in-progress flag is set in the key-value table.
        /// </summary>
        public void GetOrCreateBackupData(CancellationToken cancellationToken, bool firstBackupMode = true, bool throwIfDeleteEntityInProgress = true)
        {
            Tracer.Info($"Getting backup data from backup history, firstBackupMode: {firstBackupMode}, throwIfDeleteEntityInProgress: {throwIfDeleteEntityInProgress}", this, nameof(GetOrCreateBackupData));

            try
            {
                DownloadBackupHistory(cancellationToken);
            }
            catch (StoreFileNotFoundException ex)
            {
                if (firstBackupMode)
                {
                    Tracer.Info("This is first backup. Therefore Backup history does not exists - creating", this, nameof(GetOrCreateBackupData));

                    //first backup - create new db if remote is missing
                    CreateDatabaseInBackupDirectory();
                }
                else
                {
                    // Removing this file keeps a later DownloadBackupHistory from skipping the
                    // download just because a file exists.
                    if (File.Exists(TempDirectoryDatabaseLocation)) File.Delete(TempDirectoryDatabaseLocation);

                    Tracer.Error("Failed to download Backup history and cannot create one " + ex?.Message, this, nameof(GetOrCreateBackupData));
                    throw;
                }
            }

            GetBackupData(cancellationToken);

            // Checked only after the database is ready, since the flag is read from the local
            // copy.
            if (throwIfDeleteEntityInProgress && IsDeleteEntityInProgress())
            {
                Tracer.Error($"Entity {entity} is currently being deleted. Stopping operation for safety reasons", this, nameof(GetOrCreateBackupData));
                throw new Exception("ALTERR_BACKUPHISTORYMANAGER_008");
            }

            Tracer.Info("Got backup history", this, nameof(GetOrCreateBackupData));
        }

        /// <summary>
        /// Creates the entity folder if needed and downloads only when no local file exists; an
        /// existing file of any content counts as downloaded. FileMode.CreateNew creates the file
        /// before the download starts, so a failed download leaves it behind for the caller to
        /// delete.
        /// </summary>
        private void DownloadBackupHistory(CancellationToken cancellationToken)
        {
            if (!Directory.Exists(TempEntityDirectory))
            {
                Directory.CreateDirectory(TempEntityDirectory);
            }


            if (!File.Exists(TempDirectoryDatabaseLocation))
            {
                using (FileStream fileStream = new FileStream(TempDirectoryDatabaseLocation, FileMode.CreateNew))
                {
                    var customFileDescriptor = new CustomFileDescriptor(databaseFileName, fileStream, null, true, false, null, true);
                    storeQueryOperation.DownloadEntityCustomFileFromBackupLocation(entity, customFileDescriptor, cancellationToken);
                }
            }
            else
            {
                Tracer.Verbose("Skipping backup history download as it is already downloaded", this, nameof(DownloadBackupHistory));
            }
        }

        private void UpgradeBackupDataDbSchema(IDatabaseContext dbContext, int dbCurrentVersion)
        {
            // Version 0, which GetDatabaseVersion returns when the version table is missing,
            // throws NotSupportedException, and that propagates out of GetOrCreateBackupData.
            if (dbCurrentVersion == 0)
                throw new NotSupportedException("Backupdata is of pre version 9 which is not supported");
        }

        /// <summary>
        /// Ensures the backup history is valid
        /// and saves the backup data to Backup Location
        /// </summary>
        /// <param name="cancellationToken"></param>
        public void SetBackupData(CancellationToken cancellationToken)
        {
            // A null VM name skips the VM info upload and verify false skips the result check, so
            // only validation and the database upload take place.
            SetBackupData(null, null, null, null, null, null, cancellationToken, null, default(BaseResult), false);
        }


        /// <summary>
        /// Reads the newest entry with its files as a probe that the local file opens and holds the
        /// expected tables; with logOnly a failure is only logged, otherwise it becomes error 007.
        /// </summary>
        public void EnsureBackupDataValid(bool logOnly = false)
        {
            try
            {
                Tracer.Info("Verifying backup data in temp folder", this, nameof(EnsureBackupDataValid));
                GetLatestHistoryEntries(1);
            }
            catch (Exception ex)
            {
                Tracer.Warn("Error while attempting to read from BackupData.altb from " + TempEntityDirectory, ex, this, nameof(EnsureBackupDataValid));
                if (!logOnly)
                {
                    throw new Exception("ALTERR_BACKUPHISTORYMANAGER_007");
                }
            }
        }

        /// <summary>
        /// Saves backup data to Backup Location
        /// and optionally verifies whether the backup
        /// history holds the given result
        /// for the given timestamp
        /// </summary>
        /// <param name="operationTimestamp"></param>
        /// <param name="result"></param>
        public void SetBackupData(string vmfriendlyName, string hostId, string hostName, string clusterId,
                                  string customerId, string virtualMachineId,
                                  CancellationToken cancellationToken,
                                  DateTime? operationTimestamp, BaseResult result, bool verify)
        {
            // Validation comes before the upload, so an unreadable local database throws 007 and
            // is never uploaded.
            EnsureBackupDataValid();
            SaveBackupHistoryToBackupLocation(true);

            if (vmfriendlyName != null)
            {
                // Runs only when a VM name is given; the other VM fields may be null.
                SaveVirtualMachineInfoFile(vmfriendlyName, hostId, hostName, clusterId, customerId, virtualMachineId, cancellationToken);
            }

            if (verify)
            {
                if (!operationTimestamp.HasValue)
                {
                    // Thrown before the try block, so it reaches the caller as
                    // ArgumentNullException instead of being wrapped.
                    throw new ArgumentNullException(nameof(operationTimestamp));
                }

                try
                {
                    Tracer.Info(String.Format("Verifying Operation Timestamp: {0} with Result: {1}", operationTimestamp, result), this, nameof(SetBackupData));

                    Tracer.Info("Retrieved Backup Data to perform Verification", this, nameof(SetBackupData));
                    bool verificationResult = false;

                    // Every caller passes the job's operation time, so the entry is found by its
                    // operation timestamp (its version time is the snapshot's or host's). A missing
                    // entry makes GetHistoryEntry throw, and that surfaces as error 002, not 001.
                    BackupHistory historyEntry = GetHistoryEntry(operationTimestamp.Value, TimestampType.OperationTimestamp);
                    // The stored result must equal the expected one exactly.
                    if (historyEntry.BackupResult == result)
                    {
                        verificationResult = true;
                        Tracer.Info("Verification is successful", this, nameof(SetBackupData));
                    }
                    if (!verificationResult)
                    {
                        Tracer.Error(String.Format("Verification for OperationTimestamp: {0} with Result: {1} unsuccessful", operationTimestamp, result), this, nameof(SetBackupData));
                        throw new Exception("ALTERR_BACKUPHISTORYMANAGER_001");
                    }
                }
                catch (Exception ex)
                {
                    Tracer.Error(String.Format("Verification for OperationTimestamp: {0} failed with Result: {1}", operationTimestamp, result), ex, this, nameof(SetBackupData));
                    // Any failure inside the try, including a missing entry, is logged with its
                    // cause and rethrown as error 002; the original exception is only logged, not
                    // attached.
                    throw new Exception("ALTERR_BACKUPHISTORYMANAGER_002");
                }
            }
            else
            {
                Tracer.Info("Skipping backup data verification", this, nameof(SetBackupData));
            }
        }


        /// <summary>
        /// Uploads the VM details as a JSON custom file named VmInfo.altj, then two empty marker
        /// files named after the VM and after the host.
        /// </summary>
        private void SaveVirtualMachineInfoFile(string vmfriendlyName, string hostId, string hostName, string clusterId, string customerId, string virtualMachineId, CancellationToken cancellationToken)
        {
            VmInfoFile vmInfoFile = new VmInfoFile
            {
                VirtualMachineName = vmfriendlyName,
                HostId = hostId,
                HostName = hostName,
                ClusterId = clusterId,
                CustomerId = customerId,
                VirtualMachineId = virtualMachineId
            };

            string vmInfoFilename = "VmInfo.altj";

            Tracer.Info("Save VirtualMachine Info File " + vmInfoFilename, this, nameof(SaveVirtualMachineInfoFile));

            using (MemoryStream ms = new MemoryStream())
            {
                //Serialize the object to Stream
                JsonSerializerHelper.SerializeToStream(vmInfoFile, ms);
                // Rewinds after serialization so the upload reads the JSON from its first byte;
                // otherwise it would start at the end and send nothing.
                ms.Position = 0;

                var customFileDescriptor = new CustomFileDescriptor(vmInfoFilename, ms, null, false, true);
                storeQueryOperation.SaveEntityCustomFileToBackupLocation(entity, customFileDescriptor, cancellationToken);
                ms.Close();
            }

            // A null hostName yields just ".details.info", since string concatenation treats null
            // as empty.
            SaveMiscFileToBackupLocation(vmfriendlyName + ".details.info", cancellationToken);
            SaveMiscFileToBackupLocation(hostName + ".details.info", cancellationToken);
        }

        /// <summary>
        /// Uploads an empty stream as a misc file under the sanitized name; every exception is
        /// logged as a warning and swallowed, so these markers cannot fail the save.
        /// </summary>
        private void SaveMiscFileToBackupLocation(string fileName, CancellationToken cancellationToken)
        {
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    var customFileDescriptor = new CustomFileDescriptor(fileName.SanitizeFilename(), ms, null, false, true);
                    storeQueryOperation.SaveMiscFileToBackupLocation(entity, customFileDescriptor, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                var tracingData = new Dictionary<string, object> { { "Filename", fileName } };

                Tracer.Warn("Error while uploading misc file to backup location", tracingData, ex, this, nameof(SaveMiscFileToBackupLocation));
            }
        }

        /// <summary>
        /// Delegates to SblCustomFilesHelper with this manager's own entity.
        /// </summary>
        public VmInfoFile GetVirtualMachineInfoFile(CancellationToken cancellationToken)
        {
            return SblCustomFilesHelper.GetVirtualMachineInfoFile(storeQueryOperation, entity,
                cancellationToken);
        }

        /// <summary>
        /// From the file versions QueryOlderThanOrEqualTo returns for the entry's version
        /// timestamp, keeps updated copies of the given path, compared case-insensitively, whose
        /// full-backup reason is YearlyGroup, and returns the newest one's version timestamp, or
        /// null when none qualifies.
        /// </summary>
        public DateTime? GetTimeOfFirstBackup(BackupHistory historyEntry, string backupFilePath)
        {
            List<BackupFile> backupFiles = backupFilesManager.QueryOlderThanOrEqualTo(historyEntry.VersionTimestamp, TimestampType.OperationTimestamp).ToList()
                .Where(f => f.SourceFilePath.Equals(backupFilePath, StringComparison.OrdinalIgnoreCase)
                            && f.Updated
                            && f.FullBackupReason == FullBackupReason.YearlyGroup).OrderByDescending(f => f.VersionTimestamp).ToList();

            if (backupFiles.Count > 0)
            {
                return backupFiles[0].VersionTimestamp;
            }

            return null;
        }

        /// <summary>
        /// Sums sizes over successful, non-maintained entries that pass the type filter below,
        /// oldest operation timestamp first: the first row contributes its original size and every
        /// later row its delta size. For example rows with original/delta 100/10, 120/20 and 150/30
        /// give 100 + 20 + 30 = 150. Returns -1 when no row matches.
        /// </summary>
        public long GetTotalProtectedVmDataSize()
        {

            IQueryBuilder query = databaseProvider.GetQueryBuilder();
            var historyTypes = new CdpBackupHistoryType?[]
            {
                CdpBackupHistoryType.ByTime,
                CdpBackupHistoryType.Forced,
                CdpBackupHistoryType.Persistent
            };
            string historyTypesToFilterOut = String.Join(",", historyTypes.Select(x => (int)x.Value));
            
            // The OR clause keeps untyped rows, which a NOT IN comparison alone would drop.
            var wh = new WhereClause(BackupHistoriesTableMapping.Field_Extra8, Comparison.NotIn, historyTypesToFilterOut, ComparisonMode.SqliteDefault);
            wh.AddClause(LogicOperator.Or, BackupHistoriesTableMapping.Field_Extra8, Comparison.Equals, null, ComparisonMode.SqliteDefault);

            query.SelectColumns(BackupHistoriesTableMapping.Field_OriginalSize,
                BackupHistoriesTableMapping.Field_DeltaSize);
            query.SelectFromTable(BackupHistoriesTableMapping.TableName);
            query.AddWhere(
                BackupHistoriesTableMapping.Field_BackupResult,
                Comparison.Equals, 1, ComparisonMode.SqliteDefault);
            query.AddWhere(
                BackupHistoriesTableMapping.Field_Maintained,
                Comparison.Equals, 0, ComparisonMode.SqliteDefault);
            query.AddWhere(wh);
            query.AddOrderBy(BackupHistoriesTableMapping.Field_OperationTimestamp, Sorting.Ascending);
            
            using (IDatabaseContext dbContext = databaseProvider.GetContext(connectionStringDetails, readOnly: true))
            {
                long size = -1;

                System.Data.DataTable queryResult = dbContext.ExecuteQuery(query.BuildQuery("GetTotalProtectedVmDataSize"));

                if (queryResult.Rows != null)
                {
                    foreach (System.Data.DataRow row in queryResult.Rows)
                    {
                        if (size < 0)
                        {
                            size = (long)row[BackupHistoriesTableMapping.Field_OriginalSize];
                        }
                        else
                        {
                            size += (long)row[BackupHistoriesTableMapping.Field_DeltaSize];
                        }
                    }
                }

                return size;
            }
        }

        /// <summary>
        /// Lazily yields the files needed to restore the entry: files updated in it as they are,
        /// unchanged excluded files not at all, and for other unchanged files the newest updated
        /// version of the same path, compared case-insensitively, among those
        /// QueryOlderThanOrEqualTo returns. As an iterator, the query and any error 223 happen on
        /// enumeration, not on the call, and historyEntry.Files must have been loaded.
        /// </summary>
        public IEnumerable<BackupFile> GetRestoreFileList(BackupHistory historyEntry)
        {
            List<BackupFile> availableVersions = backupFilesManager.QueryOlderThanOrEqualTo(historyEntry.VersionTimestamp,
                TimestampType.OperationTimestamp).ToList();
            foreach (BackupFile file in historyEntry.Files)
            {
                if (file.Updated)
                {
                    yield return file;
                }
                else if (!file.Excluded)
                {
                    BackupFile existingFile = file;
                    var existingFiles = availableVersions.Where(f =>
                        f.SourceFilePath.Equals(existingFile.SourceFilePath, StringComparison.OrdinalIgnoreCase)
                        && f.Updated);
                    
                    // For example an unchanged file with updated copies at two earlier versions
                    // resolves to the later copy; no copy at all throws error 223.
                    BackupFile latestVersion = existingFiles.OrderByDescending(f => f.VersionTimestamp).ToList().FirstOrDefault();
                    if (latestVersion == null)
                    {
                        Tracer.Error("Cannot find version to restore for file: " + file.SourceFilePath, this,
                            nameof(GetRestoreFileList));
                        throw new Exception("ALTERR_BACKUPHISTORYMANAGER_223", new Exception());
                    }

                    yield return latestVersion;
                }
            }
        }

        /// <summary>
        /// Clears history and file rows and sets the delete flag in one committed context, so
        /// IsDeleteEntityInProgress afterwards returns true and GetOrCreateBackupData refuses with
        /// 008 by default.
        /// </summary>
        public void MarkDeleteEntityInProgress()
        {
            using (IDatabaseContext dbContext = databaseProvider.GetContext(connectionStringDetails))
            {
                ClearBackupHistory(dbContext);

                SetDeleteEntityInProgress(dbContext);

                dbContext.Commit();
            }

            //It's required as next calls will load this file and perform additional validation
            EnsureBackupDataValid();
            //It's required to upload this file to backup location as migrate might populate fresh new temp directory with
            //new entity's backuphistory and fail with duplicate key in case someone else is migrating the entity or deleting it
            //backuphsitory will remain in temp
            SaveBackupHistoryToBackupLocation(false);
        }

        /// <summary>
        /// Runs the delete command each mapping builds without a specific entry, history rows first
        /// and file rows second; committing is left to the caller.
        /// </summary>
        private void ClearBackupHistory(IDatabaseContext dbContext)
        {
            dbContext.ExecuteNonQuery(BackupHistoriesTableMapping.BuildDeleteCommand(databaseProvider));
            dbContext.ExecuteNonQuery(BackupFilesTableMapping.BuildDeleteCommand(databaseProvider));
        }

        private void SetDeleteEntityInProgress(IDatabaseContext dbContext)
        {
            dbContext.ExecuteNonQuery(BackupLannotoKvpTableMapping.BuildSetDeleteEntityInProgressCommand(databaseProvider));
        }

        /// <summary>
        /// Reads the flag from the key-value table: null or blank means false, a value parsing to
        /// EntityRetentionStatus.Deleted means true, any other parsed value throws
        /// NotSupportedException, and text Enum.Parse cannot read makes it throw ArgumentException.
        /// </summary>
        public bool IsDeleteEntityInProgress()
        {
            using (IDatabaseContext dbContext = databaseProvider.GetContext(connectionStringDetails, readOnly: true))
            {
                string isDeleteEntityInProgressStr = dbContext.ExecuteScalar(BackupLannotoKvpTableMapping.BuildGetDeleteEntityInProgressCommand(databaseProvider));

                if (String.IsNullOrWhiteSpace(isDeleteEntityInProgressStr))
                {
                    return false;
                }

                object o = Enum.Parse(typeof(EntityRetentionStatus), isDeleteEntityInProgressStr);
                if (o is EntityRetentionStatus status && status == EntityRetentionStatus.Deleted)
                {
                    return true;
                }

                throw new NotSupportedException($"Entity retention status {o} not supported");
            }
        }

        /// <summary>
        /// Accepts only this manager's own entity. Returns version timestamps of successful entries
        /// whose type is none of Persistent, Forced or ByTime, sorted by the mapped order; the list
        /// has no null item, so entries with a null type are excluded too, and limit goes straight
        /// to LimitRecords.
        /// </summary>
        public IEnumerable<DateTime> GetAllSuccessfulMilestones(EntityIdentifier entity, Order order, int limit = -1)
        {
            if (!Equals(entity, this.entity))
            {
                throw new ArgumentException("Invalid entity", nameof(entity));
            }

            var historyTypes = new CdpBackupHistoryType?[]
            {
                CdpBackupHistoryType.Persistent,
                CdpBackupHistoryType.Forced,
                CdpBackupHistoryType.ByTime,
            };

            return GetLatestHistoryEntries(limit, BaseResult.Success, includeBackupFiles: false, historyTypes, OrderMapper.ToSorting(order))
                .Select(backupHistory => backupHistory.VersionTimestamp);
        }

        #region Query Methods

        /// <summary>
        /// Runs the query in a read-only context, maps each row and, when asked, loads each entry's
        /// files with one QueryExact call per row. Returns a list built before the context closes,
        /// empty when no rows match.
        /// </summary>
        private IEnumerable<BackupHistory> ExecuteQueryAndParse(string query, bool includeBackupFiles)
        {
            using (IDatabaseContext dbContext = databaseProvider.GetContext(connectionStringDetails, readOnly: true))
            {
                System.Data.DataTable dtResult = dbContext.ExecuteQuery(query);

                if (dtResult == null || dtResult.Rows.Count == 0)
                {
                    return new List<BackupHistory>();
                }

                List<BackupHistory> backupHistoryList = new List<BackupHistory>();
                foreach (System.Data.DataRow dr in dtResult.Rows)
                {
                    var historyEntry = BackupHistoriesTableMapping.Map(databaseProvider, dr);

                    if (includeBackupFiles)
                    {
                        // Files are matched by the entry's operation timestamp against the files'
                        // operation timestamp (both are the job's operation time).
                        historyEntry.Files = backupFilesManager.QueryExact(historyEntry.OperationTimestamp, TimestampType.OperationTimestamp).ToList();
                    }
                    backupHistoryList.Add(historyEntry);
                }

                return backupHistoryList;
            }
        }

        #endregion Query Methods

        /// <summary>
        /// Deletes only the database file, not the entity folder, and only when both exist.
        /// </summary>
        public void DeleteBackupDataFromTemp()
        {
            if (Directory.Exists(TempEntityDirectory))
            {
                if (FileOp.Exists(TempDirectoryDatabaseLocation))
                {
                    Tracer.Info("Deleting:  " + TempDirectoryDatabaseLocation, this, nameof(DeleteBackupDataFromTemp));
                    FileOp.SafeDelete(TempDirectoryDatabaseLocation);
                }
            }
        }
        #endregion Private Methods
    }
}
