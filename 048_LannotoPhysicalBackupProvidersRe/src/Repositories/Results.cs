/*
 * Stores and queries operation results (backup, restore, offsite copy and offsite restore) in a
 * results table, along with the volumes each job touched, using a query builder instead of
 * hand-written SQL. Each public method creates its own command from context and has database wrap
 * it in a builder. It then sets query type, table, column values and where conditions, builds the
 * command and runs it. Readers map rows back through PopulateResultEntry or
 * PopulateOperationHistory. Timestamps are written as UTC DateTime.ToBinary longs and read with
 * DateTime.FromBinary, so every writer and filter must convert the same way. An UnavailableReason
 * column records which stored versions can no longer be used and why, and a volume table and a
 * job-to-volume mapping table are kept in step with each inserted or updated result.
 */
using Lannoto.Common.Database.Builder.Extensions;
using Lannoto.Common.Database.Contract;
using Lannoto.Common.Database.Contract.Clauses;
using Lannoto.Common.Database.Contract.Enums;
using Lannoto.Common.Database.Contract.Interface;
using Lannoto.Contracts.Data.Database;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Providers.ResultStore.Helpers;
using Lannoto.PhysicalBackup.Providers.ResultStore.Interfaces;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Schema = Lannoto.PhysicalBackup.Providers.ResultStore.Helpers.Schema;

namespace Lannoto.PhysicalBackup.Providers.ResultStore.Repositories
{
    using Newtonsoft.Json;

    /// <summary>
    /// Repository for the results table and its two volume tables, built on
    /// Repository&lt;IResultStoreUow&gt;; it declares no fields of its own, and every method opens
    /// and disposes its own command.
    /// </summary>
    public class Results : Repository<IResultStoreUow>, IResults
    {
        /// <summary>
        /// Hands the unit-of-work context, database and repository provider to the base class;
        /// context and database, used by every method below, come from there.
        /// </summary>
        public Results(IBaseContext<IResultStoreUow> context, IDatabase database, IRepositoryProvider<IResultStoreUow> repositoryProvider)
            : base(context, database, repositoryProvider)
        {
        }

        /// <summary>
        /// Writes one Backup row and then links its volumes. The optional unavailableReason lets a
        /// caller record a version as unavailable from the start; it defaults to Available. The
        /// volume and mapping rows are written only after the results insert has run and its
        /// command is disposed, so an exception from the insert stops before any volume rows are
        /// written.
        /// </summary>
        public void InsertBackupResultEntry(BackupResultEntry backupResultEntry, bool scheduled, LocationDetails backupLocation, UnavailableReason unavailableReason = UnavailableReason.Available)
        {
            using (var command = context.CreateCommand())
            {
                // Stays null when the error list is null or empty, so both cases store the same
                // NULL, and PopulateGeneralResultEntry then leaves ExtendedErrors unassigned on
                // read.
                string serializedErrors = null;
                if (backupResultEntry.ExtendedErrors != null && backupResultEntry.ExtendedErrors.Count > 0)
                {
                    // The errors go into one JSON text column: for errors "disk full" and "retry"
                    // the column holds ["disk full","retry"], which PopulateGeneralResultEntry
                    // deserializes back into a List<string>.
                    serializedErrors = JsonConvert.SerializeObject(backupResultEntry.ExtendedErrors);
                }

                // The builder writes its SQL into this same command, so BuildCommand has to come
                // after every setting and before ExecuteNonQuery.
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Insert;
                queryBuilder.SelectFromTable(Schema.Results.TableName);
                // Each key is a column descriptor and each value is what gets written. TimeStamp
                // receives the DateTime as is, while VersionTimeStamp and OperationTimeStamp
                // receive UTC ToBinary longs; every filter and reader in this class uses only the
                // binary columns. SyncedWithCmc starts false so UpdateResultsSyncedWithCmc can set
                // it later, and OffsiteCopy is None for a plain backup.
                queryBuilder.Updates = new Dictionary<FieldProperty, object>
                {
                    { Schema.Results.TimeStamp, backupResultEntry.OperationTimeStamp },
                    { Schema.Results.OperationType, JobOperationTypes.Backup },
                    { Schema.Results.Scheduled, scheduled },
                    { Schema.Results.Result, backupResultEntry.Result },
                    { Schema.Results.JobId, backupResultEntry.JobId },
                    { Schema.Results.RealmId, backupResultEntry.RealmId },
                    { Schema.Results.UnvailableReason, unavailableReason },
                    { Schema.Results.VersionTimeStamp, backupResultEntry.VersionTimestamp.ToUniversalTime().ToBinary()},
                    { Schema.Results.OperationTimeStamp, backupResultEntry.OperationTimeStamp.ToUniversalTime().ToBinary()},
                    { Schema.Results.Duration, backupResultEntry.Duration },
                    { Schema.Results.DbErrorText, backupResultEntry.DbErrorText },
                    { Schema.Results.ExtendedErrors, serializedErrors },
                    { Schema.Results.Exception, backupResultEntry.Exception },
                    { Schema.Results.ChangedBytes, backupResultEntry.ChangedBytes },
                    { Schema.Results.OriginalSize, backupResultEntry.OriginalSize },
                    { Schema.Results.CompressedSize, backupResultEntry.CompressedSize },
                    { Schema.Results.MachineName, backupResultEntry.MachineName },
                    { Schema.Results.MachineRequiresUefi, backupResultEntry.MachineRequiresUefi },
                    { Schema.Results.OsVersion, backupResultEntry.OsVersion },
                    { Schema.Results.StartFromScratchDetected, backupResultEntry.StartFromScratchDetected },
                    { Schema.Results.SyncedWithCmc, false },
                    { Schema.Results.OffsiteCopy, OffsiteCopy.None},
                    { Schema.Results.EncryptionKeyCheck, backupResultEntry.ECHash }
                };

                // A null location leaves BackupLocation and BackupLocationType out of the insert.
                // When a location is given, the combined full path is stored.
                // SetBackupResultAvailable and SetBackupResultBackUpLocationUnavailable later
                // compare against this exact text.
                if (backupLocation != null)
                {
                    queryBuilder.Updates.Add(Schema.Results.BackupLocation, backupLocation.GetCombinedFullPath());
                    queryBuilder.Updates.Add(Schema.Results.BackupLocationType, backupLocation.LocationType);
                }

                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }

            // Records each operating volume and links it to this job's id through
            // HandleOperationVolumeAndMappingInsert.
            HandleOperationVolumeAndMappingInsert(backupResultEntry);
        }

        /// <summary>
        /// Follows the same flow as InsertBackupResultEntry for a Restore row. The row is always
        /// written as Available, the restore path, host and type are stored, and the location is
        /// backupLocation.Path instead of the combined full path.
        /// </summary>
        public void InsertRestoreResultEntry(RestoreResultEntry restoreResultEntry, bool scheduled, LocationDetails backupLocation)
        {
            using (var command = context.CreateCommand())
            {
                string serializedErrors = null;
                if (restoreResultEntry.ExtendedErrors != null && restoreResultEntry.ExtendedErrors.Count > 0)
                {
                    serializedErrors = JsonConvert.SerializeObject(restoreResultEntry.ExtendedErrors);
                }

                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Insert;
                queryBuilder.SelectFromTable(Schema.Results.TableName);
                // EncryptionKeyCheck is the literal "0" here, not the entry's ECHash; the
                // key-check filters below only touch Backup and OffsiteCopy rows, so restore rows
                // are outside them.
                queryBuilder.Updates = new Dictionary<FieldProperty, object>
                {
                    { Schema.Results.TimeStamp, restoreResultEntry.OperationTimeStamp },
                    { Schema.Results.OperationType, JobOperationTypes.Restore },
                    { Schema.Results.Scheduled, scheduled },
                    { Schema.Results.Result, restoreResultEntry.Result },
                    { Schema.Results.JobId, restoreResultEntry.JobId },
                    { Schema.Results.RealmId, restoreResultEntry.RealmId },
                    { Schema.Results.UnvailableReason, UnavailableReason.Available },
                    { Schema.Results.MachineName, restoreResultEntry.MachineName },
                    { Schema.Results.MachineRequiresUefi, restoreResultEntry.MachineRequiresUefi },
                    { Schema.Results.VersionTimeStamp, restoreResultEntry.VersionTimestamp.ToUniversalTime().ToBinary()},
                    { Schema.Results.OperationTimeStamp, restoreResultEntry.OperationTimeStamp.ToUniversalTime().ToBinary()},
                    { Schema.Results.Duration, restoreResultEntry.Duration },
                    { Schema.Results.DbErrorText, restoreResultEntry.DbErrorText },
                    { Schema.Results.ExtendedErrors, serializedErrors },
                    { Schema.Results.Exception, restoreResultEntry.Exception },
                    { Schema.Results.ChangedBytes, restoreResultEntry.ChangedBytes },
                    { Schema.Results.OriginalSize, restoreResultEntry.OriginalSize },
                    { Schema.Results.CompressedSize, restoreResultEntry.CompressedSize },
                    { Schema.Results.RestorePath, restoreResultEntry.RestorePath },
                    { Schema.Results.RestoreHost, restoreResultEntry.RestoreHost },
                    { Schema.Results.RestoreTypes, restoreResultEntry.RestoreType },
                    { Schema.Results.EncryptionKeyCheck, "0"}
                };

                if (backupLocation != null)
                {
                    // Restore rows store backupLocation.Path, not GetCombinedFullPath as backups
                    // do. The location-based Set methods apply only to Backup and OffsiteCopy
                    // rows, but ReplaceBackupLocation also rewrites restore rows.
                    queryBuilder.Updates.Add(Schema.Results.BackupLocation, backupLocation.Path);
                    queryBuilder.Updates.Add(Schema.Results.BackupLocationType, backupLocation.LocationType);
                }

                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }

            HandleOperationVolumeAndMappingInsert(restoreResultEntry);
        }

