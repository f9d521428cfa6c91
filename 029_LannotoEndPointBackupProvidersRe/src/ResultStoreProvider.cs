/*
 * Gives callers one entry point to a SQLite-backed store of result entries and operation history,
 * using a database object and ResultsProvider kept in static fields and shared by every instance.
 * The first data call on any instance runs OpenConnection, which fills in the path, connection
 * details, SqliteProvider and ResultsProvider inside instanceLock's write scope, and resets all
 * three if setup fails. Each data method then follows the same path: inside instanceLock's read
 * scope it takes resultsProvider.DbContext, opens a unit of work, makes one or a few calls on
 * uow.Results, and calls SaveChanges when it writes. The inserts, the retention,
 * start-from-scratch and usage-sync updates, GetAllResultEntries and GetUnsyncedOperationHistory
 * log failures and rethrow them. Most other queries log and return a default value: an empty list,
 * a new paged object, null or false.
 */
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using Lannoto.Common.Backup;
using Lannoto.Common.Database.Builder;
using Lannoto.Common.Database.Contract.Interface;
using Lannoto.Common.Database.SqliteManagement;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils;
using Lannoto.Contracts.Data.Database;
using Lannoto.EndPointBackup.Common;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Lannoto.EndPointBackup.Providers.ResultStore.Interfaces;
using Lannoto.Store.Contracts.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Lannoto.EndPointBackup.Providers.ResultStore {
    /// <summary>
    /// Can be built directly or through GetInstance. Either way, database, resultsProvider and
    /// instanceLock are static and shared by all instances. Only connection and DatabasePath belong
    /// to one instance.
    /// </summary>
    public class ResultStoreProvider : BaseComponent, IResultStore, IDisposable
    {
       
        #region Fields
        /// <summary>
        /// Null means the store is not open yet. Every data method tests this field, not
        /// connection, to decide whether to call Open. So once any instance has opened, other
        /// instances skip Open and use the shared resultsProvider.
        /// </summary>
        private static IDatabase database;
        /// <summary>
        /// GetInstance, OpenConnection and Dispose use its Write scope. The data methods use its
        /// Read scope around each database call.
        /// </summary>
        private static readonly ReaderWriterLockSlim instanceLock = new ReaderWriterLockSlim();

        /// <summary>
        /// Singleton instance of the provider
        /// </summary>
        private static ResultStoreProvider instance;

        /// <summary>
        /// Results provider
        /// </summary>
        private static ResultsProvider resultsProvider;

        /// <summary>
        /// Indicates whether we want the provider to rethrow exceptions after logging.
        /// Set this to true if you want to be able to test for exceptions
        /// </summary>
         internal static bool rethrowExceptions;
        #endregion

        #region Properties

        /// <summary>
        /// Set only by OpenConnection while it is null, and cleared by Dispose. Because it is per
        /// instance and the ResultsProvider is built once, only the first successful open decides
        /// which details the provider holds.
        /// </summary>
        protected ConnectionStringDetails connection;

        /// <summary>
        /// Path to database file...we only ever want one instance of this at a time
        /// </summary>
        public string DatabasePath { get; set; }
        #endregion

        #region Constructors

        /// <summary>
        /// Sets up a new instance of a ResultStoreProvider with the specified identifier
        /// </summary>
        public ResultStoreProvider() : base("ResultStore")
        {
        }

        /// <summary>
        /// Gets a singleton instance of the provider
        /// </summary>
        public static ResultStoreProvider GetInstance()
        {
            //warning: only use write locks whenencapsulating [instance = new ...] because there's a deadlock issue
            if(instance == null)
            {
                // The first null check runs outside the lock. This second check inside it stops
                // two threads that both saw null from each building an instance.
                using(instanceLock.Write())
                {
                    if(instance == null)
                    {
                        instance = new ResultStoreProvider();
                    }
                }
            }
            // Returns the shared instance. Objects made with the public constructor are separate
            // from it but still share the static database state.
            return instance;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Virtual, so a derived class can change how the store is opened. The data methods reach
        /// OpenConnection only through this call.
        /// </summary>
        public virtual void Open()
        {
            OpenConnection();
        }

        private void OpenConnection()
        {
            // The whole setup runs in the write scope, so the three fields are set together.
            using (instanceLock.Write())
            {
                // A second Open on the same instance does nothing once connection is set, even if
                // DatabasePath has changed since. Setting DatabasePath after opening therefore has
                // no effect on this instance.
                if (connection == null)
                {
                    if (string.IsNullOrEmpty(DatabasePath))
                    {
                        // A null or empty path falls back to the default result store path, and
                        // the chosen path is kept in DatabasePath.
                        DatabasePath = Paths.GetResultStorePath();
                    }
                    try
                    {
                        connection = new ConnectionStringDetails()
                        {
                            DataSource = DatabasePath
                        };

                        // An existing SqliteProvider left by another instance is reused, not
                        // replaced.
                        if (database == null)
                        {
                            database = new SqliteProvider();
                        }

                        // When resultsProvider already exists, it keeps the database and
                        // connection it was built with. The connection details made just above are
                        // then stored on this instance only.
                        if (resultsProvider == null)
                        {
                            resultsProvider = new ResultsProvider(database, connection);
                        }
                    }
                    catch (Exception e)
                    {
                        // All three fields are cleared before rethrowing. The next data call then
                        // sees database as null and tries the whole setup again, rather than using
                        // a half-built state.
                        Logger.Warn(string.Format("Failed to open connection. {0}", e), this);
                        database = null;
                        connection = null;
                        resultsProvider = null;
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Adds a list of operation histories
        /// </summary> 
        /// <param name="operationHistoryList">Operation histories</param>
        public void AddOperationHistoryList(List<OperationHistory> operationHistoryList)
        {
            // Open runs outside the try, so a failed open reaches the caller without the "Error in
            // AddOperationHistoryList" log entry.
            if (database == null)
            {
                Open();
            }
            try
            {
                using (instanceLock.Read())
                {
                    using (var context = resultsProvider.DbContext)
                    {
                        // A writable unit of work. In ResultsContext, creating one enters a
                        // monitor on the context's unit-of-work list, and the monitor is released
                        // only when the unit of work's removal callback runs.
                        using (var uow = context.CreateUnitOfWork(readOnly: false))
                        {
                            foreach (var operationHistory in operationHistoryList)
                            {
                                // Every insert goes into the same unit of work, so SaveChanges
                                // below covers the whole list. An empty list reaches SaveChanges
                                // with nothing inserted.
                                uow.Results.InsertOperationHistory(operationHistory);
                            }
                            // If an insert throws, this line is skipped, and the error is logged
                            // and rethrown by the catch below.
                            uow.SaveChanges();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in AddOperationHistoryList.", ex, this);
                throw;
            }
        }


        public void AddResultEntry(ResultEntry resultEntry, bool scheduled, string endpointId, string entityId, JobOperationTypes jobOperationType, BaseLocation backupLocation)
        {
            if (database == null)
            {
                Open();
            }
            // A null ECHash is replaced by "0" on the caller's own object before the insert. The
            // object keeps that value afterwards.
            if (resultEntry.ECHash == null)
            {
                resultEntry.ECHash = "0";
            }
            try
            {
                using (instanceLock.Read())
                {
                    using (var context = resultsProvider.DbContext)
                    {
                        using (var uow = context.CreateUnitOfWork(readOnly: false))
                        {
                            // Compares exact runtime types, so a subclass of BackupResultEntry
                            // does not match this branch. It falls through to the warning branch
                            // instead.
                            if (typeof(BackupResultEntry) == resultEntry.GetType())
                            {
                                // The entry type and jobOperationType must agree. For example, a
                                // BackupResultEntry passed with JobOperationTypes.Restore throws
                                // here. The exception is logged and rethrown by the catch below,
                                // and nothing is saved.
                                if (jobOperationType != JobOperationTypes.Backup)
                                {
                                    throw new Exception("Invalid operation type.");
                                }
                                uow.Results.InsertBackupResultEntry((BackupResultEntry)resultEntry, scheduled, endpointId, entityId, backupLocation);
                            }
                            else if (typeof(RestoreResultEntry) == resultEntry.GetType() || typeof(FlrResultEntry) == resultEntry.GetType())
                            {
                                if (jobOperationType != JobOperationTypes.Restore)
                                {
                                    throw new Exception("Invalid operation type.");
                                }
                                uow.Results.InsertRestoreResultEntry((RestoreResultEntry)resultEntry, scheduled, endpointId, entityId, backupLocation);
                            }
                            else
                            {
                                // An unrecognised entry type is only warned about. No exception is
                                // raised, and SaveChanges below still runs with nothing inserted.
                                Logger.Warn(string.Format("Result entry type not found for job id: {0}", resultEntry.JobId), this);
                            }
                            uow.SaveChanges();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in AddResultEntry", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Gets the result from the database
        /// </summary> 
        public List<ResultEntry> GetAllResultEntries()
        {
            if (database == null)
            {
                Open();
            }

            // This empty list is returned only if the query below is skipped. Any failure is
            // rethrown, so in practice the caller gets the repository's list or an exception.
            List<ResultEntry> resultEntries = new List<ResultEntry>();

            try
            {
                using (instanceLock.Read())
                {
                    using (var context = resultsProvider.DbContext)
                    {
                        // Read-only units of work do not take the ResultsContext monitor. Commands
                        // they run get a transaction only if a writable unit of work is also open
                        // on that context.
                        using (var uow = context.CreateUnitOfWork(readOnly: true))
                        {
                            resultEntries = uow.Results.GetAllResultEntries();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in GetAllResults", ex, this);
                throw;
            }
            // Returns the list exactly as the repository built it.
            return resultEntries;
        }


        public List<OperationHistory> GetUnsyncedOperationHistory()
        {
            if (database == null)
            {
                Open();
            }

            // Replaced by the repository result on success. Failures are rethrown, so this empty
            // list is not returned on error.
            List<OperationHistory> operationHistoryList = new List<OperationHistory>();

            try
            {
                using (instanceLock.Read())
                {
                    using (var context = resultsProvider.DbContext)
                    {
                        using (var uow = context.CreateUnitOfWork(readOnly: true))
                        {
                            operationHistoryList = uow.Results.GetUnsyncedOperationHistory();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in GetUnsyncedOperationHistory.", ex, this);
                throw;
            }
            return operationHistoryList;
        }

        public List<ResultEntry> GetLatestResultEntries(int limit, JobOperationTypes jobOperationType)
        {
            if (database == null)
            {
                Open();
            }
            // This check runs after Open and outside the try. For example, limit 0 throws an
            // ArgumentException straight to the caller, with no log entry.
            if (limit <= 0)
            {
                throw new ArgumentException("Invalid argument limit");
            }

            List<ResultEntry> resultEntries = new List<ResultEntry>();

            try
            {
                using (instanceLock.Read())
                {
                    using (var context = resultsProvider.DbContext)
                    {
                        using (var uow = context.CreateUnitOfWork(readOnly: true))
                        {
                            // The requested count and operation type go to the repository
                            // unchanged.
                            resultEntries = uow.Results.GetLatestResultEntry(limit, jobOperationType);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Unlike GetAllResultEntries, the error is not rethrown. The caller gets the empty
                // list created above and cannot tell a failure from no matching entries.
                Logger.Error("Error in GetLatestResults", ex, this);
            }
            return resultEntries;
        }

        public List<ResultEntry> GetResultEntriesByDate(DateTime fromDate)
        {
            if (database == null)
            {
                Open();
            }

            List<ResultEntry> resultEntries = new List<ResultEntry>();

            try
            {
                using (instanceLock.Read())
                {
                    using (var context = resultsProvider.DbContext)
                    {
                        using (var uow = context.CreateUnitOfWork(readOnly: true))
                        {
                            // fromDate goes to the repository as given. How the boundary is
                            // treated is decided there.
                            resultEntries = uow.Results.GetResultEntriesByDate(fromDate);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures leave resultEntries as the empty list from above, and that list is
                // returned.
                Logger.Error("Error in GetResultEntriesByDate", ex, this);
            }
            return resultEntries;
        }

        /// <summary>
        /// Gets the result from the database given a jobId
        /// </summary> 
        public ResultEntry GetResultEntryByJobId(string jobId)
        {
            if (database == null)
            {
                Open();
            }

            ResultEntry resultEntry = null;

            try
            {
                using (instanceLock.Read())
                {
                    using (var context = resultsProvider.DbContext)
                    {
                        // Opens a writable unit of work even though it only reads. In
                        // ResultsContext this takes the list monitor, as the write methods do.
                        using (var uow = context.CreateUnitOfWork(readOnly: false))
                        {
                            resultEntry = uow.Results.GetResultEntryByJobId(jobId);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in GetResult", ex, this);
                // The internal static rethrowExceptions flag is read here only. While it is false,
                // a failure returns null, the same as a missing job id.
                if (rethrowExceptions)
                {
                    throw;
                }
            }
            return resultEntry;
        }

        /// <summary>
        /// Gets the latest scheduled backup from the database
        /// </summary> 
        public BackupResultEntry GetLatestScheduledBackup()
        {
            if (database == null)
            {
                Open();
            }

            BackupResultEntry resultEntry = null;

            try
            {
                using (instanceLock.Read())
                {
                    using (var context = resultsProvider.DbContext)
                    {
                        using (var uow = context.CreateUnitOfWork(readOnly: true))
                        {
                            // Note that the repository call used is GetLatestBackupResultEntry.
                            resultEntry = uow.Results.GetLatestBackupResultEntry();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in GetLatestScheduledBackup", ex, this);
            }
            // Null means either no entry was found or the query failed. The log is the only way to
            // tell them apart.
            return resultEntry;
        }


        public OperationHistory GetOperationHistoryByJobId(string jobId)
        {
            if (database == null)
            {
                Open();
            }

            OperationHistory operationHistory = null;

            try
            {
                using (instanceLock.Read())
                {
                    using (var context = resultsProvider.DbContext)
                    {
                        using (var uow = context.CreateUnitOfWork(readOnly: true))
                        {
                            // jobId is passed through without a null or empty check.
                            operationHistory = uow.Results.GetOperationHistoryByJobId(jobId);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in GetOperationHistoryByJobId", ex, this);
            }
            // Null covers both "no history for this job" and a logged failure.
            return operationHistory;
        }

        public OperationHistory GetLatestResult(string endpointId, JobOperationTypes jobOperationType)
        {
            if (database == null)
            {
                Open();
            }

            try
            {
                using (instanceLock.Read())
                {
                    using (var context = resultsProvider.DbContext)
                    {
                        using (var uow = context.CreateUnitOfWork(readOnly: true))
                        {
                            // Returns from inside the usings, so all three are disposed first. The
                            // null at the end of the method is reached only after a caught
                            // exception.
                            return uow.Results.GetLatestResult(endpointId, jobOperationType);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in GetLatestResult", ex, this);
            }
            // Reached only from the catch above.
            return null;
        }

        public OperationHistory GetLatestSuccessfulResult(string endpointId, JobOperationTypes jobOperationType)
        {
            if (database == null)
            {
                Open();
            }

            try
            {
                using (instanceLock.Read())
                {
                    using (var context = resultsProvider.DbContext)
                    {
                        using (var uow = context.CreateUnitOfWork(readOnly: true))
                        {
                            // Same shape as GetLatestResult. Only the repository call differs.
                            return uow.Results.GetLatestSuccessfulResult(endpointId, jobOperationType);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in GetLatestSuccessfulResult", ex, this);
            }
            return null;
        }

        public OperationHistoryPaged GetOperationHistoryPendingUsageSync()
        {
            if (database == null)
            {
                Open();
            }

            // A new, empty paged object is returned if the query throws, so callers never receive
            // null from this method.
            OperationHistoryPaged operationHistory = new OperationHistoryPaged();

            try
            {
                using (instanceLock.Read())
                {
                    using (var context = resultsProvider.DbContext)
                    {
                        using (var uow = context.CreateUnitOfWork(readOnly: true))
                        {
                            // Reads through a read-only unit of work, so no sync flags change
                            // here.
                            operationHistory = uow.Results.GetOperationHistoryPendingUsageSync();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are not rethrown. Callers see an empty page instead.
                Logger.Error("Error in GetOperationHistoryPendingUsageSync", ex, this, null);
            }
            return operationHistory;
        }

        public OperationHistoryPaged GetOperationHistory(JobOperationTypes jobOperationType, string endpointId, DateTime? fromDate, DateTime? toDate, List<ResultType> resultTypes, List<ColumnSorting> sortingColumns, int pageSize, int pageIndex)
        {
            if (database == null)
            {
                Open();
            }
            // Default result if the query fails. The filters, sorting and paging arguments are
            // passed to the repository unchanged.
            OperationHistoryPaged operationHistoryPaged = new OperationHistoryPaged();
            try
            {
                using (instanceLock.Read())
                {
                    using (var context = resultsProvider.DbContext)
                    {
                        using (var uow = context.CreateUnitOfWork(readOnly: true))
                        {
                            // The null dates, resultTypes and sortingColumns are handed on as they
                            // are. How null is treated is decided by the repository.
                            operationHistoryPaged = uow.Results.GetOperationHistory(jobOperationType, endpointId, fromDate, toDate, resultTypes, sortingColumns, pageSize, pageIndex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in GetOperationHistory", ex, this);
            }
            // Returns the repository page, or the empty default after a logged failure.
            return operationHistoryPaged;
        }


        public OperationHistoryPaged GetRetainedBackupVersions(int pageSize, int page)
        {
            if (database == null)
            {
                Open();
            }
            OperationHistoryPaged operationHistoryPaged = new OperationHistoryPaged();
            try
            {
                using (instanceLock.Read())
                {
                    using (var context = resultsProvider.DbContext)
                    {
                        using (var uow = context.CreateUnitOfWork(readOnly: true))
                        {
                            // pageSize and page go to the repository without range checks.
                            operationHistoryPaged = uow.Results.GetRetainedBackupVersions(pageSize, page);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in GetRetainedBackupVersions", ex, this);
            }
            return operationHistoryPaged;
        }

        public void UpdateSyncedResults(List<OperationHistory> operationHistoryList)
        {
            if (database == null)
            {
                Open();
            }
            try
            {
                using (instanceLock.Read())
                {
                    using (var context = resultsProvider.DbContext)
                    {
                        // The sync flags are updated and saved together. Failures are
                        // logged and not passed on.
                        using (var uow = context.CreateUnitOfWork(readOnly: false))
                        {
                            uow.Results.UpdateSyncedResults(operationHistoryList);
                            uow.SaveChanges();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The log text names UpdateResultsSyncedWithCmc, not this method's name.
                Logger.Error("Error in UpdateResultsSyncedWithCmc", ex, this);
            }
        }

        public void UpdateUsageSyncedResults(List<OperationHistory> operationHistoryList)
        {
            if (database == null)
            {
                Open();
            }
            try
            {
                using (instanceLock.Read())
                {
                    using (var context = resultsProvider.DbContext)
                    {
                        using (var uow = context.CreateUnitOfWork(readOnly: false))
                        {
                            // All updates share one unit of work and one SaveChanges. A failure
                            // anywhere is logged and rethrown.
                            uow.Results.UpdateUsageSyncedResults(operationHistoryList);
                            uow.SaveChanges();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in UpdateUsageSyncedResults", ex, this, null);
                // Unlike UpdateSyncedResults, failures here reach the caller.
                throw;
            }
        }

        public void UpdateDeletedResultEntriesByRetention(VersionsToDelete versionsToDelete)
        {
            try
            {
                // A null argument or no timestamps returns at once, before Open, so nothing is
                // logged or opened. A null TimeStamps collection makes Any throw, and that
                // exception is logged and rethrown by the outer catch.
                if (versionsToDelete == null || !versionsToDelete.TimeStamps.Any())
                {
                    return;
                }
                if (database == null)
                {
                    Open();
                }
                // Count is logged before any update. It is the number requested, not the number
                // that succeed.
                Logger.Info(string.Format("Found {0} result entries to delete.", versionsToDelete.TimeStamps.Count), this);
                Logger.Info("Deleting primary backup result entries", this);
                using (instanceLock.Read())
                {
                    using (var context = resultsProvider.DbContext)
                    {
                        using (var uow = context.CreateUnitOfWork(readOnly: false))
                        {
                            foreach (DateTime timeStamp in versionsToDelete.TimeStamps)
                            {
                                // Each timestamp gets its own try, so one failed update is logged
                                // and the loop goes on. For example, with three timestamps where
                                // the second fails, the first and third are still flagged and
                                // saved below.
                                try
                                {
                                    uow.Results.UpdateResultEntryIsDeletedColumn(timeStamp);
                                }
                                catch (Exception ex)
                                {
                                    Logger.Error(string.Format("Error when trying to set deleted flag for result entry for version {0}", timeStamp), ex, this);
                                }
                            }
                            // One save for all flags that were set without error. A failure here
                            // goes to the outer catch and is rethrown.
                            uow.SaveChanges();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in Update backup result entry to true", ex, this);
                throw;
            }
        }

        public void SetBackupResultStartFromScratch(UnavailableReason unavailableReason, string newKeyCheckValue, string newBackupLocation, string realmId) {
            // Open is inside the try here, so an open failure is logged by this method and then
            // rethrown.
            try
            {
                if (database == null)
                {
                    Open();
                }
                // Any other UnavailableReason matches no case and changes nothing, though Open has
                // already run.
                switch (unavailableReason)
                {
                    case UnavailableReason.EncryptionKeyChanged:
                    // A changed encryption key and a changed backup location take the same path,
                    // and both pass the new key check value and the new location.
                    case UnavailableReason.BackupLocationChanged:
                        using (instanceLock.Read())
                        {
                            using (var context = resultsProvider.DbContext)
                            {
                                using (var uow = context.CreateUnitOfWork(readOnly: false))
                                {
                                    // The three updates run in this order in one writable unit of
                                    // work. The call that sets entries available comes last, and
                                    // all three are saved together.
                                    uow.Results.SetBackupResultEncryptionUnavailable(newKeyCheckValue);
                                    uow.Results.SetBackupResultBackUpLocationUnavailable(newBackupLocation);
                                    uow.Results.SetBackupResultAvailable(newKeyCheckValue, newBackupLocation, realmId);
                                    uow.SaveChanges();
                                }
                            }
                        }
                        break;
                    // A realm mismatch marks entries realm-unavailable, then sets availability for
                    // the new key, location and realm, and saves both in one SaveChanges.
                    case UnavailableReason.RealmMismatch:
                        using (instanceLock.Read())
                        {
                            using (var context = resultsProvider.DbContext)
                            {
                                using (var uow = context.CreateUnitOfWork(readOnly: false))
                                {
                                    uow.Results.SetBackupResultBackUpRealmIdUnavailable();
                                    uow.Results.SetBackupResultAvailable(newKeyCheckValue, newBackupLocation, realmId);
                                    uow.SaveChanges();
                                }
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in set backup result start from scratch", ex, this);
                throw;
            }
        }

        public bool IsPrimaryBackupAvailable(Guid realmId)
        {
            // Stays false if the query throws. A failure is reported the same way as "not
            // available", apart from the log entry.
            bool primaryBackupAvailable = false;
            if (database == null)
            {
                Open();
            }
            try
            {
                using (instanceLock.Read())
                {
                    using (var context = resultsProvider.DbContext)
                    {
                        using (var uow = context.CreateUnitOfWork(readOnly: true)) 
                        {
                            primaryBackupAvailable = uow.Results.IsPrimaryBackupAvailable(realmId);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in IsPrimaryBackupAvailable", ex, this);
            }
            return primaryBackupAvailable;
        }

        /// <summary>
        /// Private and not called by the other methods shown. It returns the repository's version
        /// list, or an empty list after a logged failure.
        /// </summary>
        private List<int> GetDatabaseVersion()
        {
            if (database == null)
            {
                Open();
            }
            List<int> databaseVersions = new List<int>();

            try
            {
                using (instanceLock.Read())
                {
                    using (var context = resultsProvider.DbContext)
                    {
                        using (var uow = context.CreateUnitOfWork(readOnly: true))
                        {
                            databaseVersions = uow.Results.GetDatabaseVersion();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in GetDatabaseVersion", ex, this);
            }
            return databaseVersions;
        }

        #endregion

        #region IDisposable Support
        /// <summary>
        /// Guards Dispose(bool) so that repeated calls do nothing.
        /// </summary>
        private bool disposedValue = false;

        /// <summary>
        /// Runs in instanceLock's write scope. It clears only this instance's connection field. The
        /// static database and resultsProvider stay in place, so the data methods, which test
        /// database, still work after Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            using (instanceLock.Write())
            {
                if (!disposedValue)
                {
                    if (disposing)
                    {
                        // Only the reference is dropped. The shared ResultsProvider keeps the
                        // details it was built with.
                        connection = null;
                    }
                    // Set even when disposing is false, so a later call with either value does
                    // nothing.
                    disposedValue = true;
                }
            }
        }

        /// <summary>
        /// No finalizer calls Dispose(false). This is the only path that sets disposedValue.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
