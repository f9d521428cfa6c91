/*
 * Stores data-verification results per backup location in three tables: backup locations, affected
 * virtual machines (rows keyed by cluster, VM system ID, backup location and version time, with a
 * Dismissed flag), and VM details (name and host per cluster and VM). The constructor creates the
 * tables and then adds the Dismissed column where it is missing.
 * UpsertBackupLocationVerificationStatus is the write path: it takes the location and the
 * affected-entity list from the job's operation result, upserts the location row, and then
 * ProcessVerificationResults may queue a corruption callback and syncs the affected-VM and
 * VM-details rows. Reads either assemble full per-location statuses or count undismissed rows, and
 * the delete and dismiss methods edit rows directly. Every public method holds lockObject, and
 * each private helper opens its own database context from the same connection details.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using Lannoto.Contracts.Data.Callbacks;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.Database.Clauses;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Data.DataVerification;
using Lannoto.Contracts.Interfaces.Callbacks;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.History.DataVerification.Helpers;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults;
using AffectedVirtualMachineTable = Lannoto.Providers.History.DataVerification.Helpers.Schema.AffectedVirtualMachine;
using BackupLocationTable = Lannoto.Providers.History.DataVerification.Helpers.Schema.BackupLocation;
using VirtualMachineDetailsTable = Lannoto.Providers.History.DataVerification.Helpers.Schema.VirtualMachineDetails;

namespace Lannoto.Providers.History.DataVerification
{
    /// <summary>
    /// Exposes methods for CRUD Data Verification Providers
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class DataVerificationDatabaseProvider : IDataVerificationDatabaseProvider
    {
        /// <summary>
        /// Supplies every database context and query builder, and parses row members in the
        /// GROUP_CONCAT step of UpdateAffectedVirtualMachinesState.
        /// </summary>
        private readonly IDatabase database;
        /// <summary>
        /// Passed unchanged to every GetContext call, so all methods work against the same store.
        /// </summary>
        private readonly ConnectionStringDetails connectionStringDetails;
        /// <summary>
        /// Receives the corruption-detected callback queued by ProcessVerificationResults.
        /// </summary>
        private readonly ICallbackProvider callbackProvider;
        /// <summary>
        /// Never null after construction, because the constructor falls back to a BlankLogProvider,
        /// so the many Trace calls need no null checks.
        /// </summary>
        private readonly ILogProvider logProvider;
        /// <summary>
        /// Serializes the public methods of one instance. Private helpers take no lock themselves
        /// and run only under a caller that already holds it. Because C# lock is reentrant,
        /// UpsertBackupLocationVerificationStatus can call the public
        /// DeleteBackupLocationVerificationStatus on the same thread without deadlocking.
        /// </summary>
        private readonly object lockObject = new object();

        /// <summary>
        /// Throws ArgumentNullException for a null database, connection details or callback
        /// provider, and builds the schema before returning. Constructing an instance therefore
        /// opens contexts and may change the database.
        /// </summary>
        public DataVerificationDatabaseProvider(IDatabase database, ConnectionStringDetails connectionStringDetails, ICallbackProvider callbackProvider, ILogProvider logProvider = null)
        {
            if (database == null) throw new ArgumentNullException(nameof(database));
            if (connectionStringDetails == null) throw new ArgumentNullException(nameof(connectionStringDetails));
            if (callbackProvider == null) throw new ArgumentNullException(nameof(callbackProvider));
            // The parameter is replaced before the field is assigned, so the field receives the
            // fallback logger when none is passed.
            logProvider = logProvider ?? new BlankLogProvider();

            this.database = database;
            this.connectionStringDetails = connectionStringDetails;
            this.callbackProvider = callbackProvider;
            this.logProvider = logProvider;

            // Creation must run first, because UpdateDataVerificationSchema reads the columns of
            // the affected-VM table that this call guarantees exists.
            CreateDataVerificationSchema();
            UpdateDataVerificationSchema();

        }

        /// <summary>
        /// Every create uses CreateTableIfNotExists, so calling this again on an existing database
        /// keeps its tables and data. All three creates are committed together at the end.
        /// </summary>
        private void CreateDataVerificationSchema()
        {
            using IDatabaseContext context = database.GetContext(connectionStringDetails, false);
            if (context.GetUserVersion() == 0)
            {
                context.SetUserVersion(0);
            }

            context.CreateTableIfNotExists(BackupLocationTable.TableName, BackupLocationTable.Fields.ToList());
            context.CreateTableIfNotExists(AffectedVirtualMachineTable.TableName, AffectedVirtualMachineTable.Fields.ToList());
            context.CreateTableIfNotExists(VirtualMachineDetailsTable.TableName, VirtualMachineDetailsTable.Fields.ToList());

            context.Commit();
        }

        /// <summary>
        /// Adds Dismissed as an INTEGER column when the affected-VM table lacks it. Column names
        /// are compared case-insensitively, so a column named "dismissed" counts as present and is
        /// not added again. Rows that existed before the column was added hold no Dismissed value,
        /// which is why the read queries also accept a null Dismissed as not dismissed.
        /// </summary>
        private void UpdateDataVerificationSchema()
        {
            using IDatabaseContext context = database.GetContext(connectionStringDetails, false);

            if (!context.GetColumnNames(AffectedVirtualMachineTable.TableName).ToList().Any(x => x.Equals(AffectedVirtualMachineTable.Dismissed.Name, StringComparison.OrdinalIgnoreCase)))
            {
                context.AddColumn(AffectedVirtualMachineTable.TableName, AffectedVirtualMachineTable.Dismissed.Name, "INTEGER");
                // Commits only when a column was added. When nothing changed, the context is
                // disposed without a commit.
                context.Commit();
            }
        }

        /// <inheritdoc cref="IDataVerificationDatabaseProvider.QueryBackupLocationsVerificationStatuses"/>
        public List<BackupLocationVerificationStatus> QueryBackupLocationsVerificationStatuses()
        {
            lock (lockObject)
            {
                List<BackupLocationVerificationStatus> backupLocationVerificationStatuses = new();

                // The second GetContext argument is true here and in CorruptionDetected, the two
                // methods that only read, and false in every method that writes.
                using (IDatabaseContext context = database.GetContext(connectionStringDetails, true))
                {
                    IQueryBuilder queryBuilderBackupLocation = database.GetQueryBuilder();
                    List<string> backupLocationColumnNames = new();
                    backupLocationColumnNames.AddRange(BackupLocationTable.Fields.Select(field => field.Name));
                    queryBuilderBackupLocation.QueryType = QueryType.Select;
                    queryBuilderBackupLocation.SelectColumns(backupLocationColumnNames.ToArray());
                    queryBuilderBackupLocation.SelectFromTable(BackupLocationTable.TableName);
                    queryBuilderBackupLocation.SelectAllColumns();
                    DataTable result = context.ExecuteQuery(queryBuilderBackupLocation.BuildQuery("QueryBackupLocationsVerificationStatuses"));
                    // Map.BackupLocationVerificationStatus turns each row into a status object.
                    // CorruptionDetected and AffectedVirtualMachines are filled in by the loop
                    // below.
                    backupLocationVerificationStatuses.AddRange(result.Rows.Cast<DataRow>().Select(row => Map.BackupLocationVerificationStatus(row, database)));

                    // Both column lists are built once, before the loops, and reused for every
                    // per-location and per-VM query.
                    List<string> affectedVirtualMachinesColumnNames = new();
                    affectedVirtualMachinesColumnNames.AddRange(AffectedVirtualMachineTable.Fields.Select(field => field.Name));

                    List<string> virtualMachineColumnNames = new();
                    virtualMachineColumnNames.AddRange(VirtualMachineDetailsTable.Fields.Select(field => field.Name));

                    // Runs one query per location and one more per affected VM found. With L
                    // locations holding V active rows each, that makes 1 + L + L·V queries, so 2
                    // locations with 3 rows each cost 1 + 2 + 6 = 9 round trips, all on one
                    // context.
                    foreach (BackupLocationVerificationStatus backupLocationVerificationStatus in backupLocationVerificationStatuses)
                    {
                        // A fresh builder is needed for each query so that where clauses from the
                        // previous query do not carry over, even though the variable name is
                        // reused for other tables.
                        queryBuilderBackupLocation = database.GetQueryBuilder();
                        queryBuilderBackupLocation.QueryType = QueryType.Select;
                        queryBuilderBackupLocation.SelectColumns(affectedVirtualMachinesColumnNames.ToArray());
                        queryBuilderBackupLocation.SelectFromTable(AffectedVirtualMachineTable.TableName);
                        queryBuilderBackupLocation.AddWhere(new WhereClause(AffectedVirtualMachineTable.BackupLocationId, Comparison.Equals, backupLocationVerificationStatus.BackupLocationId));
                        // Keeps rows whose Dismissed equals false or is null, so rows added before
                        // the Dismissed column existed still count as active. This clause is added
                        // next to the location filter.
                        WhereClause whereClauseDismissed = new WhereClause(AffectedVirtualMachineTable.Dismissed, Comparison.Equals, false);
                        whereClauseDismissed.AddClause(LogicOperator.Or, AffectedVirtualMachineTable.Dismissed.Name, Comparison.Equals, null!, ComparisonMode.OrdinalIgnoreCase);
                        queryBuilderBackupLocation.AddWhere(whereClauseDismissed);
                        queryBuilderBackupLocation.SelectAllColumns();
                        DataTable resultAffectedVirtualMachines = context.ExecuteQuery(queryBuilderBackupLocation.BuildQuery("QueryBackupLocationsVerificationStatuses"));
                        List<AffectedVirtualMachine> affectedVirtualMachines = new();
                        affectedVirtualMachines.AddRange(resultAffectedVirtualMachines.Rows.Cast<DataRow>().Select(row => Map.AffectedVirtualMachines(row, database)));

                        foreach (AffectedVirtualMachine affectedVirtualMachine in affectedVirtualMachines)
                        {
                            queryBuilderBackupLocation = database.GetQueryBuilder();
                            queryBuilderBackupLocation.QueryType = QueryType.Select;
                            queryBuilderBackupLocation.SelectColumns(virtualMachineColumnNames.ToArray());
                            queryBuilderBackupLocation.SelectFromTable(VirtualMachineDetailsTable.TableName);
                            // VM details are matched by cluster and VM system ID only, not by
                            // location, so one details row serves the same VM in every backup
                            // location.
                            queryBuilderBackupLocation.AddWhere(new WhereClause(VirtualMachineDetailsTable.ClusterId, Comparison.Equals, affectedVirtualMachine.ClusterId));
                            queryBuilderBackupLocation.AddWhere(new WhereClause(VirtualMachineDetailsTable.VirtualMachineSystemId, Comparison.Equals, affectedVirtualMachine.VirtualMachineSystemId));
                            queryBuilderBackupLocation.SelectAllColumns();
                            DataTable virtualMachineDetailsResult = context.ExecuteQuery(queryBuilderBackupLocation.BuildQuery("QueryBackupLocationsVerificationStatuses"));
                            List<BillingVirtualMachineDetails> virtualMachineDetailsResults = new();
                            virtualMachineDetailsResults.AddRange(virtualMachineDetailsResult.Rows.Cast<DataRow>().Select(row => Map.VirtualMachineDetails(row, database)));
                            // Only the first details row is used. When none exists, HostId,
                            // VirtualMachineName and HostName keep whatever
                            // Map.AffectedVirtualMachines set from the affected row.
                            if (virtualMachineDetailsResults.Any())
                            {
                                affectedVirtualMachine.HostId = virtualMachineDetailsResults[0].HostId;
                                affectedVirtualMachine.VirtualMachineName = virtualMachineDetailsResults[0].VirtualMachineName;
                                affectedVirtualMachine.HostName = virtualMachineDetailsResults[0].HostName;
                            }
                        }

                        // True only when at least one undismissed affected row exists for this
                        // location, so a location whose rows are all dismissed reports no
                        // corruption.
                        backupLocationVerificationStatus.CorruptionDetected = affectedVirtualMachines.Any();
                        backupLocationVerificationStatus.AffectedVirtualMachines = affectedVirtualMachines;
                    }
                }

                // The list holds plain objects built from DataTables, so it stays usable after the
                // context is disposed.
                return backupLocationVerificationStatuses;
            }
        }

        /// <summary>
        ///  Returns true if any affected VMs have been detected
        /// </summary>
        public bool CorruptionDetected()
        {
            // Counts undismissed affected rows across all locations, using the same false-or-null
            // Dismissed filter as QueryBackupLocationsVerificationStatuses. For example, 2
            // undismissed and 5 dismissed rows give a count of 2, which returns true. With no rows
            // the count is 0 and the method returns false.
            lock (lockObject)
            {
                int corruptionDetections;

                using (IDatabaseContext context = database.GetContext(connectionStringDetails, true))
                {
                    IQueryBuilder queryBuilder = database.GetQueryBuilder();
                    queryBuilder.QueryType = QueryType.Select;
                    queryBuilder.SelectCount();
                    queryBuilder.SelectFromTable(AffectedVirtualMachineTable.TableName);
                    WhereClause whereClauseDismissed = new WhereClause(AffectedVirtualMachineTable.Dismissed, Comparison.Equals, false);
                    whereClauseDismissed.AddClause(LogicOperator.Or, AffectedVirtualMachineTable.Dismissed.Name, Comparison.Equals, null!, ComparisonMode.OrdinalIgnoreCase);
                    queryBuilder.AddWhere(whereClauseDismissed);

                    // Convert.ToInt32 turns the provider's scalar, whatever its numeric type, into
                    // an int for the comparison below.
                    corruptionDetections = Convert.ToInt32(context.ExecuteScalar(queryBuilder.BuildQuery(nameof(CorruptionDetected))));
                }

                return corruptionDetections > 0;
            }
        }

        /// <inheritdoc cref="IDataVerificationDatabaseProvider.DeleteBackupLocationVerificationStatus(List{String})"/>
        public void DeleteBackupLocationVerificationStatus(List<string> backupLocationIds)
        {
            lock (lockObject)
            {
                // An empty list returns before any context is opened. A null list makes
                // Enumerable.Any throw an ArgumentNullException.
                if (!backupLocationIds.Any())
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "No backup location IDs provided");
                    return;
                }

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Deleting Data Verification status for Location IDs");
                // Each ID gets its own trace line after the header message, so long lists produce
                // one line per ID.
                foreach (string backupLocationId in backupLocationIds)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), backupLocationId);
                }

                using (IDatabaseContext context = database.GetContext(connectionStringDetails, false))
                {
                    IQueryBuilder queryBuilder = database.GetQueryBuilder();
                    queryBuilder.QueryType = QueryType.Delete;
                    // Builds the IN list by quoting each ID and doubling any single quote inside
                    // it. For IDs a and b'c the list is 'a','b''c'. A null element yields ''
                    // because s?.Replace returns null and concatenation treats null as empty.
                    queryBuilder.AddWhere(BackupLocationTable.BackupLocationDbId, Comparison.In, string.Join(",", backupLocationIds.Select(s => "'" + s?.Replace("'", "''") + "'").ToArray()), LogicOperator.Or);
                    // The location rows are deleted first and the matching affected-VM rows next,
                    // using the same IN list. Both deletes share one context and the single commit
                    // below. VM-details rows are left alone because they are not keyed by
                    // location.
                    queryBuilder.SelectFromTable(BackupLocationTable.TableName);
                    context.ExecuteNonQuery(queryBuilder.BuildQuery(nameof(DeleteBackupLocationVerificationStatus)));

                    queryBuilder = database.GetQueryBuilder();
                    queryBuilder.QueryType = QueryType.Delete;
                    queryBuilder.AddWhere(AffectedVirtualMachineTable.BackupLocationId, Comparison.In, string.Join(",", backupLocationIds.Select(s => "'" + s?.Replace("'", "''") + "'").ToArray()), LogicOperator.Or);
                    queryBuilder.SelectFromTable(AffectedVirtualMachineTable.TableName);
                    context.ExecuteNonQuery(queryBuilder.BuildQuery(nameof(DeleteBackupLocationVerificationStatus)));

                    context.Commit();
                }

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Data Verification statuses deleted");
            }
        }

        /// <inheritdoc cref="IDataVerificationDatabaseProvider.DeleteBackupLocationVerificationStatus(String)"/>
        public void DeleteBackupLocationVerificationStatus(string? backupLocationId)
        {
            lock (lockObject)
            {
                // A null or empty ID is traced and ignored, so callers can pass an unset location
                // ID without checking it first.
                if (string.IsNullOrEmpty(backupLocationId))
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "No backup location ID provided");
                    return;
                }

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Deleting Data Verification status for Location ID {backupLocationId}");

                using (IDatabaseContext context = database.GetContext(connectionStringDetails, false))
                {
                    IQueryBuilder queryBuilder = database.GetQueryBuilder();
                    queryBuilder.QueryType = QueryType.Delete;
                    // Same two deletes as the list overload, but with an equality match on one ID,
                    // so no quoting or IN list is built here.
                    queryBuilder.AddWhere(BackupLocationTable.BackupLocationDbId, Comparison.Equals, backupLocationId);
                    queryBuilder.SelectFromTable(BackupLocationTable.TableName);
                    context.ExecuteNonQuery(queryBuilder.BuildQuery(nameof(DeleteBackupLocationVerificationStatus)));

                    queryBuilder = database.GetQueryBuilder();
                    queryBuilder.QueryType = QueryType.Delete;
                    queryBuilder.AddWhere(AffectedVirtualMachineTable.BackupLocationId, Comparison.Equals, backupLocationId);
                    queryBuilder.SelectFromTable(AffectedVirtualMachineTable.TableName);
                    context.ExecuteNonQuery(queryBuilder.BuildQuery(nameof(DeleteBackupLocationVerificationStatus)));

                    // One commit covers both deletes. VM-details rows stay in place because they
                    // are shared across locations.
                    context.Commit();
                }

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Data Verification status for Location ID {backupLocationId} has been deleted");
            }
        }

        /// <inheritdoc cref="IDataVerificationDatabaseProvider.DismissAffectedVirtualMachine(String,String,DateTime?)"/>
        public void DismissAffectedVirtualMachine(string? virtualMachineSystemId, string? clusterId, DateTime? version)
        {
            lock (lockObject)
            {
                // Both IDs are required, because an affected row is identified by cluster and VM
                // system ID. If either is missing, nothing is updated.
                if (string.IsNullOrEmpty(virtualMachineSystemId) || string.IsNullOrEmpty(clusterId))
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "No VM details provided");
                    return;
                }

                if (version == null)
                {
                    // A null version becomes DateTime.MinValue, so the LessOrEquals filter below
                    // matches only rows whose VersionTime is not after MinValue.
                    version = DateTime.MinValue;
                }

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Dismissing Affected Virtual Machine with IDs {virtualMachineSystemId}, {clusterId}");

                using (IDatabaseContext context = database.GetContext(connectionStringDetails, false))
                {
                    IQueryBuilder queryBuilder = database.GetQueryBuilder();
                    queryBuilder.QueryType = QueryType.Update;
                    // The update writes only the Dismissed column, as true. Version time and
                    // location are not changed, so one call can dismiss this VM's rows in every
                    // location.
                    queryBuilder.Updates = new Dictionary<string, object>
                    {
                        {
                            AffectedVirtualMachineTable.Dismissed.Name,
                            true
                        }
                    };
                    queryBuilder.AddWhere(AffectedVirtualMachineTable.VirtualMachineSystemId, Comparison.Equals, virtualMachineSystemId);
                    queryBuilder.AddWhere(AffectedVirtualMachineTable.ClusterId, Comparison.Equals, clusterId);
                    // Dismisses every stored version up to and including the given time. With rows
                    // at 10:00 and 12:00 and a version of 11:00, only the 10:00 row is dismissed
                    // and the 12:00 row stays active.
                    queryBuilder.AddWhere(AffectedVirtualMachineTable.VersionTime, Comparison.LessOrEquals, version);
                    queryBuilder.SelectFromTable(AffectedVirtualMachineTable.TableName);
                    context.ExecuteNonQuery(queryBuilder.BuildQuery(nameof(DismissAffectedVirtualMachine)));
                    context.Commit();
                }

                // version.Value cannot be null here because of the fallback above. The format
                // matches the one UpdateAffectedVirtualMachinesState uses when comparing
                // VersionTime as text.
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Affected Virtual Machine with IDs {virtualMachineSystemId}, {clusterId}, and version {version.Value.ToString("yyyy-MM-dd HH:mm:ss.fffK")} has been dismissed");
            }
        }

        /// <inheritdoc cref="IDataVerificationDatabaseProvider.UpsertBackupLocationVerificationStatus"/>
        public void UpsertBackupLocationVerificationStatus(Job job, IConfig config = null)
        {
            lock (lockObject)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Upserting backup location verification status for Job {job.ID} of Operation Type {job.JobType.OperationType}");
                // Operation types other than the three cases fall out of the switch, as do results
                // whose runtime type does not match the expected pattern. In both cases nothing is
                // written and no trace follows the first one.
                switch (job.JobType.OperationType)
                {
                    case JobOperationType.VeeamBackup:
                    {
                        if (job.OperationResult is BackupOperationResult backupOperationResult)
                        {
                            // When any reset flag requires a reset, the location's stored status
                            // (the location row and its affected-VM rows) is deleted first. The
                            // upsert below then finds no row and inserts a fresh one, and
                            // dismissed history for that location is lost.
                            if (backupOperationResult.UpdatedResetFlags.Any(resetFlag => resetFlag.ResetRequired))
                            {
                                // This is a nested call to a public method that takes lockObject
                                // again. That works because the current thread already holds the
                                // lock.
                                DeleteBackupLocationVerificationStatus(backupOperationResult.LocationUsed.ID);
                            }

                            // The location row must be upserted before ProcessVerificationResults
                            // runs, because that method syncs affected-VM rows only when
                            // BackupLocationExists finds the location.
                            UpsertBackupLocation(job.ID, backupOperationResult.LocationUsed, job.OperationResult);
                            ProcessVerificationResults(backupOperationResult.AffectedEntities, backupOperationResult.LocationUsed.ID, config);

                            logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Backup location verification status for Job {job.ID} of Operation Type {job.JobType.OperationType} upserted");
                        }
                        break;
                    }

                    case JobOperationType.RetentionCleanup:
                    {
                        if (job.OperationResult is RetentionCleanupOperationResult retentionCleanupResult)
                        {
                            // Unlike the backup case, a retention cleanup never triggers a reset
                            // delete, so dismissed rows for the location survive this job type.
                            UpsertBackupLocation(job.ID, retentionCleanupResult.BackupLocation, job.OperationResult);
                            ProcessVerificationResults(retentionCleanupResult.AffectedEntities, retentionCleanupResult.BackupLocation.ID, config);

                            logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Backup location verification status for Job {job.ID} of Operation Type {job.JobType.OperationType} upserted");
                        }

                        break;
                    }

                    case JobOperationType.OffsiteBackup:
                    {
                        // For offsite copies, a null AffectedEntities list skips even the location
                        // upsert. The other two cases still upsert the location and let
                        // ProcessVerificationResults return early on null.
                        if (job.OperationResult is OffsiteCopyOperationResult offsiteCopyResult && offsiteCopyResult.AffectedEntities != null)
                        {
                            UpsertBackupLocation(job.ID, offsiteCopyResult.OffsiteLocationUsed, job.OperationResult);
                            ProcessVerificationResults(offsiteCopyResult.AffectedEntities, offsiteCopyResult.OffsiteLocationUsed.ID, config);

                            logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Backup location verification status for Job {job.ID} of Operation Type {job.JobType.OperationType} upserted");
                        }

                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Handles three cases. A null list does nothing. An empty list clears every affected row
        /// of an existing location. A non-empty list may queue one corruption callback and then
        /// syncs rows through UpdateAffectedVirtualMachinesState.
        /// </summary>
        private void ProcessVerificationResults(IList<AffectedEntity> affectedEntites, string backupLocationId, IConfig config)
        {
            if (affectedEntites == null)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "No affected entities detected - Returning");
                return;
            }

            if (affectedEntites.Count == 0)
            {
                // An empty list means the run found no affected VMs, so earlier affected rows for
                // the location are removed. The VM-details rows are kept.
                if (BackupLocationExists(backupLocationId))
                {
                    RemoveAffectedVirtualMachines(backupLocationId);
                }

                return;
            }

            // This context is used only for reads and is never committed. Writes happen later in
            // helpers that open their own contexts.
            using (IDatabaseContext context = database.GetContext(connectionStringDetails, false))
            {
                foreach (AffectedEntity affectedVm in affectedEntites)
                {
                    // Entities whose Entity is not a VirtualMachineIdentifier are skipped here and
                    // in UpdateAffectedVirtualMachinesState.
                    if (affectedVm.Entity is VirtualMachineIdentifier affectedVmIdentifier)
                    {
                        IQueryBuilder existingAffectedVmQueryBuilder = database.GetQueryBuilder();
                        existingAffectedVmQueryBuilder.QueryType = QueryType.Select;
                        existingAffectedVmQueryBuilder.SelectFromTable(AffectedVirtualMachineTable.TableName);
                        existingAffectedVmQueryBuilder.AddWhere(AffectedVirtualMachineTable.ClusterId, Comparison.Equals, affectedVmIdentifier.ClusterId);
                        existingAffectedVmQueryBuilder.AddWhere(AffectedVirtualMachineTable.VirtualMachineSystemId, Comparison.Equals, affectedVmIdentifier.MachineId);
                        existingAffectedVmQueryBuilder.AddWhere(AffectedVirtualMachineTable.BackupLocationId, Comparison.Equals, backupLocationId);
                        DataTable resultAffectedVirtualMachines = context.ExecuteQuery(existingAffectedVmQueryBuilder.BuildQuery(nameof(ProcessVerificationResults)));
                        List<AffectedVirtualMachine> existingAffectedVirtualMachines = new();
                        existingAffectedVirtualMachines.AddRange(resultAffectedVirtualMachines.Rows.Cast<DataRow>().Select(row => Map.AffectedVirtualMachines(row, database)));
                        // A callback is suppressed only when an existing row for the same VM and
                        // location is dismissed and has a VersionTime at or after the entity's
                        // VersionRange.from. Given a dismissed row at 12:00, an entity from 11:00
                        // fires nothing, while one from 13:00 fires. Undismissed rows never
                        // suppress, so an open corruption fires again on every run.
                        if (!existingAffectedVirtualMachines.Any(affectedVersion => affectedVersion.VersionTime >= affectedVm.VersionRange.from && affectedVersion.Dismissed))
                        {
                            // The restore point is corrupting
                            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Corruption detected. Firing callback");
                            callbackProvider.AddArgumentToCallbackQueue(new CallbackArgument(CallbackArgumentType.DataVerificationCorruptionDetectedCallback, null), true);
                            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Callback fired");
                            // The loop stops at the first corrupting entity, so each call queues
                            // at most one callback and later entities are not checked.
                            break;
                        }
                    }
                }
            }

            // Row syncing runs whether or not a callback fired, and only for a location that still
            // exists.
            if (BackupLocationExists(backupLocationId))
            {
                UpdateAffectedVirtualMachinesState(config, affectedEntites, backupLocationId);
            }
        }

        /// <summary>
        /// Opens its own context and does not commit, because it only reads. Any row matching the
        /// ID makes this return true.
        /// </summary>
        private bool BackupLocationExists(string backupLocationId)
        {
            using IDatabaseContext context = database.GetContext(connectionStringDetails, false);
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectFromTable(BackupLocationTable.TableName);
            queryBuilder.AddWhere(BackupLocationTable.BackupLocationDbId, Comparison.Equals, backupLocationId);
            return context.ExecuteQuery(queryBuilder.BuildQuery(nameof(BackupLocationExists))).Rows.Count > 0;
        }

        /// <summary>
        /// Selects by location ID, then inserts or updates within the same context, and commits
        /// once. The row count of the select decides which path runs.
        /// </summary>
        private void UpsertBackupLocation(string jobId, BackupLocation backupLocation, BaseOperationResult baseResult)
        {
            logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Upserting backup location ID {backupLocation.ID}");

            using (IDatabaseContext context = database.GetContext(connectionStringDetails, false))
            {
                IQueryBuilder queryBuilder = database.GetQueryBuilder();
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(BackupLocationTable.TableName);
                queryBuilder.AddWhere(BackupLocationTable.BackupLocationDbId, Comparison.Equals, backupLocation.ID);
                DataTable result = context.ExecuteQuery(queryBuilder.BuildQuery(nameof(UpsertBackupLocation)));

                bool newLocation = result.Rows.Count == 0;

                queryBuilder = database.GetQueryBuilder();
                if (newLocation)
                {
                    queryBuilder.QueryType = QueryType.Insert;
                    // A new row always gets true as the last argument, which is the same flag the
                    // update path below computes from the existing ScanStartDate.
                    queryBuilder.Inserts = Map.BackupLocationVerificationStatusValues(jobId, backupLocation, baseResult, true);
                }
                else
                {
                    // The last argument is true for new rows and for rows that have no
                    // ScanStartDate yet. Otherwise it is false, so an existing ScanStartDate is
                    // kept on later upserts.
                    BackupLocationVerificationStatus existingBackupLocation = Map.BackupLocationVerificationStatus(result.Rows[0], database);
                    queryBuilder.QueryType = QueryType.Update;
                    queryBuilder.Updates = Map.BackupLocationVerificationStatusValues(jobId, backupLocation, baseResult, !existingBackupLocation.ScanStartDate.HasValue);
                    // The update is limited to the same ID used in the select, so only this
                    // location's row changes.
                    queryBuilder.AddWhere(BackupLocationTable.BackupLocationDbId, Comparison.Equals, backupLocation.ID);
                }

                queryBuilder.SelectFromTable(BackupLocationTable.TableName);
                context.ExecuteNonQuery(queryBuilder.BuildQuery(nameof(UpsertBackupLocation)));
                context.Commit();
            }

            logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Backup location ID {backupLocation.ID} upserted");
        }

        /// <summary>
        /// For each VM entity, this upserts the VM-details row, inserts an affected row for the
        /// entity's version if none exists, and deletes that VM's other versions at this location.
        /// After the loop comes a grouped delete over the location's rows. All writes share one
        /// context and are committed once at the end.
        /// </summary>
        private void UpdateAffectedVirtualMachinesState(IConfig config, IList<AffectedEntity> affectedEntities, string backupLocationId)
        {
            using IDatabaseContext context = database.GetContext(connectionStringDetails, false);
            foreach (AffectedEntity affectedEntity in affectedEntities)
            {
                // Entities that are not VirtualMachineIdentifier are skipped, as in ProcessVerificationResults.
                if (affectedEntity.Entity is not VirtualMachineIdentifier affectedVmIdentifier)
                {
                    continue;
                }

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Upserting affected VM ID {affectedVmIdentifier.MachineId} with Cluster ID {affectedVmIdentifier.ClusterId}");

                // By default, name and host come straight from the entity. The cluster ID is
                // carried separately on the host object built below.
                VirtualMachineBase virtualMachine = new VirtualMachineBase
                {
                    VirtualMachineSystemId = affectedVmIdentifier.MachineId,
                    VirtualMachineName = affectedEntity.EntityName,
                    HostLabel = affectedEntity.HostName,
                    HostId = affectedEntity.HostId
                };

                // When a config is given and the entity has no name, the whole VM object is
                // replaced by the config's record, so the host ID and host label also come from
                // config. A blank HostName on the caller's entity is filled in from config as
                // well, which changes the list passed in.
                if (config != null && string.IsNullOrWhiteSpace(affectedEntity.EntityName))
                {
                    // Try to pull the entity name from the config
                    using IConfigUow configUow = config.GetConfigUow(true);
                    virtualMachine = configUow.VirtualMachines.GetVirtualMachineBase(new ClusterVmIdentifier
                    {
                        ClusterId = affectedVmIdentifier.ClusterId,
                        VirtualMachineSystemId = affectedVmIdentifier.MachineId
                    });
                    if (string.IsNullOrWhiteSpace(affectedEntity.HostName))
                    {
                        affectedEntity.HostName = virtualMachine.HostLabel;
                    }
                }

                // The host is built from virtualMachine after the optional config lookup, so its
                // ID and name match whichever source supplied the VM.
                HostBase host = new HostBase
                {
                    ID = virtualMachine.HostId,
                    HostName = virtualMachine.HostLabel,
                    ClusterId = affectedVmIdentifier.ClusterId
                };

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Upserting virtual machine details for VmSystemId {virtualMachine.VirtualMachineSystemId} with Cluster ID {host.ClusterId} and name {virtualMachine.VirtualMachineName}");

                // The VM-details upsert is keyed by cluster and VM system ID. An existing row is
                // overwritten with the same values that an insert would write.
                IQueryBuilder queryBuilder = database.GetQueryBuilder();
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(VirtualMachineDetailsTable.TableName);
                queryBuilder.AddWhere(VirtualMachineDetailsTable.ClusterId, Comparison.Equals, host.ClusterId);
                queryBuilder.AddWhere(VirtualMachineDetailsTable.VirtualMachineSystemId, Comparison.Equals, virtualMachine.VirtualMachineSystemId);
                DataTable result = context.ExecuteQuery(queryBuilder.BuildQuery(nameof(UpdateAffectedVirtualMachinesState)));

                queryBuilder = database.GetQueryBuilder();
                if (result.Rows.Count == 0)
                {
                    queryBuilder.QueryType = QueryType.Insert;
                    queryBuilder.Inserts = Map.VirtualMachineDetailsValues(host, virtualMachine);
                }
                else
                {
                    queryBuilder.QueryType = QueryType.Update;
                    queryBuilder.Updates = Map.VirtualMachineDetailsValues(host, virtualMachine);
                    queryBuilder.AddWhere(VirtualMachineDetailsTable.ClusterId, Comparison.Equals, host.ClusterId);
                    queryBuilder.AddWhere(VirtualMachineDetailsTable.VirtualMachineSystemId, Comparison.Equals, virtualMachine.VirtualMachineSystemId);
                }

                queryBuilder.SelectFromTable(VirtualMachineDetailsTable.TableName);
                context.ExecuteNonQuery(queryBuilder.BuildQuery(nameof(UpdateAffectedVirtualMachinesState)));

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Virtual Machine Details for VmSystemId {virtualMachine.VirtualMachineSystemId} with Cluster ID {host.ClusterId} and name {virtualMachine.VirtualMachineName} upserted");

                // All rows for this VM at this location are loaded before any insert or delete, so
                // their Dismissed flags can be carried over to the new version below.
                queryBuilder = database.GetQueryBuilder();
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(AffectedVirtualMachineTable.TableName);
                queryBuilder.AddWhere(AffectedVirtualMachineTable.ClusterId, Comparison.Equals, host.ClusterId);
                queryBuilder.AddWhere(AffectedVirtualMachineTable.VirtualMachineSystemId, Comparison.Equals, virtualMachine.VirtualMachineSystemId);
                queryBuilder.AddWhere(AffectedVirtualMachineTable.BackupLocationId, Comparison.Equals, backupLocationId);
                DataTable resultAffectedVirtualMachines = context.ExecuteQuery(queryBuilder.BuildQuery(nameof(UpdateAffectedVirtualMachinesState)));
                List<AffectedVirtualMachine> affectedVirtualMachines = new();
                affectedVirtualMachines.AddRange(resultAffectedVirtualMachines.Rows.Cast<DataRow>().Select(row => Map.AffectedVirtualMachines(row, database)));

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Affected Virtual Machines for VmSystemId {virtualMachine.VirtualMachineSystemId} with Cluster ID {host.ClusterId} and name {virtualMachine.VirtualMachineName} retrieved");

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Inserting or ignoring version {affectedEntity.VersionRange.from}");

                queryBuilder = database.GetQueryBuilder();
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectFromTable(AffectedVirtualMachineTable.TableName);
                queryBuilder.AddWhere(AffectedVirtualMachineTable.ClusterId, Comparison.Equals, host.ClusterId);
                queryBuilder.AddWhere(AffectedVirtualMachineTable.VirtualMachineSystemId, Comparison.Equals, virtualMachine.VirtualMachineSystemId);
                queryBuilder.AddWhere(AffectedVirtualMachineTable.BackupLocationId, Comparison.Equals, backupLocationId);
                // The exact version is matched as text in the yyyy-MM-dd HH:mm:ss.fffK format,
                // with an ordinal case-insensitive comparison, rather than as a typed date.
                queryBuilder.AddWhere(AffectedVirtualMachineTable.VersionTime.Name, Comparison.Equals, affectedEntity.VersionRange.from.ToString("yyyy-MM-dd HH:mm:ss.fffK"), ComparisonMode.OrdinalIgnoreCase);
                result = context.ExecuteQuery(queryBuilder.BuildQuery(nameof(UpdateAffectedVirtualMachinesState)));

                queryBuilder = database.GetQueryBuilder();
                if (result.Rows.Count == 0)
                {
                    queryBuilder.QueryType = QueryType.Insert;
                    queryBuilder.SelectFromTable(AffectedVirtualMachineTable.TableName);
                    // A new version is stored as already dismissed when a dismissed row at the
                    // same or a later time exists. That is the same test that suppressed the
                    // callback in ProcessVerificationResults. For example, a dismissed 12:00 row
                    // makes a new 11:00 version dismissed, but a new 13:00 version is not.
                    bool addDismissed = affectedVirtualMachines.Any(x => x.VersionTime >= affectedEntity.VersionRange.from && x.Dismissed);
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Affected version is going to be inserted as " + (addDismissed ? "already" : "not") + " dismissed");
                    queryBuilder.Inserts = Map.AffectedVirtualMachinesValues(virtualMachine, host, backupLocationId, affectedEntity.VersionRange.from, addDismissed);
                    context.ExecuteNonQuery(queryBuilder.BuildQuery(nameof(UpdateAffectedVirtualMachinesState)));
                }

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Affected VM ID {affectedVmIdentifier.MachineId} with Cluster ID {affectedVmIdentifier.ClusterId} upserted");

                // This step must follow the insert. It deletes every other version for this VM at
                // this location, so only the current version remains, and any dismissed state has
                // already been copied from the old rows.
                queryBuilder = database.GetQueryBuilder();
                queryBuilder.QueryType = QueryType.Delete;
                queryBuilder.SelectFromTable(AffectedVirtualMachineTable.TableName);
                queryBuilder.AddWhere(AffectedVirtualMachineTable.ClusterId, Comparison.Equals, host.ClusterId);
                queryBuilder.AddWhere(AffectedVirtualMachineTable.VirtualMachineSystemId, Comparison.Equals, virtualMachine.VirtualMachineSystemId);
                queryBuilder.AddWhere(AffectedVirtualMachineTable.BackupLocationId, Comparison.Equals, backupLocationId);
                queryBuilder.AddWhere(AffectedVirtualMachineTable.VersionTime, Comparison.NotEquals, affectedEntity.VersionRange.from.ToString("yyyy-MM-dd HH:mm:ss.fffK"));
                context.ExecuteNonQuery(queryBuilder.BuildQuery(nameof(UpdateAffectedVirtualMachinesState)));

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Deleted versions which are not being used anymore for Affected VM ID {affectedVmIdentifier.MachineId} with Cluster ID {affectedVmIdentifier.ClusterId}");
            }

            if (affectedEntities.Count > 0)
            {
                IQueryBuilder queryBuilder = database.GetQueryBuilder();
                // GROUP_CONCAT with the SQL literal ''',''' joins values with the separator ','.
                // For cluster IDs c1 and c2 the result is c1','c2, and wrapping it in quotes below
                // gives 'c1','c2' for the NOT IN lists.
                string[] columns = { $"GROUP_CONCAT({AffectedVirtualMachineTable.ClusterId.Name}, ''',''') as {AffectedVirtualMachineTable.ClusterId.Name}", $"GROUP_CONCAT({AffectedVirtualMachineTable.VirtualMachineSystemId.Name}, ''',''') as {AffectedVirtualMachineTable.VirtualMachineSystemId.Name}" };
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectColumns(columns);
                queryBuilder.SelectFromTable(AffectedVirtualMachineTable.TableName);
                queryBuilder.AddWhere(AffectedVirtualMachineTable.BackupLocationId, Comparison.Equals, backupLocationId);
                DataTable result = context.ExecuteQuery(queryBuilder.BuildQuery(nameof(UpdateAffectedVirtualMachinesState)));

                if (result.Rows.Count > 0)
                {
                    queryBuilder = database.GetQueryBuilder();
                    queryBuilder.QueryType = QueryType.Delete;
                    queryBuilder.SelectFromTable(AffectedVirtualMachineTable.TableName);
                    // Deletes this location's rows whose cluster ID and VM system ID both fall
                    // outside the aggregated lists read just above.
                    queryBuilder.AddWhere(AffectedVirtualMachineTable.ClusterId, Comparison.NotIn, "'" + database.ParseDataRowMember<string>(result.Rows[0], AffectedVirtualMachineTable.ClusterId.Name, false) + "'");
                    queryBuilder.AddWhere(AffectedVirtualMachineTable.VirtualMachineSystemId, Comparison.NotIn, "'" + database.ParseDataRowMember<string>(result.Rows[0], AffectedVirtualMachineTable.VirtualMachineSystemId.Name, false) + "'");
                    queryBuilder.AddWhere(AffectedVirtualMachineTable.BackupLocationId, Comparison.Equals, backupLocationId);
                    context.ExecuteNonQuery(queryBuilder.BuildQuery(nameof(UpdateAffectedVirtualMachinesState)));
                }
            }

            // This single commit covers every write made in the loop and in the grouped delete.
            context.Commit();
        }

        /// <summary>
        /// Deletes every affected-VM row for the location by matching the column name with an
        /// ordinal case-insensitive comparison. VM-details rows are left in place, and the deletion
        /// is committed before the final trace.
        /// </summary>
        private void RemoveAffectedVirtualMachines(string backupLocationId)
        {
            using IDatabaseContext context = database.GetContext(connectionStringDetails, false);
            logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Removing affected virtual machines for backup location ID {backupLocationId}");

            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Delete;
            queryBuilder.SelectFromTable(AffectedVirtualMachineTable.TableName);
            queryBuilder.AddWhere(AffectedVirtualMachineTable.BackupLocationId.Name, Comparison.Equals, backupLocationId, ComparisonMode.OrdinalIgnoreCase);
            context.ExecuteNonQuery(queryBuilder.BuildQuery(nameof(RemoveAffectedVirtualMachines)));

            context.Commit();

            logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Affected virtual machines for backup location ID {backupLocationId} removed");
        }
    }
}
