/*
 * Stores job results in the result store's tables and queries them back through a query-builder
 * abstraction, opening and disposing one command for each statement. Insert methods build a
 * column-to-value dictionary, and Insert turns it into an insert command. Read methods pass a
 * filter lambda to Select or SelectPaged, which add the select and from parts, apply the filter's
 * where, order and limit clauses, then map each row with PopulateResultEntry or
 * PopulateOperationHistory. Backup and restore entries also write their operating volumes into a
 * volumes table plus a link table keyed by JobId, and SelectResultEntries reads those links back.
 * The update methods change only the Synced and UsageSynced flags or the UnavailableReason of
 * backup rows, and times pass through ToStored and FromStored in both directions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Lannoto.Common.Database.Builder.Extensions;
using Lannoto.Common.Database.Contract;
using Lannoto.Common.Database.Contract.Clauses;
using Lannoto.Common.Database.Contract.Enums;
using Lannoto.Common.Database.Contract.Interface;
using Lannoto.Contracts.Data.Database;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Providers.ResultStore.Interfaces;
using Lannoto.Store.Contracts;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using Newtonsoft.Json;
using Schema = Lannoto.EndPointBackup.Providers.ResultStore.Helpers.Schema;

namespace Lannoto.EndPointBackup.Providers.ResultStore.Repositories
{
    /// <summary>
    /// The result store's table of job results, one row per job. Times are stored as
    /// DateTime.ToBinary of the UTC value, so stored values sort by time. Failed and aborted
    /// backups never count as versions.
    /// </summary>
    public class Results : Repository<IResultStoreUow>, IResults
    {
        /// <summary>
        /// The context creates each command, and the database supplies a query builder bound to
        /// that command; every method below uses this pair.
        /// </summary>
        public Results(IBaseContext<IResultStoreUow> context, IDatabase database, IRepositoryProvider<IResultStoreUow> repositoryProvider)
            : base(context, database, repositoryProvider)
        {
        }

        #region AllJobTypes

        /// <summary>
        /// Unlike GeneralValues, this takes Synced, UnavailableReason and GroupLabel from the
        /// caller, and it always resets UsageSynced to false. A null endpoint or entity is stored
        /// as empty text so that Latest's lookup with an empty id matches it. ResetDetails is
        /// written as JSON, which PopulateOperationHistory parses back. No operating volumes or
        /// exception text are written here.
        /// </summary>
        public void InsertOperationHistory(OperationHistory operationHistory)
        {
            Insert(new Dictionary<FieldProperty, object>
            {
                { Schema.Results.TimeStamp, operationHistory.OperationTimeStamp },
                { Schema.Results.OperationType, operationHistory.JobOperationType },
                { Schema.Results.Scheduled, operationHistory.Scheduled },
                { Schema.Results.JobId, operationHistory.JobId },
                { Schema.Results.EndpointId, operationHistory.EndpointId ?? string.Empty },
                { Schema.Results.EntityId, operationHistory.EntityId ?? string.Empty },
                { Schema.Results.Result, operationHistory.ResultType },
                { Schema.Results.RealmId, operationHistory.RealmId },
                { Schema.Results.OperationTimeStamp, ToStored(operationHistory.OperationTimeStamp) },
                { Schema.Results.VersionTimeStamp, ToStored(operationHistory.BackupVersion) },
                { Schema.Results.Duration, operationHistory.Duration },
                { Schema.Results.DbErrorText, operationHistory.DbErrorText },
                { Schema.Results.ExtendedErrors, Serialize(operationHistory.Warnings) },
                { Schema.Results.ChangedBytes, operationHistory.ChangedBytes },
                { Schema.Results.OriginalSize, operationHistory.OriginalSize },
                { Schema.Results.CompressedSize, operationHistory.CompressedSize },
                { Schema.Results.MachineName, operationHistory.MachineName },
                { Schema.Results.StartFromScratchDetected, operationHistory.StartFromScratchRequired },
                { Schema.Results.StartFromScratchReason, operationHistory.ResetDetails == null ? null : JsonConvert.SerializeObject(operationHistory.ResetDetails) },
                { Schema.Results.RestoreTypes, operationHistory.RestoreType },
                { Schema.Results.RestorePath, operationHistory.RestorePath },
                { Schema.Results.BackupLocation, operationHistory.BackupLocation },
                { Schema.Results.Synced, operationHistory.Synced },
                { Schema.Results.UsageSynced, false },
                { Schema.Results.UnvailableReason, operationHistory.UnavailableReason },
                { Schema.Results.KCV, operationHistory.KCV ?? "0" },
                { Schema.Results.GroupLabel, operationHistory.GroupLabel }
            });
        }

        public void InsertBackupResultEntry(BackupResultEntry backupResultEntry, bool scheduled, string endpointId, string entityId, BaseLocation backupLocation)
        {
            // Dictionary.Add throws on a column GeneralValues already set. OsVersion and
            // StartFromScratchDetected are not among those columns, while StartFromScratchReason
            // is.
            var values = GeneralValues(backupResultEntry, JobOperationTypes.Backup, scheduled, endpointId, entityId, backupLocation);
            values.Add(Schema.Results.OsVersion, backupResultEntry.OsVersion);
            values.Add(Schema.Results.StartFromScratchDetected, backupResultEntry.StartFromScratchDetected);
            Insert(values);
            // The volume links are written after the result row and reference it by JobId.
            InsertOperatingVolumes(backupResultEntry);
        }

        public void InsertRestoreResultEntry(RestoreResultEntry restoreResultEntry, bool scheduled, string endpointId, string entityId, BaseLocation backupLocation)
        {
            // RestoreTypes and RestorePath are not set by GeneralValues, so adding them cannot
            // collide.
            var values = GeneralValues(restoreResultEntry, JobOperationTypes.Restore, scheduled, endpointId, entityId, backupLocation);
            values.Add(Schema.Results.RestoreTypes, restoreResultEntry.RestoreType);
            values.Add(Schema.Results.RestorePath, restoreResultEntry.RestorePath);
            Insert(values);
            InsertOperatingVolumes(restoreResultEntry);
        }

        public List<ResultEntry> GetAllResultEntries()
        {
            // An empty filter selects every row, in whatever order the database returns them. Each
            // entry then costs one extra query for its volumes.
            return SelectResultEntries(queryBuilder => { });
        }

        /// <summary>
        /// The newest entries first; JobOperationTypes.None gives every type.
        /// </summary>
        public List<ResultEntry> GetLatestResultEntry(int length, JobOperationTypes jobOperationType)
        {
            return SelectResultEntries(queryBuilder =>
            {
                // Without this condition the rows are not limited to one type; only the ordering
                // and the row limit apply.
                if (jobOperationType != JobOperationTypes.None)
                {
                    queryBuilder.AddWhere(Schema.Results.OperationType.Name, Comparison.Equals, jobOperationType, ComparisonMode.ColumnToValue);
                }
                queryBuilder.AddOrderBy(Schema.Results.OperationTimeStamp.Name, Sorting.Descending, ComparisonMode.NoValue);
                // The limit is applied after the descending sort, so length 5 gives the five
                // newest rows.
                queryBuilder.LimitRecords = length;
            });
        }

        /// <summary>
        /// Entries after fromDate (exclusive), oldest first.
        /// </summary>
        public List<ResultEntry> GetResultEntriesByDate(DateTime fromDate)
        {
            return SelectResultEntries(queryBuilder =>
            {
                // The bound is strict, so a row stored with exactly fromDate's time is excluded.
                // The comparison works because both sides are ToStored values.
                queryBuilder.AddWhere(Schema.Results.OperationTimeStamp.Name, Comparison.GreaterThan, ToStored(fromDate), ComparisonMode.ColumnToValue);
                queryBuilder.AddOrderBy(Schema.Results.OperationTimeStamp.Name, Sorting.Ascending, ComparisonMode.NoValue);
            });
        }

        public ResultEntry GetResultEntryByJobId(string jobId)
        {
            // When no row has this JobId the result is null. If several rows share it, the query
            // has no ordering, so the one returned is simply the last one read.
            return SelectResultEntries(queryBuilder => queryBuilder.AddWhere(Schema.Results.JobId.Name, Comparison.Equals, jobId, ComparisonMode.ColumnToValue)).LastOrDefault();
        }

        /// <summary>
        /// The last scheduled backup written.
        /// </summary>
        public BackupResultEntry GetLatestBackupResultEntry()
        {
            // The cast holds because LatestScheduled filters to backups and PopulateResultEntry
            // builds a BackupResultEntry for every backup row. A null result passes through the
            // cast unchanged.
            return (BackupResultEntry)LatestScheduled(JobOperationTypes.Backup);
        }

        public ResultEntry GetLatestOffsiteCopyResultEntry()
        {
            return LatestScheduled(JobOperationTypes.OffsiteCopy);
        }

        public OperationHistory GetOperationHistoryByJobId(string jobId)
        {
            // Null when the JobId is absent; with duplicate rows, the last one read wins.
            return SelectOperationHistory(queryBuilder => queryBuilder.AddWhere(Schema.Results.JobId.Name, Comparison.Equals, jobId, ComparisonMode.ColumnToValue)).LastOrDefault();
        }

        public OperationHistory GetLatestResult(string endpointId, JobOperationTypes jobOperationType)
        {
            return Latest(endpointId, jobOperationType, successfulOnly: false);
        }

        /// <summary>
        /// Successful includes success with warnings.
        /// </summary>
        public OperationHistory GetLatestSuccessfulResult(string endpointId, JobOperationTypes jobOperationType)
        {
            return Latest(endpointId, jobOperationType, successfulOnly: true);
        }

        /// <summary>
        /// jobOperationType is read as flags, so one call can ask for several types. Each filter is
        /// its own group: (type A or type B) and (endpoint) and (date range) and (result X or
        /// result Y). A pageSize of -1 returns every row; pageIndex counts from zero.
        /// </summary>
        public OperationHistoryPaged GetOperationHistory(JobOperationTypes jobOperationType, string endpointId, DateTime? fromDate, DateTime? toDate, List<ResultType> resultTypes, List<ColumnSorting> sortingColumns, int pageSize, int pageIndex)
        {
            return SelectPaged(queryBuilder =>
            {
                // level is declared inside the lambda, so each of SelectPaged's two runs of the
                // filter numbers its groups again from 1. Each optional group opens the next level
                // only when it is used.
                int level = 0;
                queryBuilder.AddWhereLevel(++level);
                // This loop visits every defined type except None whose bits are all contained in
                // jobOperationType. For Backup|Restore it adds two OR'd equality conditions to
                // level 1. Level 1 is opened even when the loop adds nothing.
                foreach (JobOperationTypes type in Enum.GetValues(typeof(JobOperationTypes)).Cast<JobOperationTypes>().Where(t => t != JobOperationTypes.None && jobOperationType.HasFlag(t)))
                {
                    queryBuilder.AddWhere(Schema.Results.OperationType.Name, Comparison.Equals, type, level, ComparisonMode.ColumnToValue, LogicOperator.Or);
                }
                if (!string.IsNullOrEmpty(endpointId))
                {
                    queryBuilder.AddWhereLevel(++level);
                    queryBuilder.AddWhere(Schema.Results.EndpointId.Name, Comparison.Equals, endpointId, level, ComparisonMode.ColumnToValue);
                }
                // Both bounds share one group and both are strict, so rows exactly at fromDate or
                // toDate are left out.
                if (fromDate.HasValue || toDate.HasValue)
                {
                    queryBuilder.AddWhereLevel(++level);
                    if (fromDate.HasValue)
                    {
                        queryBuilder.AddWhere(Schema.Results.OperationTimeStamp.Name, Comparison.GreaterThan, ToStored(fromDate.Value), level, ComparisonMode.ColumnToValue);
                    }
                    if (toDate.HasValue)
                    {
                        queryBuilder.AddWhere(Schema.Results.OperationTimeStamp.Name, Comparison.LessThan, ToStored(toDate.Value), level, ComparisonMode.ColumnToValue);
                    }
                }
                // A null or empty list adds no group, so results of every kind are returned.
                if (resultTypes != null && resultTypes.Count > 0)
                {
                    queryBuilder.AddWhereLevel(++level);
                    foreach (var resultType in resultTypes)
                    {
                        queryBuilder.AddWhere(Schema.Results.Result.Name, Comparison.Equals, resultType, level, ComparisonMode.ColumnToValue, LogicOperator.Or);
                    }
                }
            }, sortingColumns, pageSize, pageIndex);
        }

        /// <summary>
        /// Backups whose usage the console has not been told about yet.
        /// </summary>
        public OperationHistoryPaged GetOperationHistoryPendingUsageSync()
        {
            // A pageSize of -1 removes the limit, so every pending backup arrives in a single
            // page, together with the total count.
            return SelectPaged(queryBuilder =>
            {
                queryBuilder.AddWhere(Schema.Results.OperationType.Name, Comparison.Equals, JobOperationTypes.Backup, ComparisonMode.ColumnToValue);
                // The same IsNot comparison on a true flag is used in GetUnsyncedOperationHistory
                // for the Synced column.
                queryBuilder.AddWhere(Schema.Results.UsageSynced.Name, Comparison.IsNot, true, ComparisonMode.ColumnToValue);
            }, null, -1, 0);
        }

        /// <summary>
        /// Backup versions that still exist: available, or hidden only by a changed encryption key.
        /// </summary>
        public OperationHistoryPaged GetRetainedBackupVersions(int pageSize, int pageIndex)
        {
            return SelectPaged(queryBuilder =>
            {
                // Group 1 accepts either reason. Group 2 then requires the row to be a backup that
                // did not fail or abort.
                queryBuilder.AddWhereLevel(1);
                queryBuilder.AddWhere(Schema.Results.UnvailableReason.Name, Comparison.Equals, UnavailableReason.Available, 1, ComparisonMode.ColumnToValue, LogicOperator.Or);
                queryBuilder.AddWhere(Schema.Results.UnvailableReason.Name, Comparison.Equals, UnavailableReason.EncryptionKeyChanged, 1, ComparisonMode.ColumnToValue, LogicOperator.Or);
                queryBuilder.AddWhereLevel(2);
                queryBuilder.AddWhere(Schema.Results.OperationType.Name, Comparison.Equals, JobOperationTypes.Backup, 2, ComparisonMode.ColumnToValue);
                ExcludeFailed(queryBuilder, 2);
            }, null, pageSize, pageIndex);
        }

        public void UpdateSyncedResults(List<OperationHistory> operationHistoryList)
        {
            // Sets Synced to true on every row whose JobId appears in the list; a null or empty
            // list issues no query.
            UpdateByJobIds(operationHistoryList, Schema.Results.Synced);
        }

        public void UpdateUsageSyncedResults(List<OperationHistory> operationHistoryList)
        {
            // Same as UpdateSyncedResults, but for the UsageSynced flag read by
            // GetOperationHistoryPendingUsageSync.
            UpdateByJobIds(operationHistoryList, Schema.Results.UsageSynced);
        }

        #endregion

        #region General

        /// <summary>
        /// Always starts with 0, so the list is never empty.
        /// </summary>
        public List<int> GetDatabaseVersion()
        {
            // With this seed, a Max over the returned list is 0 when the General table has no
            // rows.
            var versions = new List<int> { 0 };
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectColumn(Schema.General.Version.Name);
                queryBuilder.SelectFromTable(Schema.General.TableName);
                queryBuilder.BuildCommand();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        versions.Add(reader.ParseDataRowMember<int>(Schema.General.Version.Name));
                    }
                }
            }
            return versions;
        }

        public void InsertVersion(int databaseVersion)
        {
            // The same Insert helper, pointed at the General table instead of the results table.
            Insert(new Dictionary<FieldProperty, object> { { Schema.General.Version, databaseVersion } }, Schema.General.TableName);
        }

        #endregion

        public List<OperationHistory> GetUnsyncedOperationHistory()
        {
            // Rows whose Synced flag is not true, oldest first, read as OperationHistory. No
            // volumes are loaded for them.
            return SelectOperationHistory(queryBuilder =>
            {
                queryBuilder.AddWhere(Schema.Results.Synced.Name, Comparison.IsNot, true, ComparisonMode.ColumnToValue);
                queryBuilder.AddOrderBy(Schema.Results.OperationTimeStamp.Name, Sorting.Ascending, ComparisonMode.NoValue);
            });
        }

        #region Backup Result Entry Changes

        /// <summary>
        /// Marks the backup version taken at timeStamp as deleted by retention.
        /// </summary>
        public bool UpdateResultEntryIsDeletedColumn(DateTime timeStamp)
        {
            // The match is exact on the stored version time. The caller's time goes through
            // ToUniversalTime, so an Unspecified-kind value is treated as local time. The method
            // returns true whether or not any row matched.
            UpdateBackups(UnavailableReason.DeletedByRetention, queryBuilder =>
                queryBuilder.AddWhere(Schema.Results.VersionTimeStamp.Name, Comparison.Equals, ToStored(timeStamp), ComparisonMode.ColumnToValue));
            return true;
        }

        /// <summary>
        /// Makes available the versions that match the new key check, location and realm, unless
        /// retention deleted them.
        /// </summary>
        public void SetBackupResultAvailable(string newEncryptionKeyCheck, string newBackupLocation, string realmId)
        {
            // A null or empty key check is matched as "0", the value the inserts store when no
            // hash is given. Only non-failed backups are touched, because UpdateBackups adds those
            // conditions.
            UpdateBackups(UnavailableReason.Available, queryBuilder =>
            {
                queryBuilder.AddWhere(Schema.Results.UnvailableReason.Name, Comparison.NotEquals, UnavailableReason.DeletedByRetention, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.BackupLocation.Name, Comparison.Equals, newBackupLocation, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.RealmId.Name, Comparison.Equals, realmId, ComparisonMode.ColumnToValue);
                // Rows whose location, realm or key check differ keep their current reason.
                queryBuilder.AddWhere(Schema.Results.KCV.Name, Comparison.Equals, string.IsNullOrEmpty(newEncryptionKeyCheck) ? "0" : newEncryptionKeyCheck, ComparisonMode.ColumnToValue);
            });
        }

        public void SetBackupResultBackUpLocationUnavailable(string backupLoaction)
        {
            // Every backup stored at any other location gets BackupLocationChanged, unless
            // retention deleted it or it is already marked MissingRealmId.
            UpdateBackups(UnavailableReason.BackupLocationChanged, queryBuilder =>
            {
                KeepDeletedAndRealmReasons(queryBuilder);
                queryBuilder.AddWhere(Schema.Results.BackupLocation.Name, Comparison.IsNot, backupLoaction, ComparisonMode.ColumnToValue);
            });
        }

        public void SetBackupResultEncryptionUnavailable(string currentKey)
        {
            // Rows whose key check differs from currentKey become EncryptionKeyChanged, with the
            // same two reasons protected. SetBackupResultAvailable can later undo this.
            UpdateBackups(UnavailableReason.EncryptionKeyChanged, queryBuilder =>
            {
                KeepDeletedAndRealmReasons(queryBuilder);
                queryBuilder.AddWhere(Schema.Results.KCV.Name, Comparison.IsNot, currentKey, ComparisonMode.ColumnToValue);
            });
        }

        public void SetBackupResultBackUpRealmIdUnavailable()
        {
            // Every non-failed backup except those deleted by retention gets MissingRealmId,
            // overwriting any other reason.
            UpdateBackups(UnavailableReason.MissingRealmId, queryBuilder =>
                queryBuilder.AddWhere(Schema.Results.UnvailableReason.Name, Comparison.NotEquals, UnavailableReason.DeletedByRetention, ComparisonMode.ColumnToValue));
        }

        /// <summary>
        /// True when any result of the realm is stored.
        /// </summary>
        public bool IsPrimaryBackupAvailable(Guid realmId)
        {
            // Counts rows of every operation type and result for the realm, not only backups.
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectCount();
                queryBuilder.SelectFromTable(Schema.Results.TableName);
                // The realm is compared as Guid.ToString text in its default hyphenated form.
                queryBuilder.AddWhere(Schema.Results.RealmId.Name, Comparison.Equals, realmId.ToString(), ComparisonMode.ColumnToValue);
                queryBuilder.BuildCommand();
                return Convert.ToInt64(command.ExecuteScalar()) > 0;
            }
        }

        #endregion

        /// <summary>
        /// ToUniversalTime gives a UTC-kind value, and ToBinary of a UTC value is its ticks with
        /// the UTC kind bit (0x4000000000000000) added. All stored values therefore share that bit
        /// and order as their ticks do.
        /// </summary>
        static long ToStored(DateTime time) => time.ToUniversalTime().ToBinary();

        /// <summary>
        /// Reversing ToStored gives UTC, and ToLocalTime then converts it, so every time read back
        /// has local kind.
        /// </summary>
        static DateTime FromStored(long stored) => DateTime.FromBinary(stored).ToLocalTime();

        /// <summary>
        /// A null or empty list is stored as null, and the readers leave null unparsed, so an empty
        /// list reads back as null.
        /// </summary>
        static string Serialize(List<string> errors) => errors != null && errors.Count > 0 ? JsonConvert.SerializeObject(errors) : null;

        /// <summary>
        /// Azure locations store their Id and LocationDetails store their Path. Any other location
        /// stores its LocationType name, and a null location stores null.
        /// </summary>
        static string ToBackupLocationText(BaseLocation backupLocation)
        {
            switch (backupLocation)
            {
                case AzureBackupLocation azure:
                    return azure.Id;
                case LocationDetails details:
                    return details.Path;
                default:
                    return backupLocation?.LocationType.ToString();
            }
        }

        /// <summary>
        /// Values shared by backup and restore rows. A new row always starts unsynced for both
        /// flags, Available, and with KCV "0" when ECHash is null. The reset detail is stored as
        /// given, not as JSON, and the exception is stored as its ToString text.
        /// </summary>
        static Dictionary<FieldProperty, object> GeneralValues(ResultEntry resultEntry, JobOperationTypes jobOperationType, bool scheduled, string endpointId, string entityId, BaseLocation backupLocation)
        {
            return new Dictionary<FieldProperty, object>
            {
                { Schema.Results.TimeStamp, resultEntry.OperationTimeStamp },
                { Schema.Results.OperationType, jobOperationType },
                { Schema.Results.Scheduled, scheduled },
                { Schema.Results.JobId, resultEntry.JobId },
                { Schema.Results.EndpointId, endpointId ?? string.Empty },
                { Schema.Results.EntityId, entityId ?? string.Empty },
                { Schema.Results.Result, resultEntry.Result },
                { Schema.Results.RealmId, resultEntry.RealmId },
                { Schema.Results.OperationTimeStamp, ToStored(resultEntry.OperationTimeStamp) },
                { Schema.Results.VersionTimeStamp, ToStored(resultEntry.VersionTimestamp) },
                { Schema.Results.Duration, resultEntry.Duration },
                { Schema.Results.DbErrorText, resultEntry.DbErrorText },
                { Schema.Results.ExtendedErrors, Serialize(resultEntry.ExtendedErrors) },
                { Schema.Results.Exception, resultEntry.Exception?.ToString() },
                { Schema.Results.ChangedBytes, resultEntry.ChangedBytes },
                { Schema.Results.OriginalSize, resultEntry.OriginalSize },
                { Schema.Results.CompressedSize, resultEntry.CompressedSize },
                { Schema.Results.MachineName, resultEntry.MachineName },
                { Schema.Results.StartFromScratchReason, resultEntry.ResetCorruptionDetail },
                { Schema.Results.BackupLocation, ToBackupLocationText(backupLocation) },
                { Schema.Results.Synced, false },
                { Schema.Results.UsageSynced, false },
                { Schema.Results.UnvailableReason, UnavailableReason.Available },
                { Schema.Results.KCV, resultEntry.ECHash ?? "0" }
            };
        }

        /// <summary>
        /// Without a table name the row goes to the results table; the dictionary's keys are the
        /// columns written.
        /// </summary>
        void Insert(Dictionary<FieldProperty, object> values, string table = null)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Insert;
                queryBuilder.SelectFromTable(table ?? Schema.Results.TableName);
                queryBuilder.Updates = values;
                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Level 0 by default. Both conditions are added at the given level, so the row must be
        /// neither Failed nor Aborted.
        /// </summary>
        static void ExcludeFailed(IQueryBuilder queryBuilder, int level = 0)
        {
            queryBuilder.AddWhere(Schema.Results.Result.Name, Comparison.NotEquals, ResultType.Failed, level, ComparisonMode.ColumnToValue);
            queryBuilder.AddWhere(Schema.Results.Result.Name, Comparison.NotEquals, ResultType.Aborted, level, ComparisonMode.ColumnToValue);
        }

        /// <summary>
        /// Keeps the location and key updates from overwriting these two reasons.
        /// </summary>
        static void KeepDeletedAndRealmReasons(IQueryBuilder queryBuilder)
        {
            queryBuilder.AddWhere(Schema.Results.UnvailableReason.Name, Comparison.NotEquals, UnavailableReason.DeletedByRetention, ComparisonMode.ColumnToValue);
            queryBuilder.AddWhere(Schema.Results.UnvailableReason.Name, Comparison.NotEquals, UnavailableReason.MissingRealmId, ComparisonMode.ColumnToValue);
        }

        /// <summary>
        /// Sets the reason on the backups (not failed or aborted) that the filter selects.
        /// </summary>
        void UpdateBackups(UnavailableReason unavailableReason, Action<IQueryBuilder> filter)
        {
            // The base conditions go in first: backup rows only, with failed and aborted rows
            // excluded. The caller's filter then adds its own conditions to the same command.
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.Results.TableName);
                queryBuilder.Updates = new Dictionary<FieldProperty, object> { { Schema.Results.UnvailableReason, unavailableReason } };
                queryBuilder.AddWhere(Schema.Results.OperationType.Name, Comparison.Equals, JobOperationTypes.Backup, ComparisonMode.ColumnToValue);
                ExcludeFailed(queryBuilder);
                filter(queryBuilder);
                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }

        void UpdateByJobIds(List<OperationHistory> operationHistoryList, FieldProperty flag)
        {
            // Returning early avoids building an IN condition with no values.
            if (operationHistoryList == null || operationHistoryList.Count == 0)
            {
                return;
            }
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.Results.TableName);
                queryBuilder.Updates = new Dictionary<FieldProperty, object> { { flag, true } };
                // JobIds are compared as their string form.
                queryBuilder.AddWhere(Schema.Results.JobId.Name, Comparison.In, operationHistoryList.Select(o => o.JobId.ToString()).ToArray(), ComparisonMode.ColumnToValue);
                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Sorting by rowid picks the most recently inserted scheduled row, not the newest
        /// OperationTimeStamp. Returns null when there is none.
        /// </summary>
        ResultEntry LatestScheduled(JobOperationTypes jobOperationType)
        {
            return SelectResultEntries(queryBuilder =>
            {
                queryBuilder.AddWhere(Schema.Results.Scheduled.Name, Comparison.Equals, true, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.OperationType.Name, Comparison.Equals, jobOperationType, ComparisonMode.ColumnToValue);
                queryBuilder.AddOrderBy("rowid", Sorting.Descending, ComparisonMode.ColumnToValue);
                queryBuilder.LimitRecords = 1;
            }).FirstOrDefault();
        }

        OperationHistory Latest(string endpointId, JobOperationTypes jobOperationType, bool successfulOnly)
        {
            return SelectOperationHistory(queryBuilder =>
            {
                // A null endpoint is matched as empty text, the same value the inserts store for a
                // null endpoint.
                queryBuilder.AddWhere(Schema.Results.EndpointId.Name, Comparison.Equals, endpointId ?? string.Empty, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.OperationType.Name, Comparison.Equals, jobOperationType, ComparisonMode.ColumnToValue);
                if (successfulOnly)
                {
                    // Success and SuccessWithWarnings both count as successful.
                    queryBuilder.AddWhere(Schema.Results.Result.Name, Comparison.In, new object[] { ResultType.Success, ResultType.SuccessWithWarnings }, ComparisonMode.ColumnToValue);
                }
                // Newest by operation time, limited to one row; null when nothing matches.
                queryBuilder.AddOrderBy(Schema.Results.OperationTimeStamp.Name, Sorting.Descending, ComparisonMode.NoValue);
                queryBuilder.LimitRecords = 1;
            }).FirstOrDefault();
        }

        /// <summary>
        /// Runs one select of all columns from the results table, lets the filter add its clauses,
        /// and maps each row with read. The reader and command are disposed before the list is
        /// returned.
        /// </summary>
        List<T> Select<T>(Action<IQueryBuilder> filter, Func<IDataReader, T> read)
        {
            var items = new List<T>();
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectAllColumns();
                queryBuilder.SelectFromTable(Schema.Results.TableName);
                filter(queryBuilder);
                queryBuilder.BuildCommand();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        items.Add(read(reader));
                    }
                }
            }
            return items;
        }

        List<ResultEntry> SelectResultEntries(Action<IQueryBuilder> filter)
        {
            // Runs one volume query per entry after the main read has finished.
            var resultEntries = Select(filter, PopulateResultEntry);
            foreach (var resultEntry in resultEntries)
            {
                resultEntry.OperatingVolumes = GetOperatingVolumesByJobId(resultEntry.JobId.ToString());
            }
            return resultEntries;
        }

        /// <summary>
        /// OperationHistory rows are read without operating volumes.
        /// </summary>
        List<OperationHistory> SelectOperationHistory(Action<IQueryBuilder> filter) => Select(filter, PopulateOperationHistory);

        /// <summary>
        /// Counts the filtered rows, then reads one page of them. Without sorting columns the
        /// newest come first.
        /// </summary>
        OperationHistoryPaged SelectPaged(Action<IQueryBuilder> filter, List<ColumnSorting> sortingColumns, int pageSize, int pageIndex)
        {
            int totalEntries;
            // The count uses the same filter but no order or limit, so TotalEntries covers all
            // pages. The filter must therefore give the same clauses each time it runs.
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectCount();
                queryBuilder.SelectFromTable(Schema.Results.TableName);
                filter(queryBuilder);
                queryBuilder.BuildCommand();
                totalEntries = Convert.ToInt32(command.ExecuteScalar());
            }
            var page = SelectOperationHistory(queryBuilder =>
            {
                filter(queryBuilder);
                // Columns with empty names are dropped; if none remain, the default newest-first
                // order is used.
                var sorting = sortingColumns?.Where(c => !string.IsNullOrEmpty(c.ColumnName)).ToList();
                if (sorting == null || sorting.Count == 0)
                {
                    queryBuilder.AddOrderBy(Schema.Results.OperationTimeStamp.Name, Sorting.Descending, ComparisonMode.NoValue);
                }
                else
                {
                    foreach (var column in sorting)
                    {
                        // Only the table's own columns can be sorted on.
                        if (Schema.Results.Fields.Any(f => f.Name == column.ColumnName))
                        {
                            queryBuilder.AddOrderBy(column.ColumnName, column.SortAsc ? Sorting.Ascending : Sorting.Descending, ComparisonMode.ColumnToValue);
                        }
                    }
                }
                // The page skips pageIndex*pageSize rows: pageSize 20 and pageIndex 2 skip 40 rows
                // and return rows 41 to 60. A pageSize of -1 returns every row.
                if (pageSize > -1)
                {
                    queryBuilder.LimitClause = new LimitClause(pageIndex * pageSize, pageSize);
                }
            });
            return new OperationHistoryPaged { OperationHistoryList = page, TotalEntries = totalEntries };
        }

        /// <summary>
        /// Backups come back as BackupResultEntry and restores as RestoreResultEntry.
        /// </summary>
        static ResultEntry PopulateResultEntry(IDataReader reader)
        {
            // The operation type is read first because it decides which subclass to build; types
            // other than Backup and Restore get a plain ResultEntry.
            var operationType = reader.ParseDataRowMember<JobOperationTypes>(Schema.Results.OperationType.Name);
            ResultEntry resultEntry;
            if (operationType == JobOperationTypes.Backup)
            {
                resultEntry = new BackupResultEntry
                {
                    ServerAddress = reader.ParseDataRowMember<string>(Schema.Results.BackupLocation.Name),
                    StartFromScratchDetected = reader.ParseDataRowMember<bool>(Schema.Results.StartFromScratchDetected.Name),
                    OsVersion = reader.ParseDataRowMember<string>(Schema.Results.OsVersion.Name)
                };
            }
            else if (operationType == JobOperationTypes.Restore)
            {
                resultEntry = new RestoreResultEntry
                {
                    RestoreType = reader.ParseDataRowMember<RestoreTypes>(Schema.Results.RestoreTypes.Name),
                    RestorePath = reader.ParseDataRowMember<string>(Schema.Results.RestorePath.Name)
                };
            }
            else
            {
                resultEntry = new ResultEntry();
            }

            // The shared fields are filled after the subclass is chosen, so every variant gets
            // them.
            resultEntry.OperationTimeStamp = FromStored(reader.ParseDataRowMember<long>(Schema.Results.OperationTimeStamp.Name));
            resultEntry.VersionTimestamp = FromStored(reader.ParseDataRowMember<long>(Schema.Results.VersionTimeStamp.Name));
            resultEntry.JobId = reader.ParseDataRowMember<Guid>(Schema.Results.JobId.Name);
            resultEntry.RealmId = reader.ParseDataRowMember<Guid>(Schema.Results.RealmId.Name);
            resultEntry.Result = reader.ParseDataRowMember<ResultType>(Schema.Results.Result.Name);
            resultEntry.Duration = reader.ParseDataRowMember<int>(Schema.Results.Duration.Name);
            resultEntry.DbErrorText = reader.ParseDataRowMember<string>(Schema.Results.DbErrorText.Name);
            resultEntry.ResetCorruptionDetail = reader.ParseDataRowMember<string>(Schema.Results.StartFromScratchReason.Name);
            resultEntry.ChangedBytes = reader.ParseDataRowMember<long>(Schema.Results.ChangedBytes.Name);
            resultEntry.OriginalSize = reader.ParseDataRowMember<long>(Schema.Results.OriginalSize.Name);
            resultEntry.CompressedSize = reader.ParseDataRowMember<long>(Schema.Results.CompressedSize.Name);
            resultEntry.MachineName = reader.ParseDataRowMember<string>(Schema.Results.MachineName.Name);
            resultEntry.ECHash = reader.ParseDataRowMember<string>(Schema.Results.KCV.Name);
            string exception = reader.ParseDataRowMember<string>(Schema.Results.Exception.Name);
            resultEntry.Exception = exception == null ? null : new Exception(exception);
            string errors = reader.ParseDataRowMember<string>(Schema.Results.ExtendedErrors.Name);
            if (errors != null)
            {
                // A null column leaves ExtendedErrors at whatever the entry's constructor set.
                resultEntry.ExtendedErrors = JsonConvert.DeserializeObject<List<string>>(errors);
            }
            return resultEntry;
        }

        static OperationHistory PopulateOperationHistory(IDataReader reader)
        {
            // This column holds raw detail text from GeneralValues or JSON from
            // InsertOperationHistory. Only text that starts with "{" after leading whitespace is
            // parsed, and anything else gives null ResetDetails.
            string resetDetails = reader.ParseDataRowMember<string>(Schema.Results.StartFromScratchReason.Name);
            string warnings = reader.ParseDataRowMember<string>(Schema.Results.ExtendedErrors.Name);
            return new OperationHistory
            {
                OperationTimeStamp = FromStored(reader.ParseDataRowMember<long>(Schema.Results.OperationTimeStamp.Name)),
                BackupVersion = FromStored(reader.ParseDataRowMember<long>(Schema.Results.VersionTimeStamp.Name)),
                JobOperationType = reader.ParseDataRowMember<JobOperationTypes>(Schema.Results.OperationType.Name),
                Scheduled = reader.ParseDataRowMember<bool>(Schema.Results.Scheduled.Name),
                JobId = reader.ParseDataRowMember<Guid>(Schema.Results.JobId.Name),
                EndpointId = reader.ParseDataRowMember<string>(Schema.Results.EndpointId.Name),
                EntityId = reader.ParseDataRowMember<string>(Schema.Results.EntityId.Name),
                RealmId = reader.ParseDataRowMember<Guid>(Schema.Results.RealmId.Name),
                ResultType = reader.ParseDataRowMember<ResultType>(Schema.Results.Result.Name),
                Duration = reader.ParseDataRowMember<long>(Schema.Results.Duration.Name),
                DbErrorText = reader.ParseDataRowMember<string>(Schema.Results.DbErrorText.Name),
                Warnings = warnings == null ? null : JsonConvert.DeserializeObject<List<string>>(warnings),
                ChangedBytes = reader.ParseDataRowMember<long>(Schema.Results.ChangedBytes.Name),
                OriginalSize = reader.ParseDataRowMember<long>(Schema.Results.OriginalSize.Name),
                CompressedSize = reader.ParseDataRowMember<long>(Schema.Results.CompressedSize.Name),
                MachineName = reader.ParseDataRowMember<string>(Schema.Results.MachineName.Name),
                StartFromScratchRequired = reader.ParseDataRowMember<bool>(Schema.Results.StartFromScratchDetected.Name),
                ResetDetails = resetDetails != null && resetDetails.TrimStart().StartsWith("{") ? JsonConvert.DeserializeObject<ResetCorruptionDetail>(resetDetails) : null,
                RestoreType = reader.ParseDataRowMember<RestoreTypes>(Schema.Results.RestoreTypes.Name),
                RestorePath = reader.ParseDataRowMember<string>(Schema.Results.RestorePath.Name),
                BackupLocation = reader.ParseDataRowMember<string>(Schema.Results.BackupLocation.Name),
                Synced = reader.ParseDataRowMember<bool>(Schema.Results.Synced.Name),
                UnavailableReason = reader.ParseDataRowMember<UnavailableReason>(Schema.Results.UnvailableReason.Name),
                KCV = reader.ParseDataRowMember<string>(Schema.Results.KCV.Name),
                GroupLabel = reader.ParseDataRowMember<string>(Schema.Results.GroupLabel.Name)
            };
        }

        void InsertOperatingVolumes(ResultEntry resultEntry)
        {
            // A null volume list writes nothing. Volumes are shared across jobs by name, and each
            // job only adds link rows.
            foreach (var operatingVolume in resultEntry.OperatingVolumes ?? new List<OperatingVolume>())
            {
                // The lookup runs once per volume after any earlier insert. If one entry lists the
                // same name twice, the second pass finds the first pass's id and adds a second
                // link, not a second volume.
                string volumeId = GetVolumeIdByName(operatingVolume.VolumeName);
                if (volumeId == null)
                {
                    volumeId = Guid.NewGuid().ToString();
                    Insert(new Dictionary<FieldProperty, object>
                    {
                        { Schema.OperatingVolumes.Id, volumeId },
                        { Schema.OperatingVolumes.VolumeName, operatingVolume.VolumeName },
                        { Schema.OperatingVolumes.VolumeLetter, operatingVolume.VolumeLetter }
                    }, Schema.OperatingVolumes.TableName);
                }
                // One link row per volume ties the result's JobId to the volume id.
                Insert(new Dictionary<FieldProperty, object>
                {
                    { Schema.ResultToOperatingVolume.Id, Guid.NewGuid() },
                    { Schema.ResultToOperatingVolume.JobId, resultEntry.JobId },
                    { Schema.ResultToOperatingVolume.OperatingVolumeId, volumeId }
                }, Schema.ResultToOperatingVolume.TableName);
            }
        }

        string GetVolumeIdByName(string volumeName)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectColumn(Schema.OperatingVolumes.Id.Name);
                queryBuilder.SelectFromTable(Schema.OperatingVolumes.TableName);
                queryBuilder.AddWhere(Schema.OperatingVolumes.VolumeName.Name, Comparison.Equals, volumeName, ComparisonMode.ColumnToValue);
                queryBuilder.BuildCommand();
                // ExecuteScalar yields the first row's id. "as string" turns a missing row or a
                // non-string value into null, and InsertOperatingVolumes then creates a new
                // volume.
                return command.ExecuteScalar() as string;
            }
        }

        List<OperatingVolume> GetOperatingVolumesByJobId(string jobId)
        {
            var operatingVolumes = new List<OperatingVolume>();
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Select;
                // Starts from the link table, joins the volumes on their id, and keeps only this
                // job's links.
                queryBuilder.SelectColumns(Schema.OperatingVolumes.VolumeName.FullName, Schema.OperatingVolumes.VolumeLetter.FullName);
                queryBuilder.SelectFromTable(Schema.ResultToOperatingVolume.TableName);
                queryBuilder.AddJoin(JoinType.Inner, Schema.OperatingVolumes.TableName, Schema.OperatingVolumes.Id, Comparison.Equals,
                    Schema.ResultToOperatingVolume.TableName, Schema.ResultToOperatingVolume.OperatingVolumeId, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.ResultToOperatingVolume.JobId.FullName, Comparison.Equals, jobId, ComparisonMode.ColumnToValue);
                queryBuilder.BuildCommand();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        operatingVolumes.Add(new OperatingVolume
                        {
                            VolumeName = reader.ParseDataRowMember<string>(Schema.OperatingVolumes.VolumeName.Name),
                            VolumeLetter = reader.ParseDataRowMember<string>(Schema.OperatingVolumes.VolumeLetter.Name)
                        });
                    }
                }
            }
            return operatingVolumes;
        }
    }
}
