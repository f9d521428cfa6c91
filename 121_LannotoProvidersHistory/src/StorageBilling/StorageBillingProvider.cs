/*
 * Keeps per-location backup folder sizes and per-VM protected data sizes in two storage billing
 * tables and turns them into statistics tagged with month and year. Construction creates the
 * tables if needed and adds the location path and location type columns to older tables.
 * UpdateBackupFolderSize and UpdateProtectedVmDataSize take backup and offsite copy results and
 * insert or update a row keyed by pool, and, for drive rotation pools, also by path and location
 * type. Retention results only rewrite the sizes of existing VM rows. GetStorageBillingStatistics
 * first deletes duplicate VM rows and marks VMs that are no longer configured, then sums sizes
 * separately for ordinary locations and drive rotation locations. Writes run under one static lock
 * and commit through their own database context, and drive rotation flags come either from the
 * configuration helper's SetPoolInfo or from the stored rows.
 */
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.Database.Clauses;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.History;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text;
using StorageBillingVmDetails = Lannoto.Vmb.SharedContracts.Data.History.StorageBillingVmDetails;

namespace Lannoto.Providers.History.StorageBilling
{
    public partial class StorageBillingProvider : IStorageBillingProvider
    {
        /// <summary>
        /// Hands out contexts, query builders and row parsers; each method opens a fresh context
        /// from it with the storage billing connection details.
        /// </summary>
        private readonly IDatabase database;
        /// <summary>
        /// Passed to every GetContext call, so both billing tables live in the one database these
        /// details name.
        /// </summary>
        private readonly ConnectionStringDetails storageBillConnectionStringDetails;
        /// <summary>
        /// Used in the shown code only to build configDataHelper; it is never null after
        /// construction.
        /// </summary>
        private readonly IConfig configProvider;
        /// <summary>
        /// Never null after construction, because a BlankLogProvider replaces a missing one, so the
        /// Trace calls below need no null checks.
        /// </summary>
        private readonly ILogProvider logProvider;
        /// <summary>
        /// Source of pool flags through SetPoolInfo and of the not-configured VM filter through
        /// GetVmsNotConfigured; drive rotation decisions that are not read from stored rows go
        /// through it.
        /// </summary>
        private readonly Helpers.ConfigData configDataHelper;

        /// <summary>
        /// Under this lock you update the objects
        /// </summary>
        private static object updateLock = new object();

        // The current database version
        private readonly int CurrentDatabaseVersion = 2;

        /// <summary>
        /// Initializes a new instance
        /// </summary>
        /// <param name="database">The database to use as a store for provider information</param>
        /// <param name="storageBillConnectionStringDetails">Storage billing database connection string details</param>
        /// <param name="configProvider"></param>
        /// <param name="logProvider"></param>
        public StorageBillingProvider(IDatabase database, ConnectionStringDetails storageBillConnectionStringDetails, IConfig configProvider, ILogProvider logProvider = null)
        {
            // The database, configuration and connection details are required and fail fast with
            // ArgumentNullException; only the log provider is optional.
            this.database = database ?? throw new ArgumentNullException(nameof(database));
            this.configProvider = configProvider ?? throw new ArgumentNullException(nameof(configProvider));
            this.storageBillConnectionStringDetails = storageBillConnectionStringDetails ?? throw new ArgumentNullException(nameof(storageBillConnectionStringDetails));
            this.logProvider = logProvider ?? new BlankLogProvider();
            // The helper receives the already-defaulted log provider, so it must be built after
            // this.logProvider is assigned.
            configDataHelper = new Helpers.ConfigData(this.configProvider, this.logProvider);

            // The tables must exist before the update step reads their column names, so creation
            // runs first. Both steps run on every construction, and each checks before it changes
            // anything, so running them again on an up-to-date database changes nothing.
            CreateStorageBillingV7Schema();

            UpdateStorageBillingV7Schema();
        }

        /// <summary>
        /// Sets the database version if it is not set yet and creates the storage billing tables if they don't already exist.
        /// </summary>
        private void CreateStorageBillingV7Schema()
        {
            // A user version of 0 marks a database whose version was never set, so a new database
            // starts at CurrentDatabaseVersion (2). A database with any other version keeps it
            // here and the update step decides whether to set it. Both tables are created in the
            // same context and committed together.
            using (IDatabaseContext context = database.GetContext(storageBillConnectionStringDetails, false))
            {
                if (context.GetUserVersion() == 0)
                {
                    context.SetUserVersion(CurrentDatabaseVersion);
                }
                context.CreateTableIfNotExists(Helpers.Schema.BackupFolderSize.TableName, Helpers.Schema.BackupFolderSize.Fields.ToList());
                context.CreateTableIfNotExists(Helpers.Schema.ProtectedVmDataSize.TableName, Helpers.Schema.ProtectedVmDataSize.Fields.ToList());
                context.Commit();
            }
        }

