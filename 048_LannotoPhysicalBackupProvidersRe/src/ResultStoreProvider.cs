/*
 * Keeps a store of backup, restore and offsite job results in a SQLite-backed database, shared
 * through a lazily created singleton. The first call that needs data goes through Open, which sets
 * up the static database, the results provider and any schema upgrades under one lock. Every
 * public operation then takes a DbContext from the shared results provider, runs one unit of work
 * against its Results repository and saves where it writes. Inserts, retention updates and the
 * start-from-scratch resets log and rethrow their errors, while most queries log and return an
 * empty or default value. Schema upgrades run inside the first open, stepping from the stored
 * version number toward version 3.
 */
namespace Lannoto.PhysicalBackup.Providers.ResultStore
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    using Contracts.Data;
    using Contracts.Interfaces;
    using Common;
    using Lannoto.Common.Database.SqliteManagement;
    using Contracts;
    using Lannoto.Common.Database.Contract.Interface;
    using Lannoto.Common.Tracing.Sources;
    using WindowsAgent.Providers.Common;
    using WindowsAgent.Providers.Common.Contracts.Data;
    using Lannoto.Common.Backup;
    using Interfaces;
    using Newtonsoft.Json;

    /// <summary>
    /// Singleton class to access backup results database.
    /// </summary>
    public class ResultStoreProvider : BaseComponent, IResultStore, IDisposable
    {
        /// <summary>
        /// Guards both the singleton creation in GetInstance and the whole of OpenConnection, so
        /// opening and creating the instance never interleave.
        /// </summary>
        private static readonly object instanceLock = new object();

        /// <summary>
        /// Shared by every instance of the class. It stays null until OpenConnection has finished,
        /// including upgrades, and every public method treats null as "open first".
        /// </summary>
        private static IDatabase database = null;

        /// <summary>
        /// Holds the instance handed out by GetInstance. The constructor is public too, so other
        /// instances can exist and still share the static database and results provider.
        /// </summary>
        private static ResultStoreProvider instance = null;

        /// <summary>
        /// Source of the DbContext used by every query and update here. It is built once, on the
        /// first successful open, and reset to null only when an open fails.
        /// </summary>
        private static ResultsProvider resultsProvider;

        /// <summary>
        /// Per-instance connection details. A non-null value tells OpenConnection that this
        /// instance has already opened, and Dispose clears it.
        /// </summary>
        protected Lannoto.Contracts.Data.Database.ConnectionStringDetails connection = null;

        #region public properties
        /// <summary>
        /// Left empty, it is filled from Paths.GetResultStorePath() on the first open. Set it
        /// before Open for the value to be used.
        /// </summary>
        public String DatabasePath { get; set; }
        #endregion

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ResultStoreProvider() : base("ResultStore")
        {
        }

        /// <summary>
        /// Access to the instance.
        /// </summary>
        /// <returns></returns>
        public static ResultStoreProvider GetInstance()
        {
            // The check runs before the lock so that calls after creation skip locking. The second
            // check inside the lock stops two threads that both saw null from each creating an
            // instance.
            if (null == instance)
            {
                lock (instanceLock)
                {
                    if (null == instance)
                    {
                        instance = new ResultStoreProvider();
                    }
                }
            }
            return instance;
        }

        /// <summary>
        /// All the lazy "open if needed" calls in this class go through this virtual method, so an
        /// override changes how every operation opens.
        /// </summary>
        public virtual void Open()
        {
            OpenConnection();
        }

        /// <summary>
        /// Open the database connection.
        /// </summary>
        private void OpenConnection()
        {
            // The lock is re-entrant for the same thread. The nested Open call made from
            // GetDatabaseVersion during the upgrade check therefore takes it again without
            // blocking.
            lock (instanceLock)
            {
                if (null == connection)
                {
                    // Both null and empty paths fall back to the default result store path.
                    if (string.IsNullOrEmpty(DatabasePath))
                    {
                        DatabasePath = Paths.GetResultStorePath();
                    }

                    try
                    {
                        connection = new Lannoto.Contracts.Data.Database.ConnectionStringDetails()
                        {
                            DataSource = DatabasePath,
                        };

                        // Reuses a database object that is already shared, if there is one. A new
                        // SqliteProvider is created only when none has been published.
                        var openedDatabase = database ?? new SqliteProvider();
                        // An existing provider is kept as it is. A second instance that opens
                        // after the first uses the first provider and its connection details.
                        if (null == resultsProvider)
                        {
                            resultsProvider = new ResultsProvider(openedDatabase, connection);
                        }

                        // Runs before the database is published. Every lazy-open check sees null
                        // until the upgrades have returned.
                        CheckForDatabaseUpgrades();

                        // The shared database is published only once the store is fully ready.
                        database = openedDatabase;
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn($"Failed to open connection. {ex}", this);

                        // Clearing all three fields sends the next call back through a full open
                        // and provider rebuild instead of reusing a half-built state.
                        database = null;
                        connection = null;
                        resultsProvider = null;

                        // The exception still reaches the caller, so an operation that triggered
                        // the open fails along with it.
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Picks one upgrade path from the highest stored version. For example, versions [1, 0]
        /// sort to [0, 1], so the latest is 1 and only the V2 step runs. [0] runs V1 and then V2,
        /// but stops at 2. V3 runs on a later open that finds 2. A version of 3 or above, or an
        /// empty list, leaves the schema untouched.
        /// </summary>
        private void CheckForDatabaseUpgrades()
        {
            List<int> databaseVersions = GetDatabaseVersion();
            // GetDatabaseVersion returns an empty list when its query fails, so a failed read
            // skips every upgrade rather than guessing a version.
            if (databaseVersions != null && databaseVersions.Count() > 0)
            {
                databaseVersions.Sort();
                var latestVsesion = databaseVersions[databaseVersions.Count - 1];
                if (latestVsesion == 0)
                {
                    //Upgrade to v1, then to v2 only if v1 succeeded
                    if (PerformDatabaseUpdateV1())
                    {
                        //Upgrade to v2
                        PerformDatabaseUpdateV2();
                    }
                }
                else if (latestVsesion == 1)
                {
                    //Upgrade to v2
                    PerformDatabaseUpdateV2();
                }
                else if (latestVsesion == 2)
                {
                    //Upgrade to v3
                    PerformDatabaseUpdateV3();
                }
            }
        }
        #region Public Methods

        /// <summary>
        /// Routes on the runtime type of the entry. The operation type must agree with it: a backup
        /// entry needs Backup and a restore entry needs Restore.
        /// </summary>
        public void AddResultEntry(ResultEntry resultEntry, bool scheduled, JobOperationTypes jobOperationType, LocationDetails backupLocation, UnavailableReason unavailableReason = UnavailableReason.NoReason)
        {
            if (null == database)
            {
                Open();
            }

            // A null ECHash is replaced with "0" on the caller's own object before insertion. The
            // caller sees the change after the call.
            if (resultEntry.ECHash == null)
            {
                resultEntry.ECHash = "0";
            }

            try
            {
                // Both the context and the unit of work are disposed at the end of each call.
                // Nothing is held open between operations.
                using (var dbcontext = resultsProvider.DbContext)
                {
                    using (var uow = dbcontext.CreateUnitOfWork(false))
                    {
                        // An exact type comparison, not "is", so a subclass of BackupResultEntry
                        // or RestoreResultEntry falls through to the warning branch.
                        if (typeof(BackupResultEntry) == resultEntry.GetType())
                        {
                            if (jobOperationType != JobOperationTypes.Backup)
                            {
                                // Thrown inside the try, so it is logged by the catch below and
                                // then rethrown to the caller.
                                throw new Exception("Invalid operation type.");
                            }
                            uow.Results.InsertBackupResultEntry((BackupResultEntry)resultEntry, scheduled, backupLocation, unavailableReason);
                        }
                        else if (typeof(RestoreResultEntry) == resultEntry.GetType())
                        {
                            if (jobOperationType != JobOperationTypes.Restore)
                            {
                                throw new Exception("Invalid operation type.");
                            }
                            uow.Results.InsertRestoreResultEntry((RestoreResultEntry)resultEntry, scheduled, backupLocation);
                        }
                        else
                        {
                            Logger.Warn($"Result entry type not found for job id: {resultEntry.JobId}", this);
                        }
                        // Called on the unknown-type path as well, where no insert has been
                        // queued.
                        uow.SaveChanges();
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
        /// Unlike AddResultEntry, this routes on jobOperationType, not on the entry's type.
        /// OffsiteCopy accepts any ResultEntry, while OffsiteRestore casts it to
        /// RestoreResultEntry. A cast failure is logged and rethrown like other errors.
        /// </summary>
        public void AddOffsiteEntry(ResultEntry resultEntry, bool scheduled, JobOperationTypes jobOperationType, OffsiteCopy offsiteCopy, string offsiteServerAddress, UnavailableReason unavailableReason = UnavailableReason.NoReason)
        {
            if (null == database)
            {
                Open();
            }

            if (resultEntry.ECHash == null)
            {
                resultEntry.ECHash = "0";
            }

            try
            {
                using (var dbcontext = resultsProvider.DbContext)
                {
                    using (var uow = dbcontext.CreateUnitOfWork(false))
                    {
                        //Offsite copy
                        if (jobOperationType == JobOperationTypes.OffsiteCopy)
                        {
                            // The offsite copy insert receives the unavailable reason, while the
                            // offsite restore insert below does not.
                            uow.Results.InsertOffsiteCopyResultEntry(resultEntry, scheduled, offsiteCopy, offsiteServerAddress, unavailableReason);
                        }
                        //Offsite restore
                        else if (jobOperationType == JobOperationTypes.OffsiteRestore)
                        {
                            uow.Results.InsertOffsiteRestoreResultEntry((RestoreResultEntry)resultEntry, scheduled, offsiteCopy, offsiteServerAddress);
                        }
                        else
                        {
                            Logger.Warn($"Result entry type not found for job id: {resultEntry.JobId}", this);
                        }
                        uow.SaveChanges();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in AddOffsiteEntry", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Get all results
        /// </summary>
        /// <returns></returns>
        public List<ResultEntry> GetAllResultEntries()
        {
            // The three lazy-open lines appear at the start of nearly every public method. An open
            // failure propagates before the try block, so it is not logged here a second time.
            if (null == database)
            {
                Open();
            }

            List<ResultEntry> result = new List<ResultEntry>();
            try
            {
                using (var dbcontext = resultsProvider.DbContext)
                {
                    // Queries pass true to CreateUnitOfWork, while inserts and updates pass false
                    // and call SaveChanges.
                    using (var uow = dbcontext.CreateUnitOfWork(true))
                    {
                        result = uow.Results.GetAllResultEntries();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in GetAllResults", ex, this);
                // Unlike most queries in this class, a failure here is rethrown rather than
                // answered with an empty list.
                throw;
            }
            return result;
        }

        /// <summary>
        /// Get latest results by limit
        /// </summary>
        /// <param name="limit"></param>
        /// <returns></returns>
        public List<ResultEntry> GetLatestResultEntries(int limit, JobOperationTypes jobOperationType)
        {
            if (null == database)
            {
                Open();
            }

            // Checked after opening and outside the try. A limit of 0 or below throws
            // ArgumentException straight to the caller without being logged.
            if (limit <= 0)
            {
                throw new ArgumentException("Invalid argument limit");
            }

            List<ResultEntry> result = new List<ResultEntry>();
            try
            {
                using (var dbcontext = resultsProvider.DbContext)
                {
                    using (var uow = dbcontext.CreateUnitOfWork(true))
                    {
                        result = uow.Results.GetLatestResultEntry(limit, jobOperationType);
                    }
                }
            }
            catch (Exception ex)
            {
                // Query errors are swallowed here. The caller gets the empty list created above
                // and cannot tell a failure from no results.
                Logger.Error("Error in GetLatestResults", ex, this);
            }
            return result;
        }

        /// <summary>
        /// Get all results based on a start date
        /// </summary>
        /// <param name="fromDate"></param>
        /// <returns></returns>
        public List<ResultEntry> GetResultEntriesByDate(DateTime fromDate)
        {
            if (null == database)
            {
                Open();
            }

            List<ResultEntry> result = new List<ResultEntry>();
            try
            {
                using (var dbcontext = resultsProvider.DbContext)
                {
                    using (var uow = dbcontext.CreateUnitOfWork(true))
                    {
                        result = uow.Results.GetResultEntriesByDate(fromDate);
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the empty list from above is returned after logging.
                Logger.Error("Error in GetResultEntriesByDate", ex, this);
            }
            return result;
        }

        /// <summary>
        /// Get the result for a job
        /// </summary>
        /// <param name="jobId"></param>
        /// <returns></returns>
        public ResultEntry GetResultEntryByJobId(string jobId)
        {
            if (null == database)
            {
                Open();
            }

            ResultEntry result = null;
            try
            {
                using (var dbcontext = resultsProvider.DbContext)
                {
                    // This query passes false to CreateUnitOfWork but never calls SaveChanges. On
                    // error, null is returned after logging, the same as for a missing job.
                    using (var uow = dbcontext.CreateUnitOfWork(false))
                    {
                        result = uow.Results.GetResultEntryByJobId(jobId);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in GetResult", ex, this);
            }
            return result;
        }

        /// <summary>
        /// Get the time of the last scheduled backup time.
        /// </summary>
        /// <returns></returns>
        public BackupResultEntry GetLatestScheduledBackup()
        {
            if (null == database)
            {
                Open();
            }

            BackupResultEntry result = null;
            try
            {
                using (var dbcontext = resultsProvider.DbContext)
                {
                    using (var uow = dbcontext.CreateUnitOfWork(true))
                    {
                        // Null comes back both when there is no matching entry and when the query
                        // throws.
                        result = uow.Results.GetLatestBackupResultEntry();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in GetLatestScheduledBackup", ex, this);
            }
            return result;
        }

        /// <summary>
        /// Get the time of the last scheduled offsite copy time.
        /// </summary>
        /// <returns></returns>
        public ResultEntry GetLatestScheduledOffsiteCopy()
        {
            if (null == database)
            {
                Open();
            }

            ResultEntry result = null;
            try
            {
                using (var dbcontext = resultsProvider.DbContext)
                {
                    using (var uow = dbcontext.CreateUnitOfWork(true))
                    {
                        // The value is typed as a plain ResultEntry, unlike the backup variant
                        // above.
                        result = uow.Results.GetLatestOffsiteCopyResultEntry();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in GetLatestScheduledOffsiteBackup", ex, this);
            }
            return result;
        }

        /// <summary>
        /// Get the operation results paged
        /// </summary>
        /// <param name="jobOperationType"></param>
        /// <param name="fromDate"></param>
        /// <param name="toDate"></param>
        /// <param name="resultTypes"></param>
        /// <param name="sortingColumns"></param>
        /// <param name="pageSize"></param>
        /// <param name="pageIndex"></param>
        /// <returns></returns>
        public OperationHistoryPaged GetOperationHistory(JobOperationTypes jobOperationType, DateTime? fromDate, DateTime? toDate, List<ResultType> resultTypes, List<ColumnSorting> sortingColumns, Int32 pageSize, Int32 pageIndex)
        {
            if (null == database)
            {
                Open();
            }

            // The freshly constructed page object is what the caller receives if the repository
            // query throws.
            OperationHistoryPaged result = new OperationHistoryPaged();
            try
            {
                using (var dbcontext = resultsProvider.DbContext)
                {
                    using (var uow = dbcontext.CreateUnitOfWork(true))
                    {
                        // Paging, date filtering, result-type filtering and sorting are all left
                        // to the repository. Arguments are passed through without checks.
                        result = uow.Results.GetOperationHistory(jobOperationType, fromDate, toDate, resultTypes, sortingColumns, pageSize, pageIndex);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in GetOperationHistory", ex, this);
            }
            return result;
        }

        /// <summary>
        /// Get the retained backups paged
        /// </summary>
        /// <param name="pageSize"></param>
        /// <param name="page"></param>
        /// <returns></returns>
        public OperationHistoryPaged GetRetainedBackupVersions(int pageSize, int page)
        {
            if (null == database)
            {
                Open();
            }

            OperationHistoryPaged result = new OperationHistoryPaged();
            try
            {
                using (var dbcontext = resultsProvider.DbContext)
                {
                    using (var uow = dbcontext.CreateUnitOfWork(true))
                    {
                        // No bounds check on pageSize or page is made here. Whatever the
                        // repository does with them decides the result.
                        result = uow.Results.GetRetainedBackupVersions(pageSize, page);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in GetRetainedBackupVersions", ex, this);
            }
            return result;
        }

        /// <summary>
        /// Get the retained offsite copies paged
        /// </summary>
        /// <param name="pageSize"></param>
        /// <param name="page"></param>
        /// <returns></returns>
        public OperationHistoryPaged GetRetainedOffsiteVersions(int pageSize, int page)
        {
            if (null == database)
            {
                Open();
            }

            OperationHistoryPaged result = new OperationHistoryPaged();
            try
            {
                using (var dbcontext = resultsProvider.DbContext)
                {
                    using (var uow = dbcontext.CreateUnitOfWork(true))
                    {
                        // Same pattern as the backup variant, but reading the offsite retained
                        // versions.
                        result = uow.Results.GetRetainedOffsiteVersions(pageSize, page);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in GetRetainedOffsiteVersions", ex, this);
            }
            return result;
        }

        /// <summary>
        /// Update result entries as synced
        /// </summary>
        /// <param name="operationHistoryList"></param>
        public void UpdateResultsSyncedWithCmc(List<OperationHistory> operationHistoryList)
        {
            if (null == database)
            {
                Open();
            }

            try
            {
                using (var dbcontext = resultsProvider.DbContext)
                {
                    // Like the other writes, this update runs in a writable unit of work and is
                    // saved. Any failure is only logged.
                    using (var uow = dbcontext.CreateUnitOfWork(false))
                    {
                        // The whole list is handed to the repository in one call, and one
                        // SaveChanges commits it.
                        uow.Results.UpdateResultsSyncedWithCmc(operationHistoryList);
                        uow.SaveChanges();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in UpdateResultsSyncedWithCmc", ex, this);
            }
        }

        /// <summary>
        /// Update off site copy result entries as deleted if they no longer exist on the AOS
        /// </summary>
        /// <param name="availableOffsiteAosEntries"></param>
        public void UpdateDeletedOffsiteCopyResultEntries(List<AosVersionDetails> availableOffsiteAosEntries)
        {
            // This method uses resultsProvider directly with no lazy Open call, so it relies on an
            // earlier operation having opened the store.
            try
            {
                #region Database retrieval
                List<AosVersionDetails> notDeletedOffsiteResultEntries = null;
                try
                {
                    using (var dbcontext = resultsProvider.DbContext)
                    {
                        using (var uow = dbcontext.CreateUnitOfWork(true))
                        {
                            // Loads the offsite entries not yet flagged as deleted. If this read
                            // fails, the list stays null and nothing is flagged on this run.
                            notDeletedOffsiteResultEntries = uow.Results.GetAllAvailableOffsiteCopyResultEntries();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("Error in GetAllAvailableOffsiteCopyResultEntries", ex, this);
                }
                #endregion

                if (notDeletedOffsiteResultEntries != null && notDeletedOffsiteResultEntries.Count() > 0)
                {
                    #region Matching up
                    List<AosVersionDetails> entriesToSetDeleted = new List<AosVersionDetails>();

                    foreach (AosVersionDetails entry in notDeletedOffsiteResultEntries)
                    {
                        // An entry survives only if the given list has one with the same
                        // VersionTimestamp and the same KeyCheckValue. For example, stored (t1,k)
                        // and (t2,k) against available [(t1,k)] flags only t2. A null available
                        // list makes Any throw, and the outer catch logs it.
                        if (!availableOffsiteAosEntries.Any(x => x.VersionTimestamp == entry.VersionTimestamp && x.KeyCheckValue == entry.KeyCheckValue))
                        {
                            entriesToSetDeleted.Add(entry);
                        }
                    }
                    #endregion

                    // Skipping the update block when nothing is flagged avoids opening a writable
                    // unit of work with no work in it.
                    if (entriesToSetDeleted != null && entriesToSetDeleted.Count() > 0)
                    {
                        #region update results entries
                        Logger.Info($"Found {entriesToSetDeleted.Count()} Off site copy result entries to delete.", this);
                        using (var dbcontext = resultsProvider.DbContext)
                        {
                            using (var uow = dbcontext.CreateUnitOfWork(false))
                            {
                                foreach (var result in entriesToSetDeleted)
                                {
                                    try
                                    {
                                        // A failure on one entry is logged and the loop moves on.
                                        // All entries that succeeded are still committed by the
                                        // single SaveChanges after the loop.
                                        uow.Results.UpdateOffsiteResultEntryIsDeletedColumn(result);
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Error($"Error when trying to set deleted flag for result entry for version {result}", ex, this);
                                    }
                                }
                                uow.SaveChanges();
                            }
                        }
                        #endregion
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors anywhere in this method end here and are only logged. The caller never
                // sees an exception.
                Logger.Error("Error in UpdateDeletedOffsiteCopyResultEntries", ex, this);
            }
        }

        /// <summary>
        /// Update backup result entries as deleted by retention
        /// </summary>
        /// <param name="versionsToDelete"></param>
        public void UpdateDeletedResultEntriesByRetention(VersionsToDelete versionsToDelete)
        {
            try
            {
                #region check params
                // Returns before any database work, including the lazy open, when there is nothing
                // to flag.
                if (versionsToDelete == null || !versionsToDelete.TimeStamps.Any())
                {
                    return;
                }

                #endregion

                if (null == database)
                {
                    Open();
                }

                Logger.Info($"Found {versionsToDelete.TimeStamps.Count()} result entries to delete.", this);
                Logger.Info("Deleteing primary backup result entries", this);

                #region update results entries
                using (var dbcontext = resultsProvider.DbContext)
                {
                    using (var uow = dbcontext.CreateUnitOfWork(false))
                    {
                        foreach (var result in versionsToDelete.TimeStamps)
                        {
                            try
                            {
                                // Each timestamp is flagged on its own, and a failed one is logged
                                // and skipped. The rest are saved together by the SaveChanges
                                // after the loop.
                                uow.Results.UpdateResultEntryIsDeletedColumn(result);
                            }
                            catch (Exception ex)
                            {
                                Logger.Error($"Error when trying to set deleted flag for result entry for version {result}", ex, this);
                            }
                        }
                        uow.SaveChanges();
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                Logger.Error($"Error in Update backup result entry to true", ex, this);
                // Errors outside the per-timestamp try, such as opening or the final save, are
                // logged and rethrown.
                throw;
            }
        }

        /// <summary>
        /// Reacts to a reason the backup location can no longer be used. For each reason handled,
        /// it writes the unavailable markings and then the available state with the new values, all
        /// in one saved unit of work.
        /// </summary>
        public void SetBackupResultStartFromScratch(UnavailableReason unavailableReason, string newKeyCheckValue, string newBackupLocation, string realmId)
        {
            try
            {
                #region check the database is open
                if (null == database)
                {
                    Open();
                }
                #endregion

                // Only the three reasons with case labels do anything. NoReason or any other value
                // falls through the switch and writes nothing.
                switch (unavailableReason)
                {
                    case UnavailableReason.BackupRealmIdUnavailable:
                        using (var dbcontext = resultsProvider.DbContext)
                        {
                            using (var uow = dbcontext.CreateUnitOfWork(false))
                            {
                                uow.Results.SetBackupResultBackUpRealmIdUnavailable();
                                // Runs after the realm marking in the same unit of work. Both
                                // changes are committed or lost together by the one SaveChanges.
                                uow.Results.SetBackupResultAvailable(newKeyCheckValue, newBackupLocation, realmId);
                                uow.SaveChanges();
                            }
                        }
                        break;
                    case UnavailableReason.BackupLocationUnavailable:
                    // The location and encryption reasons share one branch, so either reason
                    // writes both the encryption and the location markings.
                    case UnavailableReason.BackupEncryptionUnavailable:
                        using (var dbcontext = resultsProvider.DbContext)
                        {
                            using (var uow = dbcontext.CreateUnitOfWork(false))
                            {
                                uow.Results.SetBackupResultEncryptionUnavailable(newKeyCheckValue);
                                uow.Results.SetBackupResultBackUpLocationUnavailable(newBackupLocation);
                                // SetBackupResultAvailable comes last in both branches, after the
                                // marking calls it follows.
                                uow.Results.SetBackupResultAvailable(newKeyCheckValue, newBackupLocation, realmId);
                                uow.SaveChanges();
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error in set backup result start from scratch", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Same shape as SetBackupResultStartFromScratch, for the offsite result entries.
        /// </summary>
        public void SetAosResultStartFromScratch(UnavailableReason unavailableReason, string newKeyCheckValue, string newBackupLocationWithUsername)
        {
            try
            {
                #region check the database is open
                if (null == database)
                {
                    Open();
                }
                #endregion

                switch (unavailableReason)
                {
                    case UnavailableReason.BackupRealmIdUnavailable:
                        using (var dbcontext = resultsProvider.DbContext)
                        {
                            using (var uow = dbcontext.CreateUnitOfWork(false))
                            {
                                // This branch writes only the realm marking. It has no
                                // SetAosResultAvailable call, unlike the location and encryption
                                // branch below.
                                uow.Results.SetAosResultBackUpRealmIdUnavailable(newBackupLocationWithUsername);
                                uow.SaveChanges();
                            }
                        }
                        break;
                    case UnavailableReason.BackupLocationUnavailable:
                    case UnavailableReason.BackupEncryptionUnavailable:
                        using (var dbcontext = resultsProvider.DbContext)
                        {
                            using (var uow = dbcontext.CreateUnitOfWork(false))
                            {
                                uow.Results.SetAosResultEncryptionUnavailable(newKeyCheckValue);
                                uow.Results.SetAosResultBackUpLocationUnavailable(newBackupLocationWithUsername);
                                // Takes the combined location-with-username string for both the
                                // location marking and the available state.
                                uow.Results.SetAosResultAvailable(newKeyCheckValue, newBackupLocationWithUsername);
                                uow.SaveChanges();
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error in set Aos result start from scratch", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Check if local a primary backup exists before operations that need them
        /// </summary>
        /// <param name="realmId"></param>
        /// <returns></returns>
        public bool IsPrimaryBackupAvailable(Guid realmId)
        {
            // False is the answer both when no primary backup is found and when the query throws,
            // since the catch only logs.
            bool result = false;
            if (null == database)
            {
                Open();
            }
            try
            {
                using (var dbcontext = resultsProvider.DbContext)
                {
                    using (var uow = dbcontext.CreateUnitOfWork(true))
                    {
                        result = uow.Results.IsPrimaryBackupAvailable(realmId);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in IsPrimaryBackupAvailable", ex, this);
            }
            return result;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Gets the version of the database 
        /// </summary>
        /// <returns></returns>
        private List<int> GetDatabaseVersion()
        {
            // Calling Open from here during OpenConnection does not recurse, because the
            // connection has already been set by the time the upgrade check asks for the
            // version.
            if (null == database)
            {
                Open();
            }

            // An empty list is what the caller receives on failure, which CheckForDatabaseUpgrades
            // reads as "nothing to upgrade".
            List<int> result = new List<int>();
            try
            {
                using (var dbcontext = resultsProvider.DbContext)
                {
                    using (var uow = dbcontext.CreateUnitOfWork(true))
                    {
                        result = uow.Results.GetDatabaseVersion();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in GetDatabaseVersion", ex, this);
            }
            return result;
        }

        /// <summary>
        /// Perform first database upgrade
        /// </summary>
        /// <returns></returns>
        private bool PerformDatabaseUpdateV1()
        {
            bool result = false;

            try
            {
                #region Backup current result store file
                // Copies the result store file to a sibling named with "_Old" appended before any
                // record is migrated. If the copy throws, the migration is skipped and false is
                // returned.
                Utilities.CopyFile(Paths.GetResultStorePath(), Path.Combine($"{Paths.GetResultStorePath()}_Old"));
                #endregion

                #region Retrieve all results from the old table
                // Reads and deserializes the old JSON rows. Rows that cannot be deserialized are
                // already dropped and logged inside that method.
                var allResultsOldTable = GetAllResultsFromResultData();
                #endregion

                #region Insert results in the new table
                // Each record gets its own context and unit of work. One bad record is logged and
                // skipped, and records already saved stay saved.
                foreach (var oldResult in allResultsOldTable)
                {
                    try
                    {
                        using (var dbcontext = resultsProvider.DbContext)
                        {
                            using (var uow = dbcontext.CreateUnitOfWork(false))
                            {
                                bool resultUpdateSuccess = false;
                                // Dispatch uses the exact runtime type that
                                // GetAllResultsFromResultData deserialized. The first tuple value
                                // is passed through unchanged to the repository update.
                                if (typeof(BackupResultEntry) == oldResult.Item2.GetType())
                                {
                                    resultUpdateSuccess = uow.Results.UpdateBackupResultEntry((BackupResultEntry)oldResult.Item2, oldResult.Item1);
                                }
                                else if (typeof(RestoreResultEntry) == oldResult.Item2.GetType())
                                {
                                    resultUpdateSuccess = uow.Results.UpdateRestoreResultEntry((RestoreResultEntry)oldResult.Item2, oldResult.Item1);
                                }

                                // A false return from the repository is only warned about, and
                                // SaveChanges is still called for that record.
                                if (!resultUpdateSuccess)
                                {
                                    Logger.Warn($"Could not migrate record with job id: {oldResult.Item2.JobId}", this);
                                }
                                uow.SaveChanges();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Error when trying to migrate result entry with job id: {oldResult.Item2.JobId}", ex, this);
                    }
                }
                #endregion

                #region Insert database version entry
                using (var dbcontext = resultsProvider.DbContext)
                {
                    using (var uow = dbcontext.CreateUnitOfWork(false))
                    {
                        // Version 1 is recorded even if individual records failed to migrate. Only
                        // a failure of the file copy, the old-table read or this insert leaves the
                        // version unset and returns false.
                        uow.Results.InsertVersion(1);
                        uow.SaveChanges();
                    }
                }
                #endregion

                result = true;
            }
            catch (Exception ex)
            {
                Logger.Error("Error in PerformDatabaseUpdate", ex, this);
            }
            return result;
        }

        /// <summary>
        /// Perform second database upgrade
        /// </summary>
        /// <returns></returns>
        private bool PerformDatabaseUpdateV2()
        {
            bool result = false;

            try
            {
                // The inner try keeps a failed column update from stopping the version insert.
                // Version 2 is recorded either way.
                try
                {
                    #region Update result entries table
                    using (var dbcontext = resultsProvider.DbContext)
                    {
                        using (var uow = dbcontext.CreateUnitOfWork(false))
                        {
                            if (!uow.Results.UpdateResultEntriesIsDeletedColumn())
                            {
                                Logger.Warn($"Could not set value for ", this);
                            }
                            uow.SaveChanges();
                        }
                    }
                    #endregion
                }
                catch (Exception ex)
                {
                    Logger.Error("Error when trying to update column isDeleted", ex, this);
                }

                #region Insert database version entry
                using (var dbcontext = resultsProvider.DbContext)
                {
                    using (var uow = dbcontext.CreateUnitOfWork(false))
                    {
                        uow.Results.InsertVersion(2);
                        uow.SaveChanges();
                    }
                }
                #endregion

                // Reached only when the version 2 insert and save succeed. A throw from them is
                // logged and returns false.
                result = true;
            }
            catch (Exception ex)
            {
                Logger.Error("Error in PerformDatabaseUpdate", ex, this);
            }
            return result;
        }

        /// <summary>
        /// Perform third database upgrade
        /// </summary>
        /// <returns></returns>
        private bool PerformDatabaseUpdateV3()
        {
            Logger.Info($"Upgrading to version 3...", this);

            try
            {
                #region Update result entries table
                using (var dbcontext = resultsProvider.DbContext)
                {
                    using (var uow = dbcontext.CreateUnitOfWork(false))
                    {
                        // Latest backup.

                        var latestScheduledBackup = uow.Results.GetLatestResultEntry(1, JobOperationTypes.Backup);
                        // With no backup entries, the address rewrite is skipped and only the
                        // version is recorded.
                        if (latestScheduledBackup.Count > 0)
                        {
                            Logger.Info($"Latest backup entry returned...", this);
                            // The newest backup entry is cast to BackupResultEntry. Only its
                            // ServerAddress is looked at for the rewrite.
                            BackupResultEntry backup = (BackupResultEntry)latestScheduledBackup[0];
                            Logger.Info($"Attempting upgrade on {backup.ServerAddress}...", this);

                            // Network paths are left as they are
                            if (backup.ServerAddress.IndexOf(@"\") != 0)
                            {
                                // Support for drive letter changes will begin from this point, moving backups server address from not volume serial number notation. 

                                // Get root path volume serial number
                                var root = Path.GetPathRoot(backup.ServerAddress);

                                Logger.Info($"Getting volume serial number for {root}...", this);

                                // The false argument's meaning is defined by
                                // Utilities.GetSingleDrive. A null result means no drive was found
                                // for the root.
                                LogicalDrive drive = Utilities.GetSingleDrive(root, false);

                                if (drive != null)
                                {
                                    Logger.Info($"Volume serial number {drive.VolumeSerialNumber} found for {root}.", this);

                                    // Example: "D:\Backups\Host" has the root "D:\", which leaves
                                    // "Backups\Host". With the drive's serial S, the new address
                                    // below is "S\Backups\Host". Replace removes every occurrence
                                    // of the root text, not just the leading one.
                                    string restOfBackupPath = backup.ServerAddress.Replace(root, "");

                                    var newServerAddress = drive.VolumeSerialNumber + @"\" + restOfBackupPath;

                                    uow.Results.ReplaceBackupLocation(backup.ServerAddress, newServerAddress);
                                }
                                else
                                {
                                    // Without a serial the address keeps its drive-letter form,
                                    // yet version 3 is still recorded below. The rewrite is not
                                    // tried again on later opens.
                                    Logger.Warn($"Volume serial number not found for {root}.", this);
                                }
                            }
                        }

                        // Update version
                        uow.Results.InsertVersion(3);
                        // The address replacement and the version insert share this one
                        // SaveChanges, so they commit together or not at all.
                        uow.SaveChanges();

                        Logger.Info($"Upgraded to version 3.", this);
                    }
                }
                #endregion

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Error in PerformDatabaseUpdateV3", ex, this);
            }

            return false;
        }

        /// <summary>
        /// Gets all results from the result data table 
        /// </summary>
        /// <returns></returns>
        private List<(bool, ResultEntry)> GetAllResultsFromResultData()
        {
            List<(bool, string, JobOperationTypes)> allJsonResultStrings = new List<(bool, string, JobOperationTypes)>();

            List<(bool, ResultEntry)> results = new List<(bool, ResultEntry)>();

            #region Retrieve all results from the old table
            using (var dbcontext = resultsProvider.DbContext)
            {
                using (var uow = dbcontext.CreateUnitOfWork(false))
                {
                    // Each tuple holds a flag carried through to the migration, the JSON text and
                    // the operation type that selects the target class.
                    allJsonResultStrings = uow.Results.GetFromResultData();
                }
            }
            #endregion

            #region Transform retrieved results to objects
            PropertyIgnoreSerializerContractResolver jsonResolver = new PropertyIgnoreSerializerContractResolver();
            // Leaves the Exception property out when reading the stored JSON, so any exception
            // data in the old rows is not deserialized.
            jsonResolver.IgnoreProperty(typeof(ResultEntry), "Exception");

            var jsonSettings = new JsonSerializerSettings()
            {
                ContractResolver = jsonResolver
            };

            foreach (var resultItem in allJsonResultStrings)
            {
                try
                {
                    ResultEntry resultObject = new ResultEntry();
                    // Only Backup maps to BackupResultEntry. Every other operation type, offsite
                    // ones included, is deserialized as RestoreResultEntry.
                    if (resultItem.Item3 == JobOperationTypes.Backup)
                    {
                        resultObject = JsonConvert.DeserializeObject<BackupResultEntry>(resultItem.Item2, jsonSettings);
                    }
                    else
                    {
                        resultObject = JsonConvert.DeserializeObject<RestoreResultEntry>(resultItem.Item2, jsonSettings);
                    }

                    // The ResultEntry constructed above is always replaced by the deserialized
                    // object before being added.
                    results.Add((resultItem.Item1, resultObject));
                }
                catch (Exception ex)
                {
                    // A row that fails to deserialize is logged with its tuple text and left out.
                    // The other rows are still returned.
                    Logger.Error("ResultEntry", $"{resultItem}, ", ex, this);
                }
            }
            #endregion

            return results;
        }
        #endregion

        #region IDisposable Support

        /// <summary>
        /// Makes repeated Dispose calls do nothing after the first.
        /// </summary>
        private bool disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Only this instance's connection details are cleared. The static database,
                    // results provider and singleton stay as they are, and a later Open on this
                    // instance would rebuild the connection details.
                    connection = null;
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // No finalizer exists, so this path always passes true.
            Dispose(true);
        }
        #endregion
    }
}