        /// <summary>
        /// Writes an OffsiteCopy row from a plain ResultEntry. There is no LocationDetails here:
        /// BackupLocation holds offsiteServerAddress and BackupLocationType is always Offsite.
        /// SetAosResultBackUpLocationUnavailable, SetAosResultBackUpRealmIdUnavailable and
        /// SetAosResultAvailable later compare against this address text.
        /// </summary>
        public void InsertOffsiteCopyResultEntry(ResultEntry resultEntry, bool scheduled, OffsiteCopy offsiteCopy, string offsiteServerAddress, UnavailableReason unavailableReason = UnavailableReason.Available)
        {
            using (var command = context.CreateCommand())
            {
                string serializedErrors = null;
                if (resultEntry.ExtendedErrors != null && resultEntry.ExtendedErrors.Count > 0)
                {
                    serializedErrors = JsonConvert.SerializeObject(resultEntry.ExtendedErrors);
                }

                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Insert;
                queryBuilder.SelectFromTable(Schema.Results.TableName);
                // OffsiteCopy is stored as the enum's int value, here and in
                // InsertOffsiteRestoreResultEntry. ECHash goes into EncryptionKeyCheck, where
                // GetAllAvailableOffsiteCopyResultEntries reads it and the Aos key filters match
                // it.
                queryBuilder.Updates = new Dictionary<FieldProperty, object>
                {
                    { Schema.Results.TimeStamp, resultEntry.OperationTimeStamp },
                    { Schema.Results.OperationType, JobOperationTypes.OffsiteCopy },
                    { Schema.Results.Scheduled, scheduled },
                    { Schema.Results.Result, resultEntry.Result },
                    { Schema.Results.JobId, resultEntry.JobId },
                    { Schema.Results.RealmId, resultEntry.RealmId },
                    { Schema.Results.UnvailableReason, unavailableReason },
                    { Schema.Results.VersionTimeStamp, resultEntry.VersionTimestamp.ToUniversalTime().ToBinary()},
                    { Schema.Results.OperationTimeStamp, resultEntry.OperationTimeStamp.ToUniversalTime().ToBinary()},
                    { Schema.Results.Duration, resultEntry.Duration },
                    { Schema.Results.DbErrorText, resultEntry.DbErrorText },
                    { Schema.Results.ExtendedErrors, serializedErrors },
                    { Schema.Results.Exception, resultEntry.Exception },
                    { Schema.Results.ChangedBytes, resultEntry.ChangedBytes },
                    { Schema.Results.OriginalSize, resultEntry.OriginalSize },
                    { Schema.Results.CompressedSize, resultEntry.CompressedSize },
                    { Schema.Results.MachineName, resultEntry.MachineName },
                    { Schema.Results.MachineRequiresUefi, resultEntry.MachineRequiresUefi },
                    { Schema.Results.OffsiteCopy, (int)offsiteCopy },
                    { Schema.Results.BackupLocation, offsiteServerAddress },
                    { Schema.Results.BackupLocationType, LocationType.Offsite },
                    { Schema.Results.EncryptionKeyCheck, resultEntry.ECHash }
                };

                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }

            HandleOperationVolumeAndMappingInsert(resultEntry);
        }

        /// <summary>
        /// Combines the restore columns of InsertRestoreResultEntry with the offsite location of
        /// InsertOffsiteCopyResultEntry under the OffsiteRestore type. PopulateResultEntry has no
        /// branch for this type, so reading such a row back through it gives a base ResultEntry
        /// without restore path, host or type. PopulateOperationHistory does read those columns.
        /// </summary>
        public void InsertOffsiteRestoreResultEntry(RestoreResultEntry restoreResultEntry, bool scheduled, OffsiteCopy offsiteCopy, string offsiteServerAddress)
        {
            using (var command = context.CreateCommand())
            {
                string serializedErrors = null;
                if (restoreResultEntry.ExtendedErrors != null && restoreResultEntry.ExtendedErrors.Count > 0)
                {
                    serializedErrors = JsonConvert.SerializeObject(restoreResultEntry.ExtendedErrors);
                }

                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Insert;
                queryBuilder.SelectFromTable(Schema.Results.TableName);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>
                {
                    { Schema.Results.TimeStamp, restoreResultEntry.OperationTimeStamp },
                    { Schema.Results.OperationType, JobOperationTypes.OffsiteRestore },
                    { Schema.Results.Scheduled, scheduled },
                    { Schema.Results.Result, restoreResultEntry.Result },
                    { Schema.Results.JobId, restoreResultEntry.JobId },
                    { Schema.Results.RealmId, restoreResultEntry.RealmId },
                    { Schema.Results.UnvailableReason, UnavailableReason.Available },
                    { Schema.Results.MachineName, restoreResultEntry.MachineName },
                    { Schema.Results.MachineRequiresUefi, restoreResultEntry.MachineRequiresUefi },
                    { Schema.Results.VersionTimeStamp, restoreResultEntry.VersionTimestamp.ToUniversalTime().ToBinary()},
                    { Schema.Results.OperationTimeStamp, restoreResultEntry.OperationTimeStamp.ToUniversalTime().ToBinary()},
                    { Schema.Results.Duration, restoreResultEntry.Duration },
                    { Schema.Results.DbErrorText, restoreResultEntry.DbErrorText },
                    { Schema.Results.ExtendedErrors, serializedErrors },
                    { Schema.Results.Exception, restoreResultEntry.Exception },
                    { Schema.Results.ChangedBytes, restoreResultEntry.ChangedBytes },
                    { Schema.Results.OriginalSize, restoreResultEntry.OriginalSize },
                    { Schema.Results.CompressedSize, restoreResultEntry.CompressedSize },
                    { Schema.Results.OffsiteCopy, (int)offsiteCopy },
                    { Schema.Results.RestorePath, restoreResultEntry.RestorePath },
                    { Schema.Results.RestoreHost, restoreResultEntry.RestoreHost },
                    { Schema.Results.RestoreTypes, restoreResultEntry.RestoreType },
                    { Schema.Results.BackupLocation, offsiteServerAddress},
                    { Schema.Results.BackupLocationType, LocationType.Offsite},
                    { Schema.Results.EncryptionKeyCheck, "0"}
                };
                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }

            HandleOperationVolumeAndMappingInsert(restoreResultEntry);
        }