        /// <summary>
        /// Update the storage billing database schema for new columns.
        /// </summary>
        private void UpdateStorageBillingV7Schema()
        {
            // Both flags are set together whenever a column is added. databaseUpdated controls the
            // final version write and commit, and updateDBUserVersion controls the reset of drive
            // rotation VM rows.
            bool databaseUpdated = false;
            bool updateDBUserVersion = false;
            using (IDatabaseContext context = database.GetContext(storageBillConnectionStringDetails, false))
            {
                // Column names are compared ignoring case, so a column that already exists under
                // another casing is not added again.
                var backupFolderSizes = context.GetColumnNames(Helpers.Schema.BackupFolderSize.TableName).ToList();
                if (!backupFolderSizes.Any(x => x.Equals(Helpers.Schema.BackupFolderSize.LocationPath.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    // Older tables get a TEXT LocationPath column, which the drive rotation
                    // lookups and updates filter on.
                    context.AddColumn(Helpers.Schema.BackupFolderSize.TableName, Helpers.Schema.BackupFolderSize.LocationPath.Name, "TEXT");
                    databaseUpdated = true;
                    updateDBUserVersion = true;
                }

                var protectedVmDataSizes = context.GetColumnNames(Helpers.Schema.ProtectedVmDataSize.TableName).ToList();
                if (!protectedVmDataSizes.Any(x => x.Equals(Helpers.Schema.ProtectedVmDataSize.LocationPath.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    context.AddColumn(Helpers.Schema.ProtectedVmDataSize.TableName, Helpers.Schema.ProtectedVmDataSize.LocationPath.Name, "TEXT");
                    databaseUpdated = true;
                    updateDBUserVersion = true;
                }

                // This reuses the column list read before LocationPath was added. That does not
                // matter because the list is only searched for BackupLocationType here.
                if (!protectedVmDataSizes.Any(x => x.Equals(Helpers.Schema.ProtectedVmDataSize.BackupLocationType.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    context.AddColumn(Helpers.Schema.ProtectedVmDataSize.TableName, Helpers.Schema.ProtectedVmDataSize.BackupLocationType.Name, "INTEGER");
                    databaseUpdated = true;
                    updateDBUserVersion = true;

                }

                // Once a column was added, VM rows whose pool appears on a folder row flagged as
                // drive rotation are set to IsConfigured = 0. That drops them from every
                // statistics query that filters on IsConfigured = 1 until
                // UpdateProtectedVmDataSize writes them again with IsConfigured true.
                if (updateDBUserVersion)
                {
                    IQueryBuilder qb = database.GetQueryBuilder();
                    qb.QueryType = QueryType.Select;
                    qb.SelectFromTable(Helpers.Schema.BackupFolderSize.TableName);
                    qb.SelectColumn(Helpers.Schema.BackupFolderSize.BackupLocationPoolId.Name);
                    // Drive rotation is taken from the stored IsDriveRotation flag of the folder
                    // rows here, not from configuration.
                    qb.AddWhere(Helpers.Schema.BackupFolderSize.IsDriveRotation.Name, Comparison.Equals, 1);
                    DataTable backupLocationPoolRecords = context.ExecuteQuery(qb.BuildQuery(nameof(UpdateStorageBillingV7Schema)));
                    if (backupLocationPoolRecords.Rows.Count > 0)
                    {
                        // Takes the first selected column of each row, the pool id. A pool id that
                        // appears on several rows only repeats an entry in the IN list.
                        var itemArray = backupLocationPoolRecords.Rows.Cast<DataRow>().Select(r => r[0]).ToArray();
                        IQueryBuilder updateQB = database.GetQueryBuilder();
                        updateQB.QueryType = QueryType.Update;
                        updateQB.SelectFromTable(Helpers.Schema.ProtectedVmDataSize.TableName);
                        updateQB.Updates = new Dictionary<string, dynamic>()
                        {
                            { Helpers.Schema.ProtectedVmDataSize.IsConfigured.Name , 0 }
                        };
                        // Each pool id is quoted with embedded single quotes doubled, and a null
                        // id becomes an empty quoted string; ids A and O'B give 'A','O''B'.
                        updateQB.AddWhere(Helpers.Schema.ProtectedVmDataSize.BackupLocationPoolId.Name, Comparison.In, string.Join(",", itemArray.Select(s => "'" + (s?.ToString()?.Replace("'", "''")) + "'").ToArray()));
                        context.ExecuteNonQuery(updateQB.BuildQuery(nameof(UpdateStorageBillingV7Schema)));
                    }
                }

                // The version write and the commit happen only when a column was added. Otherwise
                // nothing was written and the context is disposed without a commit.
                if (databaseUpdated)
                {
                    context.SetUserVersion(CurrentDatabaseVersion);
                    context.Commit();
                }
            }
        }

        /// <summary>
        /// Billing data is recorded only for NativeBackup or AzureBackup jobs that succeeded and
        /// carry an operation time other than DateTime.MinValue. operationResult is read only when
        /// the type test passes, so every other job type returns false without touching it.
        /// </summary>
        private bool DoesJobSupportBillingData(JobOperationType jobOperationType, BaseOperationResult operationResult, DateTime operationTime)
        {
            if ((jobOperationType == JobOperationType.NativeBackup || jobOperationType == JobOperationType.AzureBackup) && operationResult.JobResult == BaseResult.Success && operationTime != DateTime.MinValue)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Inserts or updates one BackupFolderSize row per pool, or per pool, path and location
        /// type when configuration marks the pool as drive rotation. It returns silently for
        /// operations that DoesJobSupportBillingData rejects.
        /// </summary>
        public void UpdateBackupFolderSize(JobOperationType operationType, BaseOperationResult operationResult, BaseOperationRetrospective operationRetrospective, DateTime operationDateTime, long lastUpdatedTicks)
        {
            if (!DoesJobSupportBillingData(operationType, operationResult, operationDateTime))
            {
                return;
            }

            long latestFolderSize = operationResult.TotalSize;
            // The old-version and obsolete sizes stay 0 and are written as 0 on both insert and
            // update. Free space and disk size come straight from the result.
            long oldVersionFolderSize = 0;
            long obsoleteFolderSize = 0;
            long freeSpace = operationResult.DiskFreeSpace;
            long diskSize = operationResult.DiskSize;
            // These next ones represent the location that item was BACKED UP TO or COPIED TO
            string poolId = null;
            string userAccountId = null;
            LocationType backupLocationtype = LocationType.Unknown;
            bool isDriveRotation = false;
            bool isPrimaryLocation = false;
            string backupLocationId = null;
            string path = null;

            // A backup takes its location from the backed-up-to location, and an offsite copy
            // takes it from the copied-to location; only the copy supplies a user account id. path
            // is that location's ToString() and is what drive rotation rows are matched on. Any
            // other retrospective leaves the id, pool and path null, which ends in the exception
            // below.
            if (operationRetrospective is BackupRetrospective brs)
            {
                backupLocationId = brs.BackedUpToLocation.ID;
                poolId = brs.BackedUpToLocation.BackupLocationPoolId;
                backupLocationtype = brs.BackedUpToLocation.LocationType;
                path = brs.BackedUpToLocation.ToString();
            }
            else if (operationRetrospective is OffsiteCopyRetrospective ocrs)
            {
                backupLocationId = ocrs.CopiedToLocation.ID;
                poolId = ocrs.CopiedToLocation.BackupLocationPoolId;
                userAccountId = ocrs.UserId;
                backupLocationtype = ocrs.CopiedToLocation.LocationType;
                path = ocrs.CopiedToLocation.ToString();
            }

            // Pool flags are fetched before the id check, so this call also runs with a null pool
            // id when the retrospective type is not recognised.
            configDataHelper.SetPoolInfo(poolId, out isPrimaryLocation, out isDriveRotation);

            if (string.IsNullOrEmpty(backupLocationId))
            {
                // A missing location id aborts before any database work, with a
                // NullReferenceException carrying the variable name.
                throw new NullReferenceException(nameof(backupLocationId));
            }

            // The lock is static, so this read-then-write is serialized against every other locked
            // write path of every instance in this process. Two results for the same key therefore
            // cannot both see no row and both insert.
            lock (updateLock)
            {
                using (IDatabaseContext context = database.GetContext(storageBillConnectionStringDetails, false))
                {
                    // The stored date is the UTC calendar day of the operation. In a zone two
                    // hours ahead of UTC, an operation at 01:00 local time is 23:00 UTC and is
                    // stored under the previous day.
                    DateTime recordDate = operationDateTime.ToUniversalTime().Date;
                    logProvider.Trace(
                        MethodBase.GetCurrentMethod().Name,
                        $"Inserting Backup Folder Stats for BackupLocationId {backupLocationId} and Date {recordDate.ToString("yyyyMMdd")}.");

                    // Build query to check if there is a row that exists already
                    IQueryBuilder qb = database.GetQueryBuilder();
                    qb.SelectFromTable(Helpers.Schema.BackupFolderSize.TableName);
                    qb.SelectAllColumns();
                    qb.QueryType = QueryType.Select;
                    // The record date is not part of the filter, so each key keeps one row that
                    // later operations overwrite rather than gaining one row per day. Without
                    // drive rotation the pool id alone picks the row; with it, path and location
                    // type narrow the match to one drive.
                    qb.AddWhere(Helpers.Schema.BackupFolderSize.BackupLocationPoolId.Name, Comparison.Equals, poolId);
                    if (isDriveRotation)
                    {
                        qb.AddWhere(Helpers.Schema.BackupFolderSize.LocationPath.Name, Comparison.Equals, path);
                        qb.AddWhere(Helpers.Schema.BackupFolderSize.BackupLocationType.Name, Comparison.Equals, backupLocationtype);
                    }

                    DataTable driveDataTable = context.ExecuteQuery(qb.BuildQuery(nameof(UpdateBackupFolderSize)));

                    // The insert path stores the values as given, including a latest size of 0;
                    // the zero-size refusal below applies only to updates.
                    if (driveDataTable.Rows.Count == 0)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "No records found - this is an insert.");

                        // There are no rows for the poolId (and, for drive rotation, the location)

                        IQueryBuilder insertQb = database.GetQueryBuilder();
                        insertQb.SelectFromTable(Helpers.Schema.BackupFolderSize.TableName);
                        insertQb.QueryType = QueryType.Insert;
                        // The same mapper builds the values for both insert and update, so the two
                        // write paths stay in the same column layout.
                        insertQb.Inserts = Map.MapBackupFolderSizeValues(
                            recordDate,
                            backupLocationId,
                            latestFolderSize,
                            oldVersionFolderSize,
                            obsoleteFolderSize,
                            freeSpace,
                            diskSize,
                            poolId,
                            userAccountId,
                            lastUpdatedTicks,
                            backupLocationtype,
                            isDriveRotation,
                            isPrimaryLocation,
                            path);
                        context.ExecuteNonQuery(insertQb.BuildQuery(nameof(UpdateBackupFolderSize)));
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Inserted new record.");
                    }
                    else
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Record found - this is an update.");

                        // Update backup folder size values of the first row found
                        var backupFolderRecord = Map.MapBackupFolderSizeRecord(driveDataTable.Rows[0], this.database);
                        // A size of 0 on an existing row is refused with an exception, which keeps
                        // the stored size instead of overwriting it with 0. Only NativeBackup and
                        // AzureBackup get this far, so any zero size here throws. Only the select
                        // has run in this context at that point, so the stored row is unchanged.
                        if (latestFolderSize == 0)
                        {
                            if (operationType == JobOperationType.NativeBackup || operationType == JobOperationType.AzureBackup)
                            {
                                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "We will only update if the BackupFolder size if it is greater than 0 in case there was an issue with the operation that provided it.");
                                throw new Exception("ALTERR_STORAGEBILL_001");
                            }
                        }

                        // Every value is replaced from this operation except RecordDateUtc and
                        // BackupLocationDbId, which keep the first found row's stored values. A
                        // pool whose backups move to another location id therefore keeps its old
                        // location id in this row.
                        backupFolderRecord.BackupFolderSizeLatest = latestFolderSize;
                        backupFolderRecord.BackupFolderSizeOldVersions = oldVersionFolderSize;
                        backupFolderRecord.BackupFolderSizeObsolete = obsoleteFolderSize;
                        backupFolderRecord.DiskSize = diskSize;
                        backupFolderRecord.FreeSpace = freeSpace;
                        backupFolderRecord.BackupLocationPoolId = poolId;
                        backupFolderRecord.UserAccountId = userAccountId;
                        backupFolderRecord.LastUpdatedTicks = lastUpdatedTicks;
                        backupFolderRecord.BackupLocationType = backupLocationtype;
                        backupFolderRecord.IsPrimaryLocation = isPrimaryLocation;
                        backupFolderRecord.IsDriveRotation = isDriveRotation;
                        backupFolderRecord.LocationPath = path;
                        IQueryBuilder updateQB = database.GetQueryBuilder();
                        updateQB.SelectFromTable(Helpers.Schema.BackupFolderSize.TableName);
                        updateQB.QueryType = QueryType.Update;
                        updateQB.Updates = Map.MapBackupFolderSizeValues(
                            backupFolderRecord.RecordDateUtc,
                            backupFolderRecord.BackupLocationDbId,
                            backupFolderRecord.BackupFolderSizeLatest,
                            backupFolderRecord.BackupFolderSizeOldVersions,
                            backupFolderRecord.BackupFolderSizeObsolete,
                            backupFolderRecord.FreeSpace,
                            backupFolderRecord.DiskSize,
                            backupFolderRecord.BackupLocationPoolId,
                            backupFolderRecord.UserAccountId,
                            backupFolderRecord.LastUpdatedTicks,
                            backupFolderRecord.BackupLocationType,
                            backupFolderRecord.IsDriveRotation,
                            backupFolderRecord.IsPrimaryLocation,
                            backupFolderRecord.LocationPath);

                        // The update filter repeats the lookup filter, so every row the lookup
                        // matched receives these values, not only the first row that was read.
                        updateQB.AddWhere(Helpers.Schema.BackupFolderSize.BackupLocationPoolId.Name, Comparison.Equals, poolId);

                        // only update the row from which this was found 
                        if (isDriveRotation)
                        {
                            updateQB.AddWhere(Helpers.Schema.BackupFolderSize.LocationPath.Name, Comparison.Equals, path);
                            updateQB.AddWhere(Helpers.Schema.BackupFolderSize.BackupLocationType.Name, Comparison.Equals, backupLocationtype);
                        }

                        context.ExecuteNonQuery(updateQB.BuildQuery(nameof(UpdateBackupFolderSize)));
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Updated record.");
                    }
                    // One commit covers the insert or the update; an exception before this point
                    // means Commit is never reached.
                    context.Commit();
                }
            }
        }

        /// <summary>
        /// Inserts or updates one ProtectedVmDataSize row per operation type, cluster, VM and pool,
        /// narrowed by location type and path when configuration marks the pool as drive rotation.
        /// It returns silently for operations that DoesJobSupportBillingData rejects.
        /// </summary>
        public void UpdateProtectedVmDataSize(JobOperationType operationType, BaseOperationResult operationResult, BaseOperationRetrospective operationRetrospective, DateTime operationDateTime, string clusterId, string virtualMachineSystemId, long lastUpdatedTicks)
        {
            if (!DoesJobSupportBillingData(operationType, operationResult, operationDateTime))
            {
                return;
            }
            string poolId = null;
            string backupLocationId = null;
            LocationType backupLocationtype = LocationType.Unknown;
            bool isPrimaryLocation = true;//Always true, you will never call this unless it is the actual Primary LOcation
            string path = null;

            if (operationRetrospective is BackupRetrospective brs)
            {
                backupLocationId = brs.BackedUpToLocation.ID;
                poolId = brs.BackedUpToLocation.BackupLocationPoolId;
                backupLocationtype = brs.BackedUpToLocation.LocationType;
                path = brs.BackedUpToLocation.ToString();
            }
            else if (operationRetrospective is OffsiteCopyRetrospective ocrs)
            {
                backupLocationId = ocrs.CopiedToLocation.ID;
                poolId = ocrs.CopiedToLocation.BackupLocationPoolId;
                backupLocationtype = ocrs.CopiedToLocation.LocationType;
                path = ocrs.CopiedToLocation.ToString();
            }

            // The VM's total protected size comes from the result, and a null DedupEnabled counts
            // as false.
            long protectedVmSizeLatest = operationResult.TotalProtectedVmDataSize;

            bool dedupFilesystem = operationResult.DedupEnabled.GetValueOrDefault();

            // Only the cluster and VM ids are required here. An empty or null value throws a
            // NullReferenceException with its name before the lock is taken.
            if (string.IsNullOrEmpty(clusterId))
            {
                throw new NullReferenceException(nameof(clusterId));
            }
            if (string.IsNullOrEmpty(virtualMachineSystemId))
            {
                throw new NullReferenceException(nameof(virtualMachineSystemId));
            }

            lock (updateLock)
            {
                using (IDatabaseContext context = database.GetContext(storageBillConnectionStringDetails, false))
                {
                    // The record date is the UTC calendar day of the operation, computed the same
                    // way as for folder rows.
                    DateTime recordDate = operationDateTime.ToUniversalTime().Date;
                    logProvider.Trace(
                        MethodBase.GetCurrentMethod().Name,
                        $"Inserting ProtectedVmSize Stats for operationType {operationType}, clusterId {clusterId}, virtualMachineSystemId {virtualMachineSystemId} and Date {recordDate.ToString("yyyyMMdd")}.");

                    // Build query to check if there is a row that exists already for this same combination of data
                    IQueryBuilder qb = database.GetQueryBuilder();
                    qb.SelectFromTable(Helpers.Schema.ProtectedVmDataSize.TableName);
                    qb.SelectAllColumns();
                    qb.QueryType = QueryType.Select;
                    // Operation type is part of the key, so a backup and an offsite copy of the
                    // same VM keep separate rows. The record date is not part of it, so each key
                    // keeps one row that later operations overwrite.
                    qb.AddWhere(Helpers.Schema.ProtectedVmDataSize.OperationType.Name, Comparison.Equals, operationType);
                    qb.AddWhere(Helpers.Schema.ProtectedVmDataSize.ClusterId.Name, Comparison.Equals, clusterId);
                    qb.AddWhere(Helpers.Schema.ProtectedVmDataSize.VirtualMachineSystemId.Name, Comparison.Equals, virtualMachineSystemId);
                    qb.AddWhere(Helpers.Schema.ProtectedVmDataSize.BackupLocationPoolId.Name, Comparison.Equals, poolId);
                    // Drive rotation is asked of configuration for the current pool id rather than
                    // read from a row. The update below asks again and needs the same answer for
                    // its filter to match the row found here.
                    if (IsDriveRotation(poolId))
                    {
                        qb.AddWhere(Helpers.Schema.ProtectedVmDataSize.BackupLocationType.Name, Comparison.Equals, backupLocationtype);
                        qb.AddWhere(Helpers.Schema.ProtectedVmDataSize.LocationPath.Name, Comparison.Equals, path);
                    }

                    DataTable pool = context.ExecuteQuery(qb.BuildQuery(nameof(UpdateProtectedVmDataSize)));

                    if (pool.Rows.Count == 0)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "No records found - this is an insert.");

                        // There are no rows for the same combination of data

                        // Insert row for the data for the operation
                        IQueryBuilder insertQb = database.GetQueryBuilder();
                        insertQb.SelectFromTable(Helpers.Schema.ProtectedVmDataSize.TableName);
                        insertQb.QueryType = QueryType.Insert;
                        // The dedup flag is stored as 1 or 0, and isPrimaryLocation, always true
                        // in this method, fills the IsConfigured column.
                        insertQb.Inserts = Map.MapProtectedVmDataSizeValues(
                            recordDate,
                            operationType,
                            clusterId,
                            virtualMachineSystemId,
                            protectedVmSizeLatest,
                            dedupFilesystem ? 1 : 0,
                            backupLocationId,
                            poolId,
                            isPrimaryLocation,
                            lastUpdatedTicks,
                            backupLocationtype,
                            path);
                        context.ExecuteNonQuery(insertQb.BuildQuery(nameof(UpdateProtectedVmDataSize)));
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Inserted new record.");
                    }
                    else
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Record found - this is an update.");

                        // Update VM size values
                        var protectedVmDataRecord = Map.MapProtectedVmDataSizeRecord(pool.Rows[0], this.database);
                        protectedVmDataRecord.ProtectedDataSize = protectedVmSizeLatest;
                        protectedVmDataRecord.LastUpdatedTicks = lastUpdatedTicks;
                        // Only size, ticks, IsConfigured, location type and path change. The
                        // record date, dedup flag, location id and key columns keep the stored
                        // values. Setting IsConfigured true returns a row marked not configured by
                        // SetUnConfiguredVms or the schema update to the statistics.
                        protectedVmDataRecord.IsConfigured = isPrimaryLocation;
                        protectedVmDataRecord.BackupLocationType = backupLocationtype;
                        protectedVmDataRecord.LocationPath = path;

                        IQueryBuilder updateQB = database.GetQueryBuilder();
                        updateQB.SelectFromTable(Helpers.Schema.ProtectedVmDataSize.TableName);
                        updateQB.QueryType = QueryType.Update;
                        updateQB.Updates = Map.MapProtectedVmDataSizeValues(
                            protectedVmDataRecord.RecordDateUtc,
                            protectedVmDataRecord.OperationType,
                            protectedVmDataRecord.ClusterId,
                            protectedVmDataRecord.VirtualMachineSystemId,
                            protectedVmDataRecord.ProtectedDataSize,
                            protectedVmDataRecord.DedupEnabled,
                            protectedVmDataRecord.BackupLocationId,
                            protectedVmDataRecord.BackupLocationPoolId,
                            protectedVmDataRecord.IsConfigured,
                            protectedVmDataRecord.LastUpdatedTicks,
                            protectedVmDataRecord.BackupLocationType,
                            protectedVmDataRecord.LocationPath);
                        // The filter mirrors the lookup, so every row the lookup found is
                        // overwritten with values built from the first row.
                        updateQB.AddWhere(Helpers.Schema.ProtectedVmDataSize.OperationType.Name, Comparison.Equals, operationType);
                        updateQB.AddWhere(Helpers.Schema.ProtectedVmDataSize.ClusterId.Name, Comparison.Equals, clusterId);
                        updateQB.AddWhere(Helpers.Schema.ProtectedVmDataSize.VirtualMachineSystemId.Name, Comparison.Equals, virtualMachineSystemId);
                        // only update the row from which this was found 
                        updateQB.AddWhere(Helpers.Schema.ProtectedVmDataSize.BackupLocationPoolId.Name, Comparison.Equals, poolId);
                        if (IsDriveRotation(poolId))
                        {
                            updateQB.AddWhere(Helpers.Schema.ProtectedVmDataSize.BackupLocationType.Name, Comparison.Equals, backupLocationtype);
                            updateQB.AddWhere(Helpers.Schema.ProtectedVmDataSize.LocationPath.Name, Comparison.Equals, path);
                        }

                        context.ExecuteNonQuery(updateQB.BuildQuery(nameof(UpdateProtectedVmDataSize)));
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Updated record.");
                    }
                    // One commit covers the insert or the update made under the lock.
                    context.Commit();
                }
            }
        }

        /// <summary>
        /// Rewrites the protected size and ticks of existing VM rows after a retention cleanup,
        /// handling one entry of the result's StorageBillingVmDetailsList at a time. It never
        /// inserts. Job types other than RetentionCleanup return at once.
        /// </summary>
        public void UpdateProtectedVmDataSizeAfterRetention(JobOperationType operationType, BaseOperationResult operationResult, long lastUpdatedTicks)
        {
            if (operationType != JobOperationType.RetentionCleanup)
            {
                return;
            }

            // commit is set once any row is updated, so a cleanup that matched no rows ends
            // without a Commit.
            bool commit = false;
            // The result is expected to be a RetentionOperationResult; its
            // StorageBillingVmDetailsList drives the loop below.
            var returnCodes = operationResult as RetentionOperationResult;

            lock (updateLock)
            {
                using (IDatabaseContext context = database.GetContext(storageBillConnectionStringDetails, false))
                {
                    foreach (StorageBillingVmDetails storageBillingOperation in returnCodes.StorageBillingVmDetailsList)
                    {
                        var protectedVmDataSize = storageBillingOperation.ProtectedVmDataSize;
                        var clusterId = storageBillingOperation.ClusterId;
                        var virtualMachineSystemId = storageBillingOperation.VirtualMachineId;

                        var poolId = storageBillingOperation.BackupLocationPoolId;
                        var backupLocationPath = storageBillingOperation.BackupLocationPath;
                        var backupLocationType = storageBillingOperation.BackupLocationType;


                        // The ticks are turned into a DateTime directly, with no time zone
                        // conversion, and are used only for this log text.
                        logProvider.Trace(
                            MethodBase.GetCurrentMethod().Name,
                            $"Updating ProtectedVmSize Stats for operationType {operationType}, clusterId {clusterId}, virtualMachineSystemId {virtualMachineSystemId} and Date {new DateTime(lastUpdatedTicks).ToString("yyyyMMdd")}.");

                        // Build query to check if there is a row that exists already for this same combination of data
                        IQueryBuilder qb = database.GetQueryBuilder();
                        qb.SelectFromTable(Helpers.Schema.ProtectedVmDataSize.TableName);
                        qb.SelectAllColumns();
                        qb.QueryType = QueryType.Select;
                        // There is no operation type filter here, so rows for every operation type
                        // of the VM in this pool are found, and each gets the same retention size.
                        qb.AddWhere(Helpers.Schema.ProtectedVmDataSize.BackupLocationPoolId.Name, Comparison.Equals, poolId);
                        if (IsDriveRotation(poolId))
                        {
                            qb.AddWhere(Helpers.Schema.ProtectedVmDataSize.BackupLocationType.Name, Comparison.Equals, backupLocationType);
                            qb.AddWhere(Helpers.Schema.ProtectedVmDataSize.LocationPath.Name, Comparison.Equals, backupLocationPath);
                        }
                        qb.AddWhere(Helpers.Schema.ProtectedVmDataSize.ClusterId.Name, Comparison.Equals, clusterId);
                        qb.AddWhere(Helpers.Schema.ProtectedVmDataSize.VirtualMachineSystemId.Name, Comparison.Equals, virtualMachineSystemId);

                        DataTable pool = context.ExecuteQuery(qb.BuildQuery(nameof(UpdateProtectedVmDataSizeAfterRetention)));

                        // Every matching row is updated in turn. An entry with no matching row is
                        // skipped without error.
                        foreach (DataRow row in pool.Rows)
                        {
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Record found - this is an update.");

                            // Update VM size values
                            var protectedVmDataRecord = Map.MapProtectedVmDataSizeRecord(row, this.database);
                            // For example, a VM with one row for a native backup and one for an
                            // offsite copy in the same pool, given a retention size of 500, ends
                            // with both rows at 500 and the given ticks. Record date,
                            // IsConfigured, dedup flag, location type and path are left as stored.
                            protectedVmDataRecord.ProtectedDataSize = protectedVmDataSize;
                            protectedVmDataRecord.LastUpdatedTicks = lastUpdatedTicks;

                            // The WHERE clauses match the lookup above plus this row's operation
                            // type. Only the size and ticks change; the other values are copied
                            // from the row being updated.
                            IQueryBuilder updateQB = database.GetQueryBuilder();
                            updateQB.SelectFromTable(Helpers.Schema.ProtectedVmDataSize.TableName);
                            updateQB.QueryType = QueryType.Update;
                            updateQB.Updates = Map.MapProtectedVmDataSizeValues(
                            protectedVmDataRecord.RecordDateUtc,
                            protectedVmDataRecord.OperationType,
                            protectedVmDataRecord.ClusterId,
                            protectedVmDataRecord.VirtualMachineSystemId,
                            protectedVmDataRecord.ProtectedDataSize,
                            protectedVmDataRecord.DedupEnabled,
                            protectedVmDataRecord.BackupLocationId,
                            protectedVmDataRecord.BackupLocationPoolId,
                            protectedVmDataRecord.IsConfigured,
                            protectedVmDataRecord.LastUpdatedTicks,
                            protectedVmDataRecord.BackupLocationType,
                            protectedVmDataRecord.LocationPath);

                            updateQB.AddWhere(Helpers.Schema.ProtectedVmDataSize.BackupLocationPoolId.Name, Comparison.Equals, poolId);
                            if (IsDriveRotation(poolId))
                            {
                                updateQB.AddWhere(Helpers.Schema.ProtectedVmDataSize.BackupLocationType.Name, Comparison.Equals, backupLocationType);
                                updateQB.AddWhere(Helpers.Schema.ProtectedVmDataSize.LocationPath.Name, Comparison.Equals, backupLocationPath);
                            }
                            updateQB.AddWhere(Helpers.Schema.ProtectedVmDataSize.ClusterId.Name, Comparison.Equals, clusterId);
                            updateQB.AddWhere(Helpers.Schema.ProtectedVmDataSize.VirtualMachineSystemId.Name, Comparison.Equals, virtualMachineSystemId);
                            updateQB.AddWhere(Helpers.Schema.ProtectedVmDataSize.OperationType.Name, Comparison.Equals, protectedVmDataRecord.OperationType);

                            context.ExecuteNonQuery(updateQB.BuildQuery(nameof(UpdateProtectedVmDataSizeAfterRetention)));
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Updated record.");
                            commit = true;
                        }
                    }
                    // A single commit covers every row updated across all entries.
                    if (commit)
                    {
                        context.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Marks stored VMs that configuration no longer lists as not configured. It reads all
        /// configured VM rows with their folder data, lets the config helper choose those that are
        /// not configured, then updates them. The read runs outside the lock and the update inside
        /// it.
        /// </summary>
        private void UpdateVirtualMachineNonConfigured()
        {
            List<Helpers.BillingVirtualMachineDetails> strVms = GetAllStorageBillingVms();

            List<Helpers.BillingVirtualMachineDetails> vmsNotConfigured = this.configDataHelper.GetVmsNotConfigured(strVms);
            SetUnConfiguredVms(vmsNotConfigured);
        }

        /// <summary>
        /// Does nothing, not even open a context, when the list is empty. Otherwise all VMs are
        /// handled in one context under the lock.
        /// </summary>
        private void SetUnConfiguredVms(List<Helpers.BillingVirtualMachineDetails> vmsNotConfigured)
        {
            if (vmsNotConfigured.Count != 0)
            {
                lock (updateLock)
                {
                    using (IDatabaseContext context = database.GetContext(storageBillConnectionStringDetails, false))
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Updating VMs which are not configured anymore.");
                        foreach (Helpers.BillingVirtualMachineDetails vmInfo in vmsNotConfigured)
                        {
                            IQueryBuilder qb = database.GetQueryBuilder();
                            qb.SelectFromTable(Helpers.Schema.ProtectedVmDataSize.TableName);
                            qb.SelectAllColumns();
                            qb.QueryType = QueryType.Select;
                            // Rows are found by VM and pool, and narrowed by location type and
                            // path only when the entry's IsDriveRotation flag, read from the
                            // stored folder row, is set.
                            qb.AddWhere(Helpers.Schema.ProtectedVmDataSize.VirtualMachineSystemId.Name, Comparison.Equals, vmInfo.VmId);
                            qb.AddWhere(Helpers.Schema.ProtectedVmDataSize.BackupLocationPoolId.Name, Comparison.Equals, vmInfo.BackupLocationPoolId);
                            if (vmInfo.IsDriveRotation)
                            {
                                qb.AddWhere(Helpers.Schema.ProtectedVmDataSize.BackupLocationType.Name, Comparison.Equals, vmInfo.BackupLocationType);
                                qb.AddWhere(Helpers.Schema.ProtectedVmDataSize.LocationPath.Name, Comparison.Equals, vmInfo.LocationPath);
                            }
                            DataTable pool = context.ExecuteQuery(qb.BuildQuery(nameof(SetUnConfiguredVms)));

                            // Each matching row is read and written back with its own values,
                            // keyed also by that row's cluster and operation type.
                            foreach (DataRow row in pool.Rows)
                            {
                                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Update record vmId " + vmInfo.VmId + " backup location pool " + vmInfo.BackupLocationPoolId + ".");
                                var protectedVmDataRecord = Map.MapProtectedVmDataSizeRecord(row, this.database);
                                // Only IsConfigured changes; every other column is written back
                                // with the row's own value.
                                protectedVmDataRecord.IsConfigured = false;

                                IQueryBuilder updateQB = database.GetQueryBuilder();
                                updateQB.SelectFromTable(Helpers.Schema.ProtectedVmDataSize.TableName);
                                updateQB.QueryType = QueryType.Update;
                                updateQB.Updates = Map.MapProtectedVmDataSizeValues(
                                    protectedVmDataRecord.RecordDateUtc,
                                    protectedVmDataRecord.OperationType,
                                    protectedVmDataRecord.ClusterId,
                                    protectedVmDataRecord.VirtualMachineSystemId,
                                    protectedVmDataRecord.ProtectedDataSize,
                                    protectedVmDataRecord.DedupEnabled,
                                    protectedVmDataRecord.BackupLocationId,
                                    protectedVmDataRecord.BackupLocationPoolId,
                                    protectedVmDataRecord.IsConfigured,
                                    protectedVmDataRecord.LastUpdatedTicks,
                                    protectedVmDataRecord.BackupLocationType,
                                    protectedVmDataRecord.LocationPath);

                                updateQB.AddWhere(Helpers.Schema.ProtectedVmDataSize.VirtualMachineSystemId.Name, Comparison.Equals, vmInfo.VmId);
                                updateQB.AddWhere(Helpers.Schema.ProtectedVmDataSize.ClusterId.Name, Comparison.Equals, protectedVmDataRecord.ClusterId);
                                updateQB.AddWhere(Helpers.Schema.ProtectedVmDataSize.OperationType.Name, Comparison.Equals, protectedVmDataRecord.OperationType);
                                updateQB.AddWhere(Helpers.Schema.ProtectedVmDataSize.BackupLocationPoolId.Name, Comparison.Equals, vmInfo.BackupLocationPoolId);
                                if (vmInfo.IsDriveRotation)
                                {
                                    updateQB.AddWhere(Helpers.Schema.ProtectedVmDataSize.BackupLocationType.Name, Comparison.Equals, vmInfo.BackupLocationType);
                                    updateQB.AddWhere(Helpers.Schema.ProtectedVmDataSize.LocationPath.Name, Comparison.Equals, vmInfo.LocationPath);
                                }

                                context.ExecuteNonQuery(updateQB.BuildQuery(nameof(SetUnConfiguredVms)));
                                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Updated record.");
                            }
                        }
                        // Commit is reached only after every listed VM was processed.
                        context.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Lists each configured VM row joined with the folder rows that share its location id, as
        /// BillingVirtualMachineDetails. A VM appears once per joined pair, so several operation
        /// types or several matching folder rows give several entries.
        /// </summary>
        private List<Helpers.BillingVirtualMachineDetails> GetAllStorageBillingVms()
        {
            var vmDetails = new List<Helpers.BillingVirtualMachineDetails>();
            using (IDatabaseContext context = this.database.GetContext(storageBillConnectionStringDetails, false))
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Get all Vms in storage billing ");
                // Get all Vms on all pools 
                string[] columns = new List<string>()
                {
                    Helpers.Schema.ProtectedVmDataSize.VirtualMachineSystemId.FullName,
                    Helpers.Schema.ProtectedVmDataSize.BackupLocationId.FullName,
                    Helpers.Schema.ProtectedVmDataSize.BackupLocationPoolId.FullName,
                    Helpers.Schema.BackupFolderSize.IsPrimaryLocation.FullName,
                    Helpers.Schema.BackupFolderSize.IsDriveRotation.FullName,
                    Helpers.Schema.BackupFolderSize.LastUpdatedTicks.FullName,
                    Helpers.Schema.BackupFolderSize.LocationPath.FullName,
                    Helpers.Schema.BackupFolderSize.BackupLocationType.FullName
                }.ToArray();
                // The join matches the folder row's location db id with the VM row's location id
                // in SqliteDefault comparison mode. VM rows without a matching folder row are left
                // out.
                JoinClause joinCausofuse = new JoinClause(JoinType.InnerJoin, Helpers.Schema.BackupFolderSize.TableName, Helpers.Schema.BackupFolderSize.BackupLocationDbId.Name, Comparison.Equals, Helpers.Schema.ProtectedVmDataSize.TableName, Helpers.Schema.ProtectedVmDataSize.BackupLocationId.Name, ComparisonMode.SqliteDefault);

                IQueryBuilder qb = this.database.GetQueryBuilder();
                qb.AddJoin(joinCausofuse);
                qb.QueryType = QueryType.Select;
                qb.SelectColumns(columns);
                qb.SelectFromTable(Helpers.Schema.ProtectedVmDataSize.TableName);
                // Only rows still marked configured are read, so VMs already marked as not
                // configured are not checked again.
                qb.AddWhere(Helpers.Schema.ProtectedVmDataSize.IsConfigured.Name, Comparison.Equals, 1);

                DataTable dt = context.ExecuteQuery(qb.BuildQuery(nameof(GetAllStorageBillingVms)));
                foreach (DataRow row in dt.Rows)
                {
                    // Flags, ticks, path and location type come from the folder row, not the VM
                    // row; only the three ids come from ProtectedVmDataSize.
                    vmDetails.Add(new Helpers.BillingVirtualMachineDetails()
                    {
                        VmId = this.database.ParseDataRowMember<string>(row, Helpers.Schema.ProtectedVmDataSize.VirtualMachineSystemId.Name, false),
                        BackupLocationId = this.database.ParseDataRowMember<string>(row, Helpers.Schema.ProtectedVmDataSize.BackupLocationId.Name, false),
                        BackupLocationPoolId = this.database.ParseDataRowMember<string>(row, Helpers.Schema.ProtectedVmDataSize.BackupLocationPoolId.Name, false),
                        IsPrimaryLocation = this.database.ParseDataRowMember<bool>(row, Helpers.Schema.BackupFolderSize.IsPrimaryLocation.Name, false),
                        IsDriveRotation = this.database.ParseDataRowMember<bool>(row, Helpers.Schema.BackupFolderSize.IsDriveRotation.Name, false),
                        LastUpdatedTicks = this.database.ParseDataRowMember<long>(row, Helpers.Schema.BackupFolderSize.LastUpdatedTicks.Name, false),
                        BackupLocationType = this.database.ParseDataRowMember<LocationType>(row, Helpers.Schema.BackupFolderSize.BackupLocationType.Name, true),
                        LocationPath = this.database.ParseDataRowMember<string>(row, Helpers.Schema.BackupFolderSize.LocationPath.Name, false)
                    });
                }
            }

            return vmDetails;
        }

        /// <summary>
        /// Order matters. Duplicates are removed and stale VMs are marked before any sums are
        /// taken, because both statistics queries count every row with IsConfigured = 1, and
        /// duplicate or stale rows would otherwise add to the sums. Statistics for ordinary
        /// locations come first in the list, drive rotation ones after.
        /// </summary>
        public IEnumerable<StorageBillingStatistic> GetStorageBillingStatistics()
        {
            this.RemoveDuplicateEntries();
            this.UpdateVirtualMachineNonConfigured();
            List<StorageBillingStatistic> result = new List<StorageBillingStatistic>();

            result.AddRange(GetWithoutDriveRotationStatistics());

            result.AddRange(GetOnlyDriveRotationStatistics());

            return result;
        }

        /// <summary>
        /// Thin wrapper that returns GetDriveRotationStatistics unchanged.
        /// </summary>
        private IEnumerable<StorageBillingStatistic> GetOnlyDriveRotationStatistics()
        {
            return GetDriveRotationStatistics();
        }

        /// <summary>
        /// Thin wrapper that returns GetCommonStatistics unchanged.
        /// </summary>
        private IEnumerable<StorageBillingStatistic> GetWithoutDriveRotationStatistics()
        {
            return GetCommonStatistics();
        }

        /// <summary>
        /// Builds one statistic per VM location id for pools that are neither cloud nor drive
        /// rotation. Each pairs the folder's latest size with the summed protected size of the
        /// configured VMs at that location, then traces the whole list before returning it.
        /// </summary>
        private IEnumerable<StorageBillingStatistic> GetCommonStatistics()
        {
            List<StorageBillingStatistic> stats = new List<StorageBillingStatistic>();
            string methodName = MethodBase.GetCurrentMethod().Name;
            using (IDatabaseContext context = this.database.GetContext(storageBillConnectionStringDetails, false))
            {
                logProvider.Trace(methodName, "Get storage billing statistics without drive rotation locations. ");
                IQueryBuilder qb = this.database.GetQueryBuilder();

                List<string> columnList = new List<string>()
                {
                    Helpers.Schema.BackupFolderSize.BackupLocationDbId.FullName,
                    Helpers.Schema.BackupFolderSize.IsPrimaryLocation.FullName,
                    Helpers.Schema.BackupFolderSize.IsDriveRotation.FullName,
                    Helpers.Schema.BackupFolderSize.BackupLocationType.FullName,
                    Helpers.Schema.BackupFolderSize.LastUpdatedTicks.FullName,
                    Helpers.Schema.BackupFolderSize.BackupFolderSizeLatest.FullName,
                    Helpers.Schema.BackupFolderSize.BackupLocationPoolId.FullName
                };
                // TotalOriginalSize is the sum of ProtectedDataSize over each group. For example,
                // VMs of 100 and 250 at one location give 350.
                columnList.Add(qb.BuildAggregation(Helpers.Schema.ProtectedVmDataSize.ProtectedDataSize.Name, AggregationType.Sum, "TotalOriginalSize"));

                // The join is on pool id, compared ignoring case, not on location id, so every VM
                // row of a pool meets every folder row of that pool. If the pool in the example
                // had two folder rows, each VM would be paired twice and the sum would be 700.
                JoinClause joinCausofuse = new JoinClause(JoinType.InnerJoin, Helpers.Schema.ProtectedVmDataSize.TableName, Helpers.Schema.ProtectedVmDataSize.BackupLocationPoolId.Name, Comparison.Equals, Helpers.Schema.BackupFolderSize.TableName, Helpers.Schema.BackupFolderSize.BackupLocationPoolId.Name, ComparisonMode.OrdinalIgnoreCase);
                qb.AddJoin(joinCausofuse);
                qb.QueryType = QueryType.Select;
                qb.SelectColumns(columnList.ToArray());
                qb.SelectFromTable(Helpers.Schema.BackupFolderSize.TableName);
                // Only configured VMs count. Cloud locations and drive rotation folders are
                // excluded here; drive rotation folders are counted by GetDriveRotationStatistics.
                qb.AddWhere(Helpers.Schema.ProtectedVmDataSize.IsConfigured.FullName, Comparison.Equals, 1, ComparisonMode.OrdinalIgnoreCase);
                qb.AddWhere(Helpers.Schema.BackupFolderSize.BackupLocationType.FullName, Comparison.NotEquals, (int)LocationType.Cloud, ComparisonMode.OrdinalIgnoreCase);
                qb.AddWhere(Helpers.Schema.BackupFolderSize.IsDriveRotation.FullName, Comparison.Equals, false, ComparisonMode.OrdinalIgnoreCase);

                List<GroupByClause> groupByColumns = new List<GroupByClause>()
                {
                    new GroupByClause(Helpers.Schema.ProtectedVmDataSize.BackupLocationId.FullName, ComparisonMode.OrdinalIgnoreCase)
                };

                // Grouping is by the VM row's location id. The folder columns in the select are
                // not grouped, so each group shows the folder values of one of its joined rows.
                qb.GroupBy(groupByColumns.ToArray());

                DataTable dt = context.ExecuteQuery(qb.BuildQuery(nameof(GetCommonStatistics)));
                foreach (DataRow row in dt.Rows)
                {
                    // ActualSize is that folder's latest size, not a sum, while OriginalSize is
                    // the summed protected size. Month and year come from LastUpdatedTicks turned
                    // directly into a DateTime, with no zone conversion.
                    stats.Add(new StorageBillingStatistic()
                    {
                        BackupLocationPoolId = this.database.ParseDataRowMember<string>(row, Helpers.Schema.BackupFolderSize.BackupLocationPoolId.Name, false),
                        LocationId = this.database.ParseDataRowMember<string>(row, Helpers.Schema.BackupFolderSize.BackupLocationDbId.Name, false),
                        IsDriveRotation = this.database.ParseDataRowMember<bool>(row, Helpers.Schema.BackupFolderSize.IsDriveRotation.Name, false),
                        IsPrimaryLocation = this.database.ParseDataRowMember<bool>(row, Helpers.Schema.BackupFolderSize.IsPrimaryLocation.Name, false),
                        LocationType = this.database.ParseDataRowMember<LocationType>(row, Helpers.Schema.BackupFolderSize.BackupLocationType.Name, true),
                        Month = new System.DateTime(this.database.ParseDataRowMember<long>(row, Helpers.Schema.BackupFolderSize.LastUpdatedTicks.Name, false)).Month,
                        Year = new System.DateTime(this.database.ParseDataRowMember<long>(row, Helpers.Schema.BackupFolderSize.LastUpdatedTicks.Name, false)).Year,
                        ActualSize = this.database.ParseDataRowMember<long>(row, Helpers.Schema.BackupFolderSize.BackupFolderSizeLatest.Name, false),
                        OriginalSize = this.database.ParseDataRowMember<long>(row, "TotalOriginalSize", false)
                    });
                }
            }
            // Every statistic is appended to one StringBuilder and traced as a single message
            // starting on a new line; the returned list is the same one that was logged.
            logProvider.Trace(methodName, "Data sent to CP: ");
            StringBuilder sb = new StringBuilder();
            foreach (StorageBillingStatistic stat in stats)
            {
                stat.AppendToLog(sb);
            }
            logProvider.Trace(methodName, Environment.NewLine+sb.ToString());
            return stats;
        }

        /// <summary>
        /// Builds one statistic per drive rotation pool in two queries on separate contexts. The
        /// first gets the summed protected VM size per pool, the second the summed folder size over
        /// all of that pool's drives, and the two are matched in memory by pool id.
        /// </summary>
        private IEnumerable<StorageBillingStatistic> GetDriveRotationStatistics()
        {
            List<StorageBillingStatistic> stats = new List<StorageBillingStatistic>();
            // Holds pairs of pool id and summed protected size from the first query, used both to
            // limit the second query and as the source of OriginalSize.
            List<KeyValuePair<string, long>> keyValuePairs = new List<KeyValuePair<string, long>>();
            string methodName = MethodBase.GetCurrentMethod().Name;
            using (IDatabaseContext context = this.database.GetContext(storageBillConnectionStringDetails, false))
            {
                IQueryBuilder qb = this.database.GetQueryBuilder();

                List<string> columnList = new List<string>()
                {
                    Helpers.Schema.ProtectedVmDataSize.BackupLocationPoolId.FullName,
                };
                columnList.Add(qb.BuildAggregation(Helpers.Schema.ProtectedVmDataSize.ProtectedDataSize.Name, AggregationType.Sum, "TotalOriginalSize"));

                // Unlike GetCommonStatistics, this join is on location id, so each VM row joins
                // only the folder rows carrying its own location id before sizes are summed per
                // pool.
                JoinClause joinCausofuse = new JoinClause(JoinType.InnerJoin, Helpers.Schema.BackupFolderSize.TableName, Helpers.Schema.BackupFolderSize.BackupLocationDbId.Name, Comparison.Equals, Helpers.Schema.ProtectedVmDataSize.TableName, Helpers.Schema.ProtectedVmDataSize.BackupLocationId.Name, ComparisonMode.SqliteDefault);
                qb.AddJoin(joinCausofuse);
                qb.QueryType = QueryType.Select;
                qb.SelectColumns(columnList.ToArray());
                qb.SelectFromTable(Helpers.Schema.ProtectedVmDataSize.TableName);
                qb.AddWhere(Helpers.Schema.ProtectedVmDataSize.IsConfigured.FullName, Comparison.Equals, 1);
                qb.AddWhere(Helpers.Schema.BackupFolderSize.BackupLocationType.FullName, Comparison.NotEquals, (int)LocationType.Cloud);
                // IsDriveRotation is compared with true here and with false in
                // GetCommonStatistics, so a non-cloud folder row is counted by one query or the
                // other according to its flag.
                qb.AddWhere(Helpers.Schema.BackupFolderSize.IsDriveRotation.FullName, Comparison.Equals, true);

                List<GroupByClause> groupByColumns = new List<GroupByClause>()
                {
                    new GroupByClause(Helpers.Schema.BackupFolderSize.BackupLocationPoolId.FullName, ComparisonMode.OrdinalIgnoreCase),
                };

                // Groups by the folder row's pool id ignoring case, while the key stored below is
                // the VM row's pool id.
                qb.GroupBy(groupByColumns.ToArray());

                DataTable dt = context.ExecuteQuery(qb.BuildQuery(nameof(GetDriveRotationStatistics)));
                foreach (DataRow row in dt.Rows)
                {
                    // Each result row gives one pool id and its summed protected size.
                    keyValuePairs.Add(new KeyValuePair<string, long>(this.database.ParseDataRowMember<string>(row, Helpers.Schema.ProtectedVmDataSize.BackupLocationPoolId.Name, false), this.database.ParseDataRowMember<long>(row, "TotalOriginalSize", false)));
                }
            }

            // The folder query runs in a second context, opened after the first one is disposed.
            using (IDatabaseContext context = this.database.GetContext(storageBillConnectionStringDetails, false))
            {
                logProvider.Trace(methodName, "Get storage billing statistics for drive rotation locations only}. ");
                IQueryBuilder qb = this.database.GetQueryBuilder();

                List<string> columnList = new List<string>()
                {
                    Helpers.Schema.BackupFolderSize.BackupLocationDbId.FullName,
                    Helpers.Schema.BackupFolderSize.IsPrimaryLocation.FullName,
                    Helpers.Schema.BackupFolderSize.IsDriveRotation.FullName,
                    Helpers.Schema.BackupFolderSize.BackupLocationType.FullName,
                    Helpers.Schema.BackupFolderSize.LastUpdatedTicks.FullName,
                    Helpers.Schema.BackupFolderSize.BackupFolderSizeLatest.FullName,
                    Helpers.Schema.BackupFolderSize.BackupLocationPoolId.FullName
                };
                // TotalActualSize sums BackupFolderSizeLatest over every drive row of the pool.
                // For example, drives of 400 and 600 in pool P give 1000; if the first query
                // summed P's VMs to 800, the statistic reports ActualSize 1000 and OriginalSize
                // 800.
                columnList.Add(qb.BuildAggregation(Helpers.Schema.BackupFolderSize.BackupFolderSizeLatest.Name, AggregationType.Sum, "TotalActualSize"));

                qb.QueryType = QueryType.Select;
                qb.SelectColumns(columnList.ToArray());
                qb.SelectFromTable(Helpers.Schema.BackupFolderSize.TableName);
                // Only pools found by the first query are read. Their ids are quoted with embedded
                // single quotes doubled, as in the schema update.
                qb.AddWhere(Helpers.Schema.BackupFolderSize.BackupLocationPoolId.FullName, Comparison.In, string.Join(",", keyValuePairs.Select(s => "'" + s.Key?.Replace("'", "''") + "'").ToArray()));
                qb.AddWhere(Helpers.Schema.BackupFolderSize.BackupLocationType.FullName, Comparison.NotEquals, (int)LocationType.Cloud);
                qb.AddWhere(Helpers.Schema.BackupFolderSize.IsDriveRotation.FullName, Comparison.Equals, true);

                List<GroupByClause> groupByColumns = new List<GroupByClause>()
                {
                    new GroupByClause(Helpers.Schema.BackupFolderSize.BackupLocationPoolId.FullName, ComparisonMode.OrdinalIgnoreCase),
                };

                qb.GroupBy(groupByColumns.ToArray());

                DataTable dt = context.ExecuteQuery(qb.BuildQuery(nameof(GetDriveRotationStatistics)));
                foreach (DataRow row in dt.Rows)
                {
                    // The other folder columns are not grouped, so location id, flags, type and
                    // ticks come from one of the pool's drive rows. OriginalSize looks up the pool
                    // id with string.Equals, an ordinal case-sensitive match; when nothing
                    // matches, FirstOrDefault returns a default pair whose Value is 0.
                    stats.Add(new StorageBillingStatistic()
                    {
                        BackupLocationPoolId = this.database.ParseDataRowMember<string>(row, Helpers.Schema.BackupFolderSize.BackupLocationPoolId.Name, false),
                        LocationId = this.database.ParseDataRowMember<string>(row, Helpers.Schema.BackupFolderSize.BackupLocationDbId.Name, false),
                        IsDriveRotation = this.database.ParseDataRowMember<bool>(row, Helpers.Schema.BackupFolderSize.IsDriveRotation.Name, false),
                        IsPrimaryLocation = this.database.ParseDataRowMember<bool>(row, Helpers.Schema.BackupFolderSize.IsPrimaryLocation.Name, false),
                        LocationType = this.database.ParseDataRowMember<LocationType>(row, Helpers.Schema.BackupFolderSize.BackupLocationType.Name, true),
                        Month = new System.DateTime(this.database.ParseDataRowMember<long>(row, Helpers.Schema.BackupFolderSize.LastUpdatedTicks.Name, false)).Month,
                        Year = new System.DateTime(this.database.ParseDataRowMember<long>(row, Helpers.Schema.BackupFolderSize.LastUpdatedTicks.Name, false)).Year,
                        ActualSize = this.database.ParseDataRowMember<long>(row, "TotalActualSize", false),
                        OriginalSize = keyValuePairs.Where(x => x.Key.Equals(this.database.ParseDataRowMember<string>(row, Helpers.Schema.BackupFolderSize.BackupLocationPoolId.Name, false))).FirstOrDefault().Value
                    });
                }
            }
            // The drive rotation statistics are traced the same way as the ordinary ones, as one
            // message built from every entry.
            logProvider.Trace(methodName, "Data sent to CP: ");
            StringBuilder sb = new StringBuilder();
            foreach (StorageBillingStatistic stat in stats)
            {
                stat.AppendToLog(sb);
            }
            logProvider.Trace(methodName, Environment.NewLine + sb.ToString());
            return stats;
        }

        /// <summary>
        /// Asks configuration for the pool's flags and keeps only the drive rotation one. Each call
        /// asks again, because nothing is cached.
        /// </summary>
        private bool IsDriveRotation(string backupLocationPoolId)
        {
            bool isPrimarylocation = false;
            bool isDriveRotation = false;

            this.configDataHelper.SetPoolInfo(backupLocationPoolId, out isPrimarylocation, out isDriveRotation);
            return isDriveRotation;
        }

        /// <summary>
        /// Keeps one row per group of VM id, location type, cluster, last-updated ticks, pool id
        /// and location id, compared ignoring case, and deletes every other ProtectedVmDataSize
        /// row. Operation type and record date are not grouped, so rows that differ only in those
        /// count as duplicates.
        /// </summary>
        private void RemoveDuplicateEntries()
        {
            lock (updateLock)
            {
                // Table-qualified rowid column name, used by the delete filter.
                string rowidcolumn = $"{Helpers.Schema.ProtectedVmDataSize.TableName}.{Helpers.Schema.ProtectedVmDataSize.rowid}";
                using (IDatabaseContext context = this.database.GetContext(storageBillConnectionStringDetails, false))
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Check for dupicate entries in ProtectedVmDataSize table.");
                    IQueryBuilder qb = database.GetQueryBuilder();
                    // The grouped select returns one rowid per group, and that row is the one
                    // kept.
                    qb.SelectColumn(Lannoto.Providers.History.StorageBilling.Helpers.Schema.ProtectedVmDataSize.rowid);
                    qb.BuildAggregation(Lannoto.Providers.History.StorageBilling.Helpers.Schema.ProtectedVmDataSize.rowid, AggregationType.Max, Lannoto.Providers.History.StorageBilling.Helpers.Schema.ProtectedVmDataSize.rowid);
                    qb.SelectFromTable(Lannoto.Providers.History.StorageBilling.Helpers.Schema.ProtectedVmDataSize.TableName);

                    List<GroupByClause> groupByColumns = new List<GroupByClause>()
                    {
                        new GroupByClause(Lannoto.Providers.History.StorageBilling.Helpers.Schema.ProtectedVmDataSize.VirtualMachineSystemId.FullName, ComparisonMode.OrdinalIgnoreCase),
                        new GroupByClause(Lannoto.Providers.History.StorageBilling.Helpers.Schema.ProtectedVmDataSize.BackupLocationType.FullName, ComparisonMode.OrdinalIgnoreCase),
                        new GroupByClause(Lannoto.Providers.History.StorageBilling.Helpers.Schema.ProtectedVmDataSize.ClusterId.FullName, ComparisonMode.OrdinalIgnoreCase),
                        new GroupByClause(Lannoto.Providers.History.StorageBilling.Helpers.Schema.ProtectedVmDataSize.LastUpdatedTicks.FullName, ComparisonMode.OrdinalIgnoreCase),
                        new GroupByClause(Lannoto.Providers.History.StorageBilling.Helpers.Schema.ProtectedVmDataSize.BackupLocationPoolId.FullName, ComparisonMode.OrdinalIgnoreCase),
                        new GroupByClause(Lannoto.Providers.History.StorageBilling.Helpers.Schema.ProtectedVmDataSize.BackupLocationId.FullName, ComparisonMode.OrdinalIgnoreCase)
                    };
                    qb.GroupBy(groupByColumns.ToArray());

                    DataTable drivesFromTable = context.ExecuteQuery(qb.BuildQuery(nameof(RemoveDuplicateEntries)));

                    // For example, if rows 4, 7 and 9 share every grouped value and the select
                    // returns 9 for that group, then 9 joins the keep list and rows 4 and 7 are
                    // deleted.
                    List<long> rows = new List<long>();
                    foreach (DataRow row in drivesFromTable.Rows)
                    {
                        rows.Add(database.ParseDataRowMember<long>(row, Helpers.Schema.ProtectedVmDataSize.rowid, false));
                    }

                    var deleteQueryBuilder = database.GetQueryBuilder();
                    deleteQueryBuilder.SelectAllColumns();
                    deleteQueryBuilder.QueryType = QueryType.Delete;
                    deleteQueryBuilder.SelectFromTable(Helpers.Schema.ProtectedVmDataSize.TableName);
                    // Each kept rowid is written as a quoted value in the NOT IN list, for example
                    // '3','9'.
                    deleteQueryBuilder.AddWhere(rowidcolumn, Comparison.NotIn, string.Join(",", rows.Select(s => "'" + s + "'").ToArray()));
                    var result = context.ExecuteNonQuery(deleteQueryBuilder.BuildQuery(nameof(RemoveDuplicateEntries)));
                    // ExecuteNonQuery returns the number of deleted rows, and only a nonzero count
                    // is logged.
                    if (result > 0)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Dupicate entries deleted from ProtectedVmDataSize table. {0} rows deleted.", result);
                    }
                    // Commits even when nothing was deleted, releasing the lock only after the
                    // delete is committed.
                    context.Commit();
                }
            }
        }
    }
}