        /// <summary>
        /// Reads every row with no filter or order and maps each one through PopulateResultEntry,
        /// which costs one more query per row for its volumes. An empty table gives an empty list,
        /// never null.
        /// </summary>
        public List<ResultEntry> GetAllResultEntries()
        {
            List<ResultEntry> resultEntries = new List<ResultEntry>();
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.SelectAllColumns();
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.Results.TableName);
                queryBuilder.BuildCommand();
                // PopulateResultEntry issues its own volume query for each row while this reader
                // is still open.
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        ResultEntry resultEntry = PopulateResultEntry(reader);
                        resultEntries.Add(resultEntry);
                    }
                }
            }
            return resultEntries;
        }

        /// <summary>
        /// Lists the version timestamp and key check of each OffsiteCopy row that is still
        /// Available and whose result is neither Failed nor Cancelled. Each item has the shape that
        /// UpdateOffsiteResultEntryIsDeletedColumn takes, so a caller can pass one back to mark
        /// that version Missing.
        /// </summary>
        public List<AosVersionDetails> GetAllAvailableOffsiteCopyResultEntries()
        {
            List<AosVersionDetails> resultEntries = new List<AosVersionDetails>();
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.SelectAllColumns();
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.Results.TableName);
                // All four conditions apply together. For example, an Available OffsiteCopy row
                // whose Result is Failed is left out, and so is a successful one already marked
                // Missing.
                queryBuilder.AddWhere(Schema.Results.OperationType.Name, Comparison.Equals, JobOperationTypes.OffsiteCopy, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.UnvailableReason.Name, Comparison.Equals, UnavailableReason.Available, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.Result.Name, Comparison.DoesntEqual, ResultType.Failed, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.Result.Name, Comparison.DoesntEqual, ResultType.Cancelled, ComparisonMode.ColumnToValue);
                queryBuilder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // FromBinary undoes the UTC ToBinary of the insert, so the timestamp comes
                        // back with DateTimeKind.Utc and converts back to the same stored long
                        // when passed to UpdateOffsiteResultEntryIsDeletedColumn.
                        var versionTimestamp = DateTime.FromBinary(reader.ParseDataRowMember<long>(Schema.Results.VersionTimeStamp.Name));
                        var keyCheck = reader.ParseDataRowMember<string>(Schema.Results.EncryptionKeyCheck.Name);

                        resultEntries.Add(new AosVersionDetails { KeyCheckValue = keyCheck, VersionTimestamp = versionTimestamp });
                    }
                }
            }
            return resultEntries;
        }

        /// <summary>
        /// Returns at most limit rows, newest OperationTimeStamp first. Only Backup, OffsiteCopy
        /// and Restore add a type filter, each by exact equality. Any other value, such as
        /// OffsiteRestore or a combination of flags, adds no filter and so returns the newest rows
        /// of every type.
        /// </summary>
        public List<ResultEntry> GetLatestResultEntry(int limit, JobOperationTypes jobOperationType)
        {
            List<ResultEntry> resultEntries = new List<ResultEntry>();
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.SelectAllColumns();
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.Results.TableName);
                if (jobOperationType == JobOperationTypes.Backup)
                {
                    queryBuilder.AddWhere(Schema.Results.OperationType.Name, Comparison.Equals, JobOperationTypes.Backup, ComparisonMode.ColumnToValue);
                }
                if (jobOperationType == JobOperationTypes.OffsiteCopy)
                {
                    queryBuilder.AddWhere(Schema.Results.OperationType.Name, Comparison.Equals, JobOperationTypes.OffsiteCopy, ComparisonMode.ColumnToValue);
                }
                if (jobOperationType == JobOperationTypes.Restore)
                {
                    queryBuilder.AddWhere(Schema.Results.OperationType.Name, Comparison.Equals, JobOperationTypes.Restore, ComparisonMode.ColumnToValue);
                }
                // Ordering on the binary column works because every stored value comes from a UTC
                // DateTime. Its ToBinary is the tick count with the same kind bits set, so numeric
                // order matches time order.
                queryBuilder.AddOrderBy(Schema.Results.OperationTimeStamp.Name, Sorting.Descending, ComparisonMode.NoValue);
                // With limit 5 and twelve matching rows, only the five with the latest operation
                // time are read.
                queryBuilder.LimitRecords = limit;
                queryBuilder.BuildCommand();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        ResultEntry resultEntry = PopulateResultEntry(reader);
                        resultEntries.Add(resultEntry);
                    }
                }
            }
            return resultEntries;
        }

        /// <summary>
        /// Returns rows whose operation time is strictly after fromDate, oldest first. fromDate is
        /// converted to UTC before ToBinary to match the stored form, and a row at exactly fromDate
        /// is excluded.
        /// </summary>
        public List<ResultEntry> GetResultEntriesByDate(DateTime fromDate)
        {
            List<ResultEntry> resultEntries = new List<ResultEntry>();
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.SelectAllColumns();
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.Results.TableName);
                queryBuilder.AddWhere(Schema.Results.OperationTimeStamp.Name, Comparison.GreaterThan, fromDate.ToUniversalTime().ToBinary(), ComparisonMode.ColumnToValue);
                queryBuilder.AddOrderBy(Schema.Results.OperationTimeStamp.Name, Sorting.Ascending, ComparisonMode.NoValue);
                queryBuilder.BuildCommand();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        ResultEntry resultEntry = PopulateResultEntry(reader);
                        resultEntries.Add(resultEntry);
                    }
                }
            }
            return resultEntries;
        }

        /// <summary>
        /// Returns null when no row has this job id. The loop overwrites on each row, so if several
        /// rows share the id, the last one the reader yields is returned. jobId is compared in the
        /// text form the caller passes.
        /// </summary>
        public ResultEntry GetResultEntryByJobId(string jobId)
        {
            ResultEntry resultEntry = null;
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.SelectAllColumns();
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.Results.TableName);
                queryBuilder.AddWhere(Schema.Results.JobId.Name, Comparison.Equals, jobId, ComparisonMode.ColumnToValue);
                queryBuilder.BuildCommand();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        resultEntry = PopulateResultEntry(reader);
                    }
                }
            }
            return resultEntry;
        }

        /// <summary>
        /// Finds the scheduled Backup row with the highest rowid and returns null when there is
        /// none. The cast holds because the filter admits only Backup rows, for which
        /// PopulateResultEntry builds a BackupResultEntry.
        /// </summary>
        public BackupResultEntry GetLatestBackupResultEntry()
        {
            BackupResultEntry backupResultEntry = null;
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.SelectAllColumns();
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.Results.TableName);
                // Ordering by rowid instead of OperationTimeStamp picks the row with the highest
                // rowid, which need not be the one with the latest operation time.
                queryBuilder.AddOrderBy("rowid", Sorting.Descending, ComparisonMode.ColumnToValue);
                // Scheduled is matched against true, so rows with Scheduled false are never
                // returned.
                queryBuilder.AddWhere(Schema.Results.Scheduled.Name, Comparison.Equals, true, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.OperationType.Name, Comparison.Equals, JobOperationTypes.Backup, ComparisonMode.ColumnToValue);
                queryBuilder.LimitRecords = 1;
                queryBuilder.BuildCommand();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        backupResultEntry = (BackupResultEntry)PopulateResultEntry(reader);
                    }
                }
            }
            return backupResultEntry;
        }

        /// <summary>
        /// Runs the same query as GetLatestBackupResultEntry for scheduled OffsiteCopy rows.
        /// PopulateResultEntry has no OffsiteCopy branch, so the result is a base ResultEntry, or
        /// null when none exists.
        /// </summary>
        public ResultEntry GetLatestOffsiteCopyResultEntry()
        {
            ResultEntry resultEntry = null;
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.SelectAllColumns();
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.Results.TableName);
                queryBuilder.AddOrderBy("rowid", Sorting.Descending, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.Scheduled.Name, Comparison.Equals, true, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.OperationType.Name, Comparison.Equals, JobOperationTypes.OffsiteCopy, ComparisonMode.ColumnToValue);
                queryBuilder.LimitRecords = 1;
                queryBuilder.BuildCommand();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        resultEntry = PopulateResultEntry(reader);
                    }
                }
            }
            return resultEntry;
        }

        /// <summary>
        /// Returns one page of history rows plus the total number of matching rows, using two
        /// queries on one builder: first a count with the filters, then all columns with the same
        /// filters, sort order and page limit. jobOperationType is tested as flags, so Backup |
        /// Restore returns both kinds. Dates are exclusive bounds, and a null resultTypes skips
        /// result filtering.
        /// </summary>
        public OperationHistoryPaged GetOperationHistory(JobOperationTypes jobOperationType, DateTime? fromDate, DateTime? toDate, List<ResultType> resultTypes,
            List<ColumnSorting> sortingColumns, int pageSize, int pageIndex)
        {
            // The level variables record which where-group number each filter kind received; they
            // stay 0 for groups that are not created.
            int totalEntries = 0;
            int fromDateLevel = 0;
            int resultFilterLevel = 0;
            int jobTypeLevel = 0;
            List<OperationHistory> operationHistoryList = new List<OperationHistory>();

            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectCount();
                queryBuilder.SelectFromTable(Schema.Results.TableName);

                // Where levels are numbered in creation order and created only when needed, so the
                // numbers shift. With both dates null and resultTypes given, job types get level 1
                // and results level 2; add a toDate and dates take 2 while results move to 3.
                // Conditions sharing a level form one group, and LogicOperator.Or joins them
                // within it.
                int currentLevel = 0;
                queryBuilder.AddWhereLevel(++currentLevel);
                jobTypeLevel = currentLevel;
                if (fromDate.HasValue || toDate.HasValue)
                {
                    queryBuilder.AddWhereLevel(++currentLevel);
                    fromDateLevel = currentLevel;
                }
                if (resultTypes != null)
                {
                    queryBuilder.AddWhereLevel(++currentLevel);
                    resultFilterLevel = currentLevel;
                }

                // Each flag set in jobOperationType adds an Or test to the job-type group; for
                // Backup | OffsiteCopy the group matches rows whose OperationType is Backup or
                // OffsiteCopy. HasFlag is true for each part of a combined value, which lets one
                // call request several types.
                if (jobOperationType.HasFlag(JobOperationTypes.Backup))
                {
                    queryBuilder.AddWhere(Schema.Results.OperationType.Name, Comparison.Equals, JobOperationTypes.Backup, jobTypeLevel, ComparisonMode.ColumnToValue, LogicOperator.Or);
                }
                if (jobOperationType.HasFlag(JobOperationTypes.Restore))
                {
                    queryBuilder.AddWhere(Schema.Results.OperationType.Name, Comparison.Equals, JobOperationTypes.Restore, jobTypeLevel, ComparisonMode.ColumnToValue, LogicOperator.Or);
                }
                if (jobOperationType.HasFlag(JobOperationTypes.OffsiteRestore))
                {
                    queryBuilder.AddWhere(Schema.Results.OperationType.Name, Comparison.Equals, JobOperationTypes.OffsiteRestore, jobTypeLevel, ComparisonMode.ColumnToValue, LogicOperator.Or);
                }
                if (jobOperationType.HasFlag(JobOperationTypes.OffsiteCopy))
                {
                    queryBuilder.AddWhere(Schema.Results.OperationType.Name, Comparison.Equals, JobOperationTypes.OffsiteCopy, jobTypeLevel, ComparisonMode.ColumnToValue, LogicOperator.Or);
                }

                // fromDate and toDate share one group without Or, so when both are given a row
                // must lie strictly between them; either one can also be given alone.
                if (fromDate.HasValue)
                {
                    queryBuilder.AddWhere(Schema.Results.OperationTimeStamp.Name, Comparison.GreaterThan, fromDate.Value.ToUniversalTime().ToBinary(), fromDateLevel, ComparisonMode.ColumnToValue);
                }
                if (toDate.HasValue)
                {
                    queryBuilder.AddWhere(Schema.Results.OperationTimeStamp.Name, Comparison.LessThan, toDate.Value.ToUniversalTime().ToBinary(), fromDateLevel, ComparisonMode.ColumnToValue);
                }

                // Each requested result type adds an Or test, so a list of Failed and Cancelled
                // matches rows with either result.
                if (resultTypes != null)
                {
                    foreach (var resultType in resultTypes)
                    {
                        queryBuilder.AddWhere(Schema.Results.Result.Name, Comparison.Equals, resultType, resultFilterLevel, ComparisonMode.ColumnToValue, LogicOperator.Or);
                    }
                }


                // The first build runs the count query; totalEntries stays 0 if the reader yields
                // no row.
                queryBuilder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        totalEntries = reader.GetInt32(0);
                    }
                }
                // Switching the same builder from count to all columns keeps every where group, so
                // the page and the total are taken over the same rows.
                queryBuilder.SelectAllColumns();

                // Without caller sorting, the page is ordered by OperationTimeStamp alone, in
                // whichever direction SortAsc holds on a new ColumnSorting.
                if (sortingColumns == null)
                {
                    sortingColumns = new List<ColumnSorting>
                    {
                        new ColumnSorting
                        {
                            ColumnName = Schema.Results.OperationTimeStamp.Name,
                        }
                    };
                }

                foreach (var sorting in sortingColumns)
                {
                    // Entries with an empty column name are skipped rather than rejected. The
                    // variable direction holds the sort expression, and its direction comes from
                    // SortAsc.
                    if (!string.IsNullOrEmpty(sorting.ColumnName))
                    {
                        string direction = sorting.ColumnName;

                        // When more than one sort column is given, the timestamp term becomes
                        // OperationTimeStamp / TicksPerMinute, where TicksPerMinute is
                        // 600,000,000. Two operations 20 seconds apart then differ by about 0.33
                        // on this key, or by nothing when the division truncates to whole numbers,
                        // so the next sort column decides their order within a one-minute span.
                        // With a single sort column the raw timestamp is used.
                        if (sortingColumns.Count > 1 && direction == Schema.Results.OperationTimeStamp.Name)
                        {
                            direction = Schema.Results.OperationTimeStamp.Name + " / " + TimeSpan.TicksPerMinute;
                        }
                        queryBuilder.AddOrderBy(direction, sorting.SortAsc ? Sorting.Ascending : Sorting.Descending, ComparisonMode.ColumnToValue);
                    }
                }

                // A pageSize of -1 or lower returns all rows. Otherwise the offset is pageIndex *
                // pageSize, so pageSize 20 and pageIndex 2 skip 40 rows and return up to 20, the
                // third page with a zero-based index.
                if (pageSize > -1)
                {
                    queryBuilder.LimitClause = new LimitClause(pageIndex * pageSize, pageSize);
                }

                queryBuilder.BuildCommand();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var operationHistory = PopulateOperationHistory(reader, jobOperationType.HasFlag(JobOperationTypes.OffsiteCopy));
                        var operationType = reader.ParseDataRowMember<JobOperationTypes>(Schema.Results.OperationType.Name);
                        operationHistoryList.Add(operationHistory);
                    }
                    // Called once after all rows are mapped, after PopulateOperationHistory has
                    // passed each Physical row's location through ReplaceVolumeIdWithDriveLetter.
                    PhysicalBackup.Common.Utilities.ClearCachedDriveLetters();
                }
            }

            // TotalEntries counts all matching rows, not just this page, so a caller can work out
            // the page count: 45 matches at pageSize 20 give three pages.
            return new OperationHistoryPaged { OperationHistoryList = operationHistoryList, TotalEntries = totalEntries };
        }

        /// <summary>
        /// Pages through Backup rows whose UnavailableReason is Available or
        /// MissingDueToEncryptionChange, newest operation first, using one builder for the count
        /// and then the page, as GetOperationHistory does. No Result filter is added, so failed and
        /// cancelled backups are counted and listed too.
        /// </summary>
        public OperationHistoryPaged GetRetainedBackupVersions(int pageSize, int pageIndex)
        {
            List<OperationHistory> operationHistoryList = new List<OperationHistory>();

            int totalEntries = 0;
            int groupStartLevel = 0;
            int jobTypeLevel = 0;
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.SelectCount();
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.Results.TableName);
                int currentLevel = 0;
                // Level 1 holds the two reason tests joined by Or and level 2 holds the operation
                // type, so a row qualifies when its reason is either value and it is a Backup row.
                queryBuilder.AddWhereLevel(++currentLevel);
                groupStartLevel = currentLevel;
                queryBuilder.AddWhereLevel(++currentLevel);
                jobTypeLevel = currentLevel;
                // The order is set before the count query runs. It must still be in place at the
                // second build, where it decides which rows fall on each page.
                queryBuilder.AddOrderBy(Schema.Results.OperationTimeStamp.Name, Sorting.Descending, ComparisonMode.NoValue);
                queryBuilder.AddWhere(Schema.Results.UnvailableReason.Name, Comparison.Equals, UnavailableReason.Available, groupStartLevel, ComparisonMode.ColumnToValue, LogicOperator.Or);
                queryBuilder.AddWhere(Schema.Results.UnvailableReason.Name, Comparison.Equals, UnavailableReason.MissingDueToEncryptionChange, groupStartLevel, ComparisonMode.ColumnToValue, LogicOperator.Or);
             
                queryBuilder.AddWhere(Schema.Results.OperationType.Name, Comparison.Equals, JobOperationTypes.Backup, jobTypeLevel,
                    ComparisonMode.ColumnToValue);
                queryBuilder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        totalEntries = reader.GetInt32(0);
                    }
                }
                // A pageSize of -1 or lower skips the limit and returns every retained version.
                queryBuilder.SelectAllColumns();
                if (pageSize > -1)
                {
                    queryBuilder.LimitClause = new LimitClause(pageIndex * pageSize, pageSize);
                }
                queryBuilder.BuildCommand();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var operationHistory = PopulateOperationHistory(reader);
                        operationHistoryList.Add(operationHistory);
                    }
                    // Runs after the page's drive-letter replacements in PopulateOperationHistory,
                    // as in GetOperationHistory.
                    PhysicalBackup.Common.Utilities.ClearCachedDriveLetters();
                }
            }
            return new OperationHistoryPaged { OperationHistoryList = operationHistoryList, TotalEntries = totalEntries };
        }

        /// <summary>
        /// Works the same way as GetRetainedBackupVersions but for OffsiteCopy rows. Rows marked
        /// Missing or with a location or realm reason are left out of both the count and the page.
        /// </summary>
        public OperationHistoryPaged GetRetainedOffsiteVersions(int pageSize, int pageIndex)
        {
            List<OperationHistory> operationHistoryList = new List<OperationHistory>();

            int totalEntries = 0;
            int groupStartLevel = 0;
            int jobTypeLevel = 0;
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.SelectCount();
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.Results.TableName);
                int currentLevel = 0;
                queryBuilder.AddWhereLevel(++currentLevel);
                groupStartLevel = currentLevel;
                queryBuilder.AddWhereLevel(++currentLevel);
                jobTypeLevel = currentLevel;
                queryBuilder.AddOrderBy(Schema.Results.OperationTimeStamp.Name, Sorting.Descending, ComparisonMode.NoValue);
                queryBuilder.AddWhere(Schema.Results.UnvailableReason.Name, Comparison.Equals, UnavailableReason.Available, groupStartLevel, ComparisonMode.ColumnToValue, LogicOperator.Or);
                queryBuilder.AddWhere(Schema.Results.UnvailableReason.Name, Comparison.Equals, UnavailableReason.MissingDueToEncryptionChange, groupStartLevel, ComparisonMode.ColumnToValue, LogicOperator.Or);
                queryBuilder.AddWhere(Schema.Results.OperationType.Name, Comparison.Equals, JobOperationTypes.OffsiteCopy, jobTypeLevel, ComparisonMode.ColumnToValue);
                queryBuilder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        totalEntries = reader.GetInt32(0);
                    }
                }
                queryBuilder.SelectAllColumns();
                if (pageSize > -1)
                {
                    queryBuilder.LimitClause = new LimitClause(pageIndex * pageSize, pageSize);
                }
                queryBuilder.BuildCommand();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var operationHistory = PopulateOperationHistory(reader);
                        operationHistoryList.Add(operationHistory);
                    }
                    PhysicalBackup.Common.Utilities.ClearCachedDriveLetters();
                }
            }
            return new OperationHistoryPaged { OperationHistoryList = operationHistoryList, TotalEntries = totalEntries };
        }

        /// <summary>
        /// Returns every stored version number from the General table, preceded by a seeded 0. The
        /// list is never empty: an empty table yields [0], and with versions 3 and 5 stored the
        /// result is 0 followed by 3 and 5 in the order the reader yields them.
        /// </summary>
        public List<int> GetDatabaseVersion()
        {
            List<int> versions = new List<int> { 0 };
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

        /// <summary>
        /// Appends a version row and keeps earlier rows, so GetDatabaseVersion can return several
        /// values.
        /// </summary>
        public void InsertVersion(int databaseVersion)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Insert;
                queryBuilder.SelectFromTable(Schema.General.TableName);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>
                {
                    { Schema.General.Version, databaseVersion }
                };
                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads the ResultData text, Scheduled flag and OperationType of every results row as
        /// tuples. It bypasses PopulateResultEntry and so runs no volume queries, and nothing is
        /// filtered or ordered.
        /// </summary>
        public List<(bool scheduled, string resultData, JobOperationTypes operationType)> GetFromResultData()
        {
            List<(bool scheduled, string resultData, JobOperationTypes operationType)> resultDataList = new List<(bool scheduled, string resultData, JobOperationTypes operationType)>();

            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.SelectAllColumns();
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.Results.TableName);
                queryBuilder.BuildCommand();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var resultData = reader.ParseDataRowMember<string>(Schema.Results.ResultData.Name);
                        var scheduled = reader.ParseDataRowMember<bool>(Schema.Results.Scheduled.Name);
                        var operationType = reader.ParseDataRowMember<JobOperationTypes>(Schema.Results.OperationType.Name);
                        resultDataList.Add((scheduled, resultData, operationType));
                    }
                }
            }

            return resultDataList;
        }

        /// <summary>
        /// Rewrites the stored row whose JobId matches and then links any volumes not already
        /// linked. Result, operation type, TimeStamp, location, key check and unavailable reason
        /// are not in the update set, so they keep their inserted values. The method returns true
        /// whenever no exception is thrown, even if no row had this job id.
        /// </summary>
        public bool UpdateBackupResultEntry(BackupResultEntry backupResultEntry, bool scheduled)
        {
            bool result = false;
            using (var command = context.CreateCommand())
            {
                string serializedErrors = null;
                if (backupResultEntry.ExtendedErrors != null && backupResultEntry.ExtendedErrors.Count > 0)
                {
                    serializedErrors = JsonConvert.SerializeObject(backupResultEntry.ExtendedErrors);
                }
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.Results.TableName);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>
                {
                    { Schema.Results.Scheduled, scheduled },
                    { Schema.Results.RealmId, backupResultEntry.RealmId },
                    { Schema.Results.VersionTimeStamp, backupResultEntry.VersionTimestamp.ToUniversalTime().ToBinary() },
                    { Schema.Results.OperationTimeStamp, backupResultEntry.OperationTimeStamp.ToUniversalTime().ToBinary() },
                    { Schema.Results.Duration, backupResultEntry.Duration },
                    { Schema.Results.DbErrorText, backupResultEntry.DbErrorText },
                    { Schema.Results.ExtendedErrors, serializedErrors },
                    { Schema.Results.Exception, backupResultEntry.Exception },
                    { Schema.Results.ChangedBytes, backupResultEntry.ChangedBytes },
                    { Schema.Results.OriginalSize, backupResultEntry.OriginalSize },
                    { Schema.Results.CompressedSize, backupResultEntry.CompressedSize },
                    { Schema.Results.MachineName, backupResultEntry.MachineName },
                    { Schema.Results.MachineRequiresUefi, backupResultEntry.MachineRequiresUefi },
                    { Schema.Results.OsVersion, backupResultEntry.OsVersion },
                    { Schema.Results.StartFromScratchDetected, backupResultEntry.StartFromScratchDetected },
                };
                // The filter is the JobId string alone; OperationType is not part of it.
                queryBuilder.AddWhere(Schema.Results.JobId.Name, Comparison.Equals, backupResultEntry.JobId.ToString(), ComparisonMode.ColumnToValue);
                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();

                // Mapping rows are added only for volumes not yet linked to this job, so updating
                // the same job twice does not link the same volume twice.
                foreach (var operatingVolume in backupResultEntry.OperatingVolumes)
                {
                    // A volume is identified by name only. The letter passed to
                    // InsertOperatingVolume is stored once and is not refreshed when the same name
                    // comes back with another letter.
                    var volumeId = GetVolumeIdByName(operatingVolume.VolumeName);
                    if (string.IsNullOrEmpty(volumeId))
                    {
                        volumeId = InsertOperatingVolume(operatingVolume.VolumeName, operatingVolume.VolumeLetter);
                    }
                    if (!MappingExists(backupResultEntry.JobId.ToString(), volumeId))
                    {
                        InsertMappingResultToOpertaingVolume(backupResultEntry.JobId.ToString(), volumeId);
                    }
                }

                result = true;
            }
            return result;
        }

        /// <summary>
        /// Works like UpdateBackupResultEntry for restores: it rewrites the row with this job id,
        /// including restore host, path and type, then adds mappings only for volumes not yet
        /// linked. It returns true unless an exception is thrown.
        /// </summary>
        public bool UpdateRestoreResultEntry(RestoreResultEntry restoreResultEntry, bool scheduled)
        {
            bool result = false;
            using (var command = context.CreateCommand())
            {
                string serializedErrors = null;
                if (restoreResultEntry.ExtendedErrors != null && restoreResultEntry.ExtendedErrors.Count > 0)
                {
                    serializedErrors = JsonConvert.SerializeObject(restoreResultEntry.ExtendedErrors);
                }
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.Results.TableName);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>
                {
                    { Schema.Results.Scheduled, scheduled },
                    { Schema.Results.RealmId, restoreResultEntry.RealmId },
                    { Schema.Results.VersionTimeStamp, restoreResultEntry.VersionTimestamp.ToUniversalTime().ToBinary() },
                    { Schema.Results.OperationTimeStamp, restoreResultEntry.OperationTimeStamp.ToUniversalTime().ToBinary() },
                    { Schema.Results.Duration, restoreResultEntry.Duration },
                    { Schema.Results.DbErrorText, restoreResultEntry.DbErrorText},
                    { Schema.Results.ExtendedErrors, serializedErrors },
                    { Schema.Results.Exception, restoreResultEntry.Exception },
                    { Schema.Results.ChangedBytes, restoreResultEntry.ChangedBytes },
                    { Schema.Results.OriginalSize, restoreResultEntry.OriginalSize },
                    { Schema.Results.CompressedSize, restoreResultEntry.CompressedSize },
                    { Schema.Results.RestoreHost, restoreResultEntry.RestoreHost },
                    { Schema.Results.RestorePath, restoreResultEntry.RestorePath },
                    { Schema.Results.RestoreTypes, restoreResultEntry.RestoreType },
                };

                queryBuilder.AddWhere(Schema.Results.JobId.Name, Comparison.Equals, restoreResultEntry.JobId.ToString(), ComparisonMode.ColumnToValue);
                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();

                // Uses the same find-or-insert volume step and check-before-link step as
                // UpdateBackupResultEntry.
                foreach (var operatingVolume in restoreResultEntry.OperatingVolumes)
                {
                    var volumeId = GetVolumeIdByName(operatingVolume.VolumeName);
                    if (string.IsNullOrEmpty(volumeId))
                    {
                        volumeId = InsertOperatingVolume(operatingVolume.VolumeName, operatingVolume.VolumeLetter);
                    }
                    if (!MappingExists(restoreResultEntry.JobId.ToString(), volumeId))
                    {
                        InsertMappingResultToOpertaingVolume(restoreResultEntry.JobId.ToString(), volumeId);
                    }
                }

                result = true;
            }
            return result;
        }

        /// <summary>
        /// Sets UnavailableReason to Available on every row in the table, of every type and result,
        /// since no where condition is added. It is the only method here that turns Missing or
        /// MissingDueToRealmChange rows back to Available; SetBackupResultAvailable and
        /// SetAosResultAvailable skip those rows.
        /// </summary>
        public bool UpdateResultEntriesIsDeletedColumn()
        {
            bool result = false;
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.Results.TableName);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>
                {
                    { Schema.Results.UnvailableReason, UnavailableReason.Available }
                };
                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Marks as Missing the OffsiteCopy rows with this exact version timestamp whose result is
        /// neither Failed nor Cancelled. The key check narrows the match only when one is given;
        /// with no KeyCheckValue, every such row at that timestamp is marked whatever its key. Rows
        /// already marked for a realm or location change keep that reason.
        /// </summary>
        public bool UpdateOffsiteResultEntryIsDeletedColumn(AosVersionDetails aosVersionDetails)
        {
            bool result = false;
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.Results.TableName);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>
                {
                    { Schema.Results.UnvailableReason, UnavailableReason.Missing }
                };
                if (!string.IsNullOrEmpty(aosVersionDetails.KeyCheckValue))
                {
                    queryBuilder.AddWhere(Schema.Results.EncryptionKeyCheck.Name, Comparison.Equals, aosVersionDetails.KeyCheckValue, ComparisonMode.ColumnToValue);
                }
                queryBuilder.AddWhere(Schema.Results.OperationType.Name, Comparison.Equals, JobOperationTypes.OffsiteCopy, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.Result.Name, Comparison.DoesntEqual, ResultType.Failed, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.Result.Name, Comparison.DoesntEqual, ResultType.Cancelled, ComparisonMode.ColumnToValue);
                // The timestamp must equal the stored value exactly; values from
                // GetAllAvailableOffsiteCopyResultEntries convert back to the same long.
                queryBuilder.AddWhere(Schema.Results.VersionTimeStamp.Name, Comparison.Equals, aosVersionDetails.VersionTimestamp.ToUniversalTime().ToBinary(), ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.UnvailableReason.Name, Comparison.DoesntEqual, UnavailableReason.MissingDueToRealmChange, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.UnvailableReason.Name, Comparison.DoesntEqual, UnavailableReason.MissingDueToBackUpLocationChange, ComparisonMode.ColumnToValue);
                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Marks as Missing every Backup row at this exact version timestamp that did not fail or
        /// get cancelled. No reason filter is set, so any earlier unavailable reason is
        /// overwritten. A Local or Utc value naming the same instant gives the same key, while an
        /// Unspecified value is treated as local by ToUniversalTime.
        /// </summary>
        public bool UpdateResultEntryIsDeletedColumn(DateTime timeStamp)
        {
            bool result = false;
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.Results.TableName);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>
                {
                    { Schema.Results.UnvailableReason, UnavailableReason.Missing }
                };
                queryBuilder.AddWhere(Schema.Results.OperationType.Name, Comparison.Equals, JobOperationTypes.Backup, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.Result.Name, Comparison.DoesntEqual, ResultType.Failed, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.Result.Name, Comparison.DoesntEqual, ResultType.Cancelled, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.VersionTimeStamp.Name, Comparison.Equals, timeStamp.ToUniversalTime().ToBinary(), ComparisonMode.ColumnToValue);
                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Sets SyncedWithCmc to true on the rows whose job id appears among the given history
        /// entries, in one update using an In condition over their string ids. Rows with other job
        /// ids are untouched.
        /// </summary>
        public void UpdateResultsSyncedWithCmc(List<OperationHistory> operationHistoryList)
        {
            List<string> jobIds = new List<string>();
            foreach (var operationHistory in operationHistoryList)
            {
                jobIds.Add(operationHistory.JobId.ToString());
            }

            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.Results.TableName);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>
                {
                    { Schema.Results.SyncedWithCmc, true }
                };
                queryBuilder.AddWhere(Schema.Results.JobId.Name, Comparison.In, jobIds.ToArray(), ComparisonMode.ColumnToValue);

                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Marks Backup rows that neither failed nor were cancelled, and whose key check is not
        /// currentKey, as MissingDueToEncryptionChange. Rows already Missing or
        /// MissingDueToRealmChange keep their reason, while a location-change reason is
        /// overwritten. GetRetainedBackupVersions still lists these rows, and
        /// SetBackupResultAvailable can return them to Available once location, realm and key check
        /// match.
        /// </summary>
        public void SetBackupResultEncryptionUnavailable(string currentKey)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.Results.TableName);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>
                {
                    { Schema.Results.UnvailableReason, UnavailableReason.MissingDueToEncryptionChange }
                };

                // Each exclusion uses Comparison.IsNot, and all six conditions have to hold
                // together for a row to change.
                queryBuilder.AddWhere(Schema.Results.UnvailableReason.Name, Comparison.IsNot, UnavailableReason.Missing, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.UnvailableReason.Name, Comparison.IsNot, UnavailableReason.MissingDueToRealmChange, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.OperationType.Name, Comparison.Equals, JobOperationTypes.Backup, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.EncryptionKeyCheck.Name, Comparison.IsNot, currentKey, ComparisonMode.ColumnToValue);

                queryBuilder.AddWhere(Schema.Results.Result.Name, Comparison.IsNot, ResultType.Failed, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.Result.Name, Comparison.IsNot, ResultType.Cancelled, ComparisonMode.ColumnToValue);

                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Marks Backup rows stored under any location other than backupLoaction as
        /// MissingDueToBackUpLocationChange. It skips Missing and realm-change rows and failed or
        /// cancelled results. The comparison is on exact text, which for backups is the
        /// GetCombinedFullPath value from InsertBackupResultEntry, so a path written in any other
        /// form counts as different.
        /// </summary>
        public void SetBackupResultBackUpLocationUnavailable(string backupLoaction)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.Results.TableName);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>
                {
                    { Schema.Results.UnvailableReason, UnavailableReason.MissingDueToBackUpLocationChange }
                };

                queryBuilder.AddWhere(Schema.Results.UnvailableReason.Name, Comparison.IsNot, UnavailableReason.Missing, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.UnvailableReason.Name, Comparison.IsNot, UnavailableReason.MissingDueToRealmChange, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.OperationType.Name, Comparison.Equals, JobOperationTypes.Backup, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.BackupLocation.Name, Comparison.IsNot, backupLoaction, ComparisonMode.ColumnToValue);

                queryBuilder.AddWhere(Schema.Results.Result.Name, Comparison.IsNot, ResultType.Failed, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.Result.Name, Comparison.IsNot, ResultType.Cancelled, ComparisonMode.ColumnToValue);

                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Marks every Backup row that did not fail or get cancelled and is not already Missing as
        /// MissingDueToRealmChange. It takes no realm id, so rows are marked regardless of their
        /// realm. Encryption and location reasons are overwritten, and SetBackupResultAvailable
        /// skips realm-change rows, so they become Available again only through
        /// UpdateResultEntriesIsDeletedColumn.
        /// </summary>
        public void SetBackupResultBackUpRealmIdUnavailable()
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.Results.TableName);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>
                {
                    { Schema.Results.UnvailableReason, UnavailableReason.MissingDueToRealmChange }
                };

                queryBuilder.AddWhere(Schema.Results.UnvailableReason.Name, Comparison.IsNot, UnavailableReason.Missing, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.OperationType.Name, Comparison.Equals, JobOperationTypes.Backup, ComparisonMode.ColumnToValue);

                queryBuilder.AddWhere(Schema.Results.Result.Name, Comparison.IsNot, ResultType.Failed, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.Result.Name, Comparison.IsNot, ResultType.Cancelled, ComparisonMode.ColumnToValue);

                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }


        /// <summary>
        /// Turns Backup rows back to Available when they match the given location, realm id and key
        /// check and are neither Missing nor marked for a realm change. In practice this revives
        /// rows held for an encryption or location change. Failed and cancelled results are not
        /// excluded here, unlike in the marking methods.
        /// </summary>
        public void SetBackupResultAvailable(string newEncryptionKeyCheck, string newBackupLocation, string realmId)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.Results.TableName);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>
                {
                    { Schema.Results.UnvailableReason, UnavailableReason.Available }
                };
                queryBuilder.AddWhere(Schema.Results.UnvailableReason.Name, Comparison.IsNot, UnavailableReason.MissingDueToRealmChange, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.UnvailableReason.Name, Comparison.IsNot, UnavailableReason.Missing, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.OperationType.Name, Comparison.Equals, JobOperationTypes.Backup, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.BackupLocation.Name, Comparison.Equals, newBackupLocation, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.RealmId.Name, Comparison.Equals, realmId, ComparisonMode.ColumnToValue);
                // With no key check given, only rows whose EncryptionKeyCheck is NULL match;
                // otherwise the stored text must equal newEncryptionKeyCheck.
                if (String.IsNullOrEmpty(newEncryptionKeyCheck))
                {
                    queryBuilder.AddWhere(Schema.Results.EncryptionKeyCheck.Name, Comparison.IsNull, DBNull.Value, ComparisonMode.NoValue);
                }
                else
                {
                    queryBuilder.AddWhere(Schema.Results.EncryptionKeyCheck.Name, Comparison.Equals, newEncryptionKeyCheck, ComparisonMode.ColumnToValue);
                }

                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Does for OffsiteCopy rows what SetBackupResultBackUpLocationUnavailable does for
        /// backups: rows whose stored server address differs from backupLoaction become
        /// MissingDueToBackUpLocationChange. Missing and realm-change reasons are kept, and failed
        /// or cancelled results are skipped.
        /// </summary>
        public void SetAosResultBackUpLocationUnavailable(string backupLoaction)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.Results.TableName);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>
                {
                    { Schema.Results.UnvailableReason, UnavailableReason.MissingDueToBackUpLocationChange }
                };

                queryBuilder.AddWhere(Schema.Results.UnvailableReason.Name, Comparison.IsNot, UnavailableReason.Missing, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.UnvailableReason.Name, Comparison.IsNot, UnavailableReason.MissingDueToRealmChange, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.OperationType.Name, Comparison.Equals, JobOperationTypes.OffsiteCopy, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.BackupLocation.Name, Comparison.IsNot, backupLoaction, ComparisonMode.ColumnToValue);

                queryBuilder.AddWhere(Schema.Results.Result.Name, Comparison.IsNot, ResultType.Failed, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.Result.Name, Comparison.IsNot, ResultType.Cancelled, ComparisonMode.ColumnToValue);

                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Does for OffsiteCopy rows what SetBackupResultEncryptionUnavailable does for backups,
        /// marking rows whose key check is not currentKey as MissingDueToEncryptionChange;
        /// GetRetainedOffsiteVersions still lists them.
        /// </summary>
        public void SetAosResultEncryptionUnavailable(string currentKey)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.Results.TableName);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>
                {
                    { Schema.Results.UnvailableReason, UnavailableReason.MissingDueToEncryptionChange }
                };

                queryBuilder.AddWhere(Schema.Results.UnvailableReason.Name, Comparison.IsNot, UnavailableReason.Missing, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.UnvailableReason.Name, Comparison.IsNot, UnavailableReason.MissingDueToRealmChange, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.OperationType.Name, Comparison.Equals, JobOperationTypes.OffsiteCopy, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.EncryptionKeyCheck.Name, Comparison.IsNot, currentKey, ComparisonMode.ColumnToValue);

                queryBuilder.AddWhere(Schema.Results.Result.Name, Comparison.IsNot, ResultType.Failed, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.Result.Name, Comparison.IsNot, ResultType.Cancelled, ComparisonMode.ColumnToValue);

                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Unlike the Backup version, this one is limited to rows stored under backupLocation.
        /// OffsiteCopy rows at that address that are not Missing and did not fail or get cancelled
        /// become MissingDueToRealmChange. Rows at other addresses are untouched, and location or
        /// encryption reasons at this address are overwritten.
        /// </summary>
        public void SetAosResultBackUpRealmIdUnavailable(string backupLocation)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.Results.TableName);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>
                {
                    { Schema.Results.UnvailableReason, UnavailableReason.MissingDueToRealmChange }
                };

                queryBuilder.AddWhere(Schema.Results.UnvailableReason.Name, Comparison.IsNot, UnavailableReason.Missing, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.OperationType.Name, Comparison.Equals, JobOperationTypes.OffsiteCopy, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.BackupLocation.Name, Comparison.Equals, backupLocation, ComparisonMode.ColumnToValue);

                queryBuilder.AddWhere(Schema.Results.Result.Name, Comparison.IsNot, ResultType.Failed, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.Result.Name, Comparison.IsNot, ResultType.Cancelled, ComparisonMode.ColumnToValue);

                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }


        /// <summary>
        /// Revives OffsiteCopy rows at newBackupLocation whose key check matches, skipping Missing
        /// and realm-change rows. There is no realm id filter here, unlike
        /// SetBackupResultAvailable, so address and key check alone decide. With no key check
        /// given, only rows with a NULL EncryptionKeyCheck match.
        /// </summary>
        public void SetAosResultAvailable(string newEncryptionKeyCheck, string newBackupLocation)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.Results.TableName);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>
                {
                    { Schema.Results.UnvailableReason, UnavailableReason.Available }
                };
                queryBuilder.AddWhere(Schema.Results.UnvailableReason.Name, Comparison.IsNot, UnavailableReason.MissingDueToRealmChange, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.UnvailableReason.Name, Comparison.IsNot, UnavailableReason.Missing, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.OperationType.Name, Comparison.Equals, JobOperationTypes.OffsiteCopy, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.Results.BackupLocation.Name, Comparison.Equals, newBackupLocation, ComparisonMode.ColumnToValue);
                if (String.IsNullOrEmpty(newEncryptionKeyCheck))
                {
                    queryBuilder.AddWhere(Schema.Results.EncryptionKeyCheck.Name, Comparison.IsNull, DBNull.Value, ComparisonMode.NoValue);
                }
                else
                {
                    queryBuilder.AddWhere(Schema.Results.EncryptionKeyCheck.Name, Comparison.Equals, newEncryptionKeyCheck, ComparisonMode.ColumnToValue);
                }

                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Rewrites BackupLocation to newBackupLocation on every row holding exactly
        /// oldBackupLocation, whatever its operation type, location type or reason. After it runs,
        /// SetBackupResultAvailable and SetAosResultAvailable find the moved rows under the new
        /// location.
        /// </summary>
        public void ReplaceBackupLocation(string oldBackupLocation, string newBackupLocation)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Update;
                queryBuilder.SelectFromTable(Schema.Results.TableName);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>
                {
                    { Schema.Results.BackupLocation, newBackupLocation }
                };
                queryBuilder.AddWhere(Schema.Results.BackupLocation.Name, Comparison.Equals, oldBackupLocation, ComparisonMode.ColumnToValue);
                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs after each insert method has written its results row. For each operating volume it
        /// reuses the volume row found by name or inserts a new one, then always adds a mapping
        /// from this job id; unlike the update methods, it does not call MappingExists.
        /// OperatingVolumes must not be null, since foreach over null throws, and an empty list
        /// adds nothing.
        /// </summary>
        private void HandleOperationVolumeAndMappingInsert(ResultEntry resultEntry)
        {
            foreach (var operatingVolume in resultEntry.OperatingVolumes)
            {
                var volumeId = GetVolumeIdByName(operatingVolume.VolumeName);
                if (string.IsNullOrEmpty(volumeId))
                {
                    volumeId = InsertOperatingVolume(operatingVolume.VolumeName, operatingVolume.VolumeLetter);
                }
                InsertMappingResultToOpertaingVolume(resultEntry.JobId.ToString(), volumeId);
            }
        }

        /// <summary>
        /// Creates a volume row under a new random Guid and returns that id as a string, which
        /// callers then store in the mapping row.
        /// </summary>
        private string InsertOperatingVolume(string volumeName, string volumeLetter)
        {
            var volumeId = Guid.NewGuid();
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Insert;
                queryBuilder.SelectFromTable(Schema.OperatingVolumes.TableName);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>
                {
                    { Schema.OperatingVolumes.Id, volumeId },
                    { Schema.OperatingVolumes.VolumeName, volumeName },
                    { Schema.OperatingVolumes.VolumeLetter, volumeLetter },
                };
                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
            return volumeId.ToString();
        }

        /// <summary>
        /// Adds one row linking a job id to a volume id, keyed by its own new Guid. It checks
        /// nothing, so callers decide whether a link already exists.
        /// </summary>
        private void InsertMappingResultToOpertaingVolume(string jobId, string operatingVolumeId)
        {
            var mappingId = Guid.NewGuid();
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.QueryType = QueryType.Insert;
                queryBuilder.SelectFromTable(Schema.ResultToOperatingVolume.TableName);
                queryBuilder.Updates = new Dictionary<FieldProperty, object>
                {
                    { Schema.ResultToOperatingVolume.Id, mappingId },
                    { Schema.ResultToOperatingVolume.JobId, jobId },
                    { Schema.ResultToOperatingVolume.OperatingVolumeId, operatingVolumeId },
                };
                queryBuilder.BuildCommand();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Counts mapping rows for this job and volume pair and reports whether there is at least
        /// one; an empty reader counts as none.
        /// </summary>
        private bool MappingExists(string jobId, string operatingVolumeId)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.SelectCount();
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.ResultToOperatingVolume.TableName);
                queryBuilder.AddWhere(Schema.ResultToOperatingVolume.JobId.Name, Comparison.Equals, jobId, ComparisonMode.ColumnToValue);
                queryBuilder.AddWhere(Schema.ResultToOperatingVolume.OperatingVolumeId.Name, Comparison.Equals, operatingVolumeId, ComparisonMode.ColumnToValue);
                queryBuilder.BuildCommand();
                using (var reader = command.ExecuteReader())
                {
                    return reader.Read() && reader.GetInt32(0) > 0;
                }
            }
        }

        /// <summary>
        /// Looks up a volume id by name and returns "" when no volume has that name, which callers
        /// test with IsNullOrEmpty. Comparison.In is given a single name, so it matches that name
        /// alone. If several rows share the name, the loop keeps the id of the last one read.
        /// </summary>
        private string GetVolumeIdByName(string volumeName)
        {
            var result = "";
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.SelectAllColumns();
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.OperatingVolumes.TableName);
                queryBuilder.AddWhere(Schema.OperatingVolumes.VolumeName.Name, Comparison.In, volumeName, ComparisonMode.ColumnToValue);
                queryBuilder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result = reader.ParseDataRowMember<string>(Schema.OperatingVolumes.Id.Name);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Loads the letter and name of each volume linked to this job by joining the mapping table
        /// to the volume table on the volume id; a job with no mappings gives an empty list.
        /// PopulateGeneralResultEntry calls it once for every row it maps.
        /// </summary>
        private List<OperatingVolume> GetOperatingVolumesByJobId(string jobId)
        {
            List<OperatingVolume> operatingVolumes = new List<OperatingVolume>();
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.SelectAllColumns();
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.ResultToOperatingVolume.TableName);
                queryBuilder.AddWhere(Schema.ResultToOperatingVolume.JobId.Name, Comparison.Equals, jobId, ComparisonMode.ColumnToValue);
                queryBuilder.AddJoin(JoinType.Inner, Schema.OperatingVolumes.TableName, Schema.OperatingVolumes.Id, Comparison.Equals,
                    Schema.ResultToOperatingVolume.TableName, Schema.ResultToOperatingVolume.OperatingVolumeId, ComparisonMode.ColumnToValue);
                queryBuilder.BuildCommand();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        OperatingVolume operatingVolume = new OperatingVolume
                        {
                            VolumeLetter = reader.ParseDataRowMember<string>(Schema.OperatingVolumes.VolumeLetter.Name),
                            VolumeName = reader.ParseDataRowMember<string>(Schema.OperatingVolumes.VolumeName.Name)
                        };
                        operatingVolumes.Add(operatingVolume);
                    }
                }
            }
            return operatingVolumes;
        }

        /// <summary>
        /// Returns true when at least one results row carries this realm id, counting rows of any
        /// operation type, result or unavailable reason. It returns false otherwise, including when
        /// the reader yields nothing.
        /// </summary>
        public bool IsPrimaryBackupAvailable(Guid realmId)
        {
            using (var command = context.CreateCommand())
            {
                var queryBuilder = database.GetCommandBuilder(command);
                queryBuilder.SelectCount();
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(Schema.Results.TableName);
                queryBuilder.AddWhere(Schema.Results.RealmId.Name, Comparison.Equals, realmId.ToString(), ComparisonMode.ColumnToValue);
                queryBuilder.BuildCommand();

                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        if (reader.GetInt32(0) > 0)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Chooses the entry type from the row's OperationType. A Backup row gives a
        /// BackupResultEntry with ServerAddress taken from BackupLocation, and a Restore row gives
        /// a RestoreResultEntry with restore host, type and path. Any other type, such as
        /// OffsiteCopy or OffsiteRestore, gives a plain ResultEntry. Each branch first fills the
        /// shared columns through PopulateGeneralResultEntry, which also queries the volumes.
        /// </summary>
        private ResultEntry PopulateResultEntry(IDataReader reader)
        {
            // Compared as an int against the enum's numeric values; any value equal to neither
            // Backup nor Restore falls through to the base entry.
            var operationType = reader.ParseDataRowMember<int>(Schema.Results.OperationType.Name);
            if (operationType == (int)JobOperationTypes.Backup)
            {
                BackupResultEntry backupResultEntry = new BackupResultEntry();
                PopulateGeneralResultEntry(reader, backupResultEntry);
                backupResultEntry.ServerAddress = reader.ParseDataRowMember<string>(Schema.Results.BackupLocation.Name);
                backupResultEntry.StartFromScratchDetected = reader.ParseDataRowMember<bool>(Schema.Results.StartFromScratchDetected.Name);
                backupResultEntry.OsVersion = reader.ParseDataRowMember<string>(Schema.Results.OsVersion.Name);
                return backupResultEntry;
            }

            if (operationType == (int)JobOperationTypes.Restore)
            {
                var restoreResultEntry = new RestoreResultEntry();
                PopulateGeneralResultEntry(reader, restoreResultEntry);
                restoreResultEntry.RestoreHost = reader.ParseDataRowMember<string>(Schema.Results.RestoreHost.Name);
                restoreResultEntry.RestoreType = reader.ParseDataRowMember<RestoreTypes>(Schema.Results.RestoreTypes.Name);
                restoreResultEntry.RestorePath = reader.ParseDataRowMember<string>(Schema.Results.RestorePath.Name);
                return restoreResultEntry;
            }

            ResultEntry resultEntry = new ResultEntry();
            return PopulateGeneralResultEntry(reader, resultEntry);
        }

        /// <summary>
        /// Fills the columns that every result type shares into the given entry and returns that
        /// same instance, which lets PopulateResultEntry pass subclass entries in. Result, JobId
        /// and RealmId are parsed into their enum and Guid types.
        /// </summary>
        private ResultEntry PopulateGeneralResultEntry(IDataReader reader, ResultEntry resultEntry)
        {
            // FromBinary restores the kind stored by ToBinary, so these values come back as UTC,
            // not local time.
            var operationTimeStamp = DateTime.FromBinary(reader.ParseDataRowMember<long>(Schema.Results.OperationTimeStamp.Name));
            var versionTimeStamp = DateTime.FromBinary(reader.ParseDataRowMember<long>(Schema.Results.VersionTimeStamp.Name));

            resultEntry.OperationTimeStamp = operationTimeStamp;
            resultEntry.VersionTimestamp = versionTimeStamp;
            resultEntry.Duration = reader.ParseDataRowMember<int>(Schema.Results.Duration.Name);
            resultEntry.DbErrorText = reader.ParseDataRowMember<string>(Schema.Results.DbErrorText.Name);
            resultEntry.CompressedSize = reader.ParseDataRowMember<long>(Schema.Results.CompressedSize.Name);
            resultEntry.ChangedBytes = reader.ParseDataRowMember<long>(Schema.Results.ChangedBytes.Name);
            resultEntry.JobId = reader.ParseDataRowMember<Guid>(Schema.Results.JobId.Name);
            resultEntry.OriginalSize = reader.ParseDataRowMember<long>(Schema.Results.OriginalSize.Name);
            resultEntry.RealmId = reader.ParseDataRowMember<Guid>(Schema.Results.RealmId.Name);
            resultEntry.Result = reader.ParseDataRowMember<ResultType>(Schema.Results.Result.Name);
            resultEntry.ECHash = reader.ParseDataRowMember<string>(Schema.Results.EncryptionKeyCheck.Name);
            resultEntry.MachineName = reader.ParseDataRowMember<string>(Schema.Results.MachineName.Name);
            resultEntry.MachineRequiresUefi = reader.ParseDataRowMember<bool>(Schema.Results.MachineRequiresUefi.Name);

            // A NULL column, which inserts and updates write when there were no extended errors,
            // leaves ExtendedErrors unassigned instead of setting an empty list.
            var serializedErrors = reader.ParseDataRowMember<string>(Schema.Results.ExtendedErrors.Name);
            if (serializedErrors != null)
            {
                resultEntry.ExtendedErrors = JsonConvert.DeserializeObject<List<string>>(serializedErrors);
            }

            // Runs one extra query per mapped row while the caller's reader on the results query
            // is still open.
            resultEntry.OperatingVolumes = GetOperatingVolumesByJobId(resultEntry.JobId.ToString());

            return resultEntry;
        }

        /// <summary>
        /// Maps a results row into an OperationHistory for the paged history methods. It reads
        /// every column regardless of operation type, including UnavailableReason and
        /// SyncedWithCmc, so a caller sees each version's state. Unlike PopulateGeneralResultEntry,
        /// it runs no volume query.
        /// </summary>
        private OperationHistory PopulateOperationHistory(IDataReader reader, bool offsiteCopy = false)
        {
            var operationTimeStamp = DateTime.FromBinary(reader.ParseDataRowMember<long>(Schema.Results.OperationTimeStamp.Name));
            var backupVersion = DateTime.FromBinary(reader.ParseDataRowMember<long>(Schema.Results.VersionTimeStamp.Name));
            OperationHistory operationHistory = new OperationHistory
            {
                BackupVersion = backupVersion,
                OperationTimeStamp = operationTimeStamp,
                JobId = reader.ParseDataRowMember<Guid>(Schema.Results.JobId.Name),
                RealmId = reader.ParseDataRowMember<Guid>(Schema.Results.RealmId.Name),
                Duration = reader.ParseDataRowMember<int>(Schema.Results.Duration.Name),
                ResultType = reader.ParseDataRowMember<ResultType>(Schema.Results.Result.Name),
                RestorePath = reader.ParseDataRowMember<string>(Schema.Results.RestorePath.Name),
                RestoreHost = reader.ParseDataRowMember<string>(Schema.Results.RestoreHost.Name),
                OriginalSize = reader.ParseDataRowMember<long>(Schema.Results.OriginalSize.Name),
                ChangedBytes = reader.ParseDataRowMember<long>(Schema.Results.ChangedBytes.Name),
                DbErrorText = reader.ParseDataRowMember<string>(Schema.Results.DbErrorText.Name),
                MachineName = reader.ParseDataRowMember<string>(Schema.Results.MachineName.Name),
                SyncedWithCmc = reader.ParseDataRowMember<bool>(Schema.Results.SyncedWithCmc.Name),
                CompressedSize = reader.ParseDataRowMember<long>(Schema.Results.CompressedSize.Name),
                RestoreType = reader.ParseDataRowMember<RestoreTypes>(Schema.Results.RestoreTypes.Name),
                BackupLocationPath = reader.ParseDataRowMember<string>(Schema.Results.BackupLocation.Name),
                EncyptionKeyCheck = reader.ParseDataRowMember<string>(Schema.Results.EncryptionKeyCheck.Name),
                JobOperationType = reader.ParseDataRowMember<JobOperationTypes>(Schema.Results.OperationType.Name),
                BackupLocationType = reader.ParseDataRowMember<LocationType>(Schema.Results.BackupLocationType.Name),
                UnavailableReason = reader.ParseDataRowMember<UnavailableReason>(Schema.Results.UnvailableReason.Name)
            };

            // Only rows with a Physical location type are passed through
            // ReplaceVolumeIdWithDriveLetter; Offsite rows keep their server address as stored.
            // The paged methods call ClearCachedDriveLetters once their loop ends.
            if (operationHistory.BackupLocationType == LocationType.Physical)
            {
                operationHistory.BackupLocationPath = PhysicalBackup.Common.Utilities.ReplaceVolumeIdWithDriveLetter(operationHistory.BackupLocationPath);
            }

            // The errors land in Warnings here, while PopulateGeneralResultEntry puts the same
            // column in ExtendedErrors; a NULL column leaves Warnings unassigned.
            var serializedErrors = reader.ParseDataRowMember<string>(Schema.Results.ExtendedErrors.Name);
            if (serializedErrors != null)
            {
                operationHistory.Warnings = JsonConvert.DeserializeObject<List<string>>(serializedErrors);
            }

            return operationHistory;
        }
    }
}
