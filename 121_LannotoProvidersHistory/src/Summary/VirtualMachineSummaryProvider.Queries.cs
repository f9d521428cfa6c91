/*
 * Answers read-only questions about virtual machines, their hosts and their offsite backup pools
 * from the history database, and fills already-loaded summaries from the config store. Each public
 * query method opens its own database context, builds one select with a fresh query builder, runs
 * it and turns the rows into contract objects through the Map helpers; the context is disposed
 * when the method returns. GetVirtualMachineInfrastructure starts at one host record and follows
 * its ParentId links upward, one query per level. DetermineOffsiteBackupLocationNumber calls
 * GetOffsiteBackupLocationsPoolId and checks the given pool id against the virtual machine's two
 * offsite pool ids.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.Database.Clauses;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.OffsiteBackupLocation;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.History.Summary.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using static Lannoto.Providers.History.Summary.Helpers.Schema;
using InfrastructureSummary = Lannoto.Contracts.Data.HostManagement.InfrastructureSummary;
using ClusterHostIdentifier = Lannoto.Vmb.SharedContracts.Data.Config.ClusterHostIdentifier;
using UnconfiguredVirtualMachine = Lannoto.Providers.History.Summary.Helpers.Schema.UnconfiguredVirtualMachine;

namespace Lannoto.Providers.History.Summary
{
    public partial class VirtualMachineSummaryProvider : VirtualMachineSummaryProviderBase, IVirtualMachineSummaryProvider
    {
        /// <summary>
        /// Returns the VirtualMachineSummary object for a specific service
        /// </summary>
        /// <param name="hostId">Host's unique identifier</param>
        /// <param name="clusterId">Cluster's unique identifier</param>
        /// <param name="virtualMachineSystemId">Virtual machine's unique identifier given by Hyper-V/Proxmox</param>
        /// <returns>VirtualMachineSummary for a specific service</returns>
        public VirtualMachineSummary GetSummary(string hostId, string clusterId, string virtualMachineSystemId)
        {
            // Every matching row is mapped into this list, but only the first one is returned.
            var summaryList = new List<VirtualMachineSummary>();

            using (IDatabaseContext db = database.GetContext(connectionStringDetails, true))
            {
                IQueryBuilder query = database.GetQueryBuilder();

                query.QueryType = QueryType.Select;

                query.SelectAllColumns();
                query.SelectFromTable(VirtualMachineSummaryView.ViewName);

                // The filter column names come from the ConfiguredVirtualMachine schema while the
                // query reads the summary view, so the view must expose HostId, ClusterId and
                // VirtualMachineSystemId under the same names.
                query.AddWhere(ConfiguredVirtualMachine.HostId.Name, Comparison.Equals, hostId);
                query.AddWhere(ConfiguredVirtualMachine.ClusterId.Name, Comparison.Equals, clusterId);
                query.AddWhere(ConfiguredVirtualMachine.VirtualMachineSystemId.Name, Comparison.Equals, virtualMachineSystemId);

                DataTable table = db.ExecuteQuery(query.BuildQuery(nameof(GetSummary)));

                // Map.Summary receives the database object along with each row, and each row
                // becomes one summary.
                summaryList.AddRange(table.Rows.Cast<DataRow>().Select(row => Map.Summary(row, database)));
            }

            // Returns null when no row matches. If several rows match, the first in result order
            // is returned and no error is raised, unlike GetVirtualMachineInfrastructure, which
            // throws on duplicates.
            return summaryList.FirstOrDefault();
        }

        /// <summary>
        /// Retrieves a virtual machine unconfigured summary for the specific service
        /// </summary>
        /// <returns>Unconfigured virtual machine summaries</returns>
        public IEnumerable<VirtualMachineSummary> GetUnconfigured()
        {
            var unconfigured = new List<VirtualMachineSummary>();

            using (IDatabaseContext db = database.GetContext(connectionStringDetails, true))
            {
                IQueryBuilder query = database.GetQueryBuilder();

                query.QueryType = QueryType.Select;

                query.SelectAllColumns();
                query.SelectFromTable(VirtualMachineSummaryView.ViewName);

                // The Configured column is compared with the boolean false, so only rows flagged
                // as not configured are returned.
                query.AddWhere(ConfiguredVirtualMachine.Configured.Name, Comparison.Equals, false);

                DataTable table = db.ExecuteQuery(query.BuildQuery(nameof(GetUnconfigured)));

                unconfigured.AddRange(table.Rows.Cast<DataRow>().Select(row => Map.Summary(row, database)));
            }

            return unconfigured;
        }

        /// <summary>
        /// Returns a list of virtual machine infrastructures summaries
        /// </summary>
        /// <param name="clusterId">The cluster to filter on</param>
        public List<InfrastructureSummary> GetInfrastructure(string clusterId = null)
        {
            var infrastructures = new List<InfrastructureSummary>();

            using (var db = database.GetContext(connectionStringDetails, true))
            {
                var query = database.GetQueryBuilder();

                query.QueryType = QueryType.Select;
                query.SelectAllColumns();
                query.SelectFromTable(Schema.InfrastructureSummary.TableName);

                // A null or empty clusterId adds no filter, so infrastructure records from every
                // cluster are returned.
                if (!string.IsNullOrEmpty(clusterId))
                {
                    query.AddWhere(Schema.InfrastructureSummary.ClusterId.Name, Comparison.Equals, clusterId);
                }
                // Sorting by cluster id and then by label keeps each cluster's records together
                // and orders them by label within the cluster.
                query.AddOrderBy(Schema.InfrastructureSummary.ClusterId.Name);
                query.AddOrderBy(Schema.InfrastructureSummary.Label.Name);

                var table = db.ExecuteQuery(query.BuildQuery(nameof(GetInfrastructure)));

                // Map.Infrastructure turns each row into one InfrastructureSummary, and the rows
                // keep the order set by the query.
                infrastructures.AddRange(table.Rows.Cast<DataRow>().Select(row => Map.Infrastructure(row, database)));
            }

            return infrastructures;
        }

        /// <summary>
        /// Returns the infrastructure record of a host together with all of its parent records, ordered by node type
        /// </summary>
        /// <param name="clusterHostIdentifier">A cluster and host id used to find a host record</param>
        public IEnumerable<InfrastructureSummary> GetVirtualMachineInfrastructure(ClusterHostIdentifier clusterHostIdentifier)
        {
            var infrastructures = new List<InfrastructureSummary>();

            using (var db = database.GetContext(connectionStringDetails, true))
            {
                var query = database.GetQueryBuilder();

                query.QueryType = QueryType.Select;
                query.SelectAllColumns();
                query.SelectFromTable(Schema.InfrastructureSummary.TableName);
                // The host record must match both the cluster id and the host id in the
                // identifier.
                query.AddWhere(Schema.InfrastructureSummary.ClusterId.Name, Comparison.Equals, clusterHostIdentifier.ClusterId);
                query.AddWhere(Schema.InfrastructureSummary.HostId.Name, Comparison.Equals, clusterHostIdentifier.HostId);

                var table = db.ExecuteQuery(query.BuildQuery(nameof(GetVirtualMachineInfrastructure)));

                infrastructures.AddRange(table.Rows.Cast<DataRow>().Select(row => Map.Infrastructure(row, database)));

                // The host lookup must find exactly one record. With no match or with duplicates,
                // the method logs a trace and throws before the parent walk begins.
                if (!infrastructures.Any())
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"ClusterId: {clusterHostIdentifier.ClusterId} and HostId: {clusterHostIdentifier.HostId} host record not found");
                    throw new Exception("ALTERR_STUB_CD_001_HOST_NOT_FOUND");
                }
                else if (infrastructures.Count > 1)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"ClusterId: {clusterHostIdentifier.ClusterId} and HostId: {clusterHostIdentifier.HostId} contains more than one host");
                    throw new Exception("ALTERR_STUB_CD_001_CANNOT_HAVE_MORE_THAN_ONE_HOST");
                }

                // The walk starts at the host record and climbs one level per pass until it
                // reaches a record whose ParentId is null or empty.
                var record = infrastructures.First();
                while (!string.IsNullOrEmpty(record.ParentId))
                {
                    // A new builder is taken for each parent query so that the host filters from
                    // the first query are not carried into the lookup by Id.
                    query = database.GetQueryBuilder();
                    query.QueryType = QueryType.Select;
                    query.SelectAllColumns();
                    query.SelectFromTable(Schema.InfrastructureSummary.TableName);
                    query.AddWhere(Schema.InfrastructureSummary.Id.Name, Comparison.Equals, record.ParentId);
                    table = db.ExecuteQuery(query.BuildQuery(nameof(GetVirtualMachineInfrastructure)));

                    List<InfrastructureSummary> result = new List<InfrastructureSummary>();
                    result.AddRange(table.Rows.Cast<DataRow>().Select(row => Map.Infrastructure(row, database)));

                    // Each parent id must resolve to exactly one record, with the same
                    // trace-and-throw rule as the host lookup.
                    if (!result.Any())
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"ParentId: {record.ParentId} record not found");
                        throw new Exception("ALTERR_STUB_CD_001_HOST_NOT_FOUND");
                    }
                    else if (result.Count > 1)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"There are multiple records for ParentId: {record.ParentId}");
                        throw new Exception("ALTERR_STUB_CD_001_CANNOT_HAVE_MORE_THAN_ONE_HOST");
                    }

                    // The rows are mapped a second time instead of reusing result. Because result
                    // was just checked to hold exactly one record, this adds exactly one parent.
                    infrastructures.AddRange(table.Rows.Cast<DataRow>().Select(row => Map.Infrastructure(row, database)));
                    // The parent that was just added becomes the current record. Example: host H
                    // has ParentId C, and C has an empty ParentId. The list grows to [H, C], one
                    // query runs inside the loop, and the walk stops at C.
                    record = infrastructures.Last();
                }

                // The final order comes from NodeType and not from the order of the walk; OrderBy
                // is stable, so records with equal NodeType keep their walk order.
                infrastructures = infrastructures.OrderBy(x => x.NodeType).ToList();
            }

            return infrastructures;
        }

        /// <summary>
        /// Counts the number of rows in the vm summary table, including or not entries for host servers that have been deleted
        /// by the user.
        /// </summary>
        /// <param name="includeRemovedHosts">If false, use a query that ignores entries that record virtual machines that are in a host server that
        /// has been marked removed (deleted) by the user.</param>
        /// <returns>The number of virtual machine summary table rows, according to the filtering rules</returns>
        public int CountAll(bool includeRemovedHosts = false)
        {
            // Stays 0 when the scalar result cannot be parsed as an int.
            int rowCountResult = 0;
            using (IDatabaseContext db = database.GetContext(connectionStringDetails, true))
            {
                IQueryBuilder query = database.GetQueryBuilder();

                query.QueryType = QueryType.Select;

                // SelectCount makes the query return a single value, so it is run with
                // ExecuteScalar rather than ExecuteQuery.
                query.SelectCount();
                query.SelectFromTable(VirtualMachineSummaryView.ViewName);
                if (!includeRemovedHosts)
                {
                    // Rows whose HostRemoved is NULL are matched by their own branch, because a
                    // NULL column fails a SQL not-equal test. The OR branch then keeps every row
                    // whose flag is anything other than 1.
                    var whereClause = new WhereClause(ConfiguredVirtualMachine.HostRemoved.Name, Comparison.Equals, null);
                    whereClause.AddClause(LogicOperator.Or, ConfiguredVirtualMachine.HostRemoved.Name, Comparison.NotEquals, 1);
                    query.AddWhere(whereClause);
                }

                // int.TryParse writes 0 to rowCountResult when the text does not parse, so a null
                // or non-numeric scalar yields a count of 0 instead of an exception.
                int.TryParse(db.ExecuteScalar(query.BuildQuery(nameof(CountAll))), out rowCountResult);
            }

            return rowCountResult;
        }

        /// <summary>
        /// Counts the total number of virtual machines in the database that pertain to a specific host
        /// </summary>
        /// <param name="hostId"> Host id</param>
        /// <returns>The number of virtual machine records are in the database associated to the specified host</returns>
        public int CountAll(string hostId)
        {
            int rowCountResult = 0;
            using (IDatabaseContext db = database.GetContext(connectionStringDetails, true))
            {
                IQueryBuilder query = database.GetQueryBuilder();

                query.QueryType = QueryType.Select;

                query.SelectCount();
                query.SelectFromTable(VirtualMachineSummaryView.ViewName);
                // This overload filters only on the host id and has no HostRemoved filter, so a
                // removed host's rows are still counted. The column name is taken from the
                // UnconfiguredVirtualMachine schema.
                query.AddWhere(UnconfiguredVirtualMachine.HostId.Name, Comparison.Equals, hostId);

                int.TryParse(db.ExecuteScalar(query.BuildQuery(nameof(CountAll))), out rowCountResult);
            }

            return rowCountResult;
        }
        #region Hook Script methods

        /// <summary>
        /// Changes the summaries in place; the dictionary keys are virtual machine ids and are sent
        /// to the config store in one GetSummaryRequirements call.
        /// </summary>
        private static void GetConfigData(Dictionary<string, VirtualMachineSummary> virtualMachineSummaries, IConfigUow configs)
        {
            // joins with config db
            IEnumerable<SummaryRequirements> vmRequirements = configs.VirtualMachines.GetSummaryRequirements(virtualMachineSummaries.Keys);
            foreach (SummaryRequirements vm in vmRequirements)
            {
                // A requirement is skipped if its VirtualMachineId is not a key in the dictionary
                // or if that key maps to null.
                if (virtualMachineSummaries.TryGetValue(vm.VirtualMachineId, out VirtualMachineSummary summary) && summary != null)
                {
                    summary.LicenseId = vm.LicenseId;

                    // A new BackupSettingsSummary replaces any existing one. Every field is copied
                    // directly except the CMC template status, which is converted through
                    // VirtualMachineSummary.ToCmcConfigurationTemplateStatus.
                    summary.BackupSettingsSummary = new BackupSettingsSummary
                    {
                        BackupIsos = vm.VirtualMachineBackupSettings.BackupIsos,
                        FailOnIsos = vm.VirtualMachineBackupSettings.FailOnIsos,
                        RetentionDays = vm.VirtualMachineBackupSettings.RetentionDays,
                        ReverseDelta = vm.VirtualMachineBackupSettings.ReverseDelta,
                        ReverseDeltaResetCount = vm.VirtualMachineBackupSettings.ReverseDeltaResetCount,
                        SecondaryRetentionDays = vm.VirtualMachineBackupSettings.SecondaryRetentionDays,
                        SecondaryRetentionIsImmutable = vm.VirtualMachineBackupSettings.SecondaryRetentionIsImmutable,
                        SkipVss = vm.VirtualMachineBackupSettings.SkipVss,
                        TruncateLogs = vm.VirtualMachineBackupSettings.TruncateLogs,
                        VssAgentStatus = vm.VirtualMachineBackupSettings.VssAgentStatus,
                        UseCompression = vm.VirtualMachineBackupSettings.UseCompression,
                        UseEncryption = vm.VirtualMachineBackupSettings.UseEncryption,
                        CbtEnabled = vm.VirtualMachineBackupSettings.CbtEnabled,
                        AutoEnableCbt = vm.VirtualMachineBackupSettings.AutoEnableCbt,
                        ExcludedVirtualDiskList = vm.VirtualMachineBackupSettings.ExcludedVirtualDiskList,
                        BackupVersionFormat = vm.VirtualMachineBackupSettings.BackupVersionFormat,
                        DedupEnabled = vm.VirtualMachineBackupSettings.DedupEnabled,
                        CmcConfigurationTemplateStatus = VirtualMachineSummary.ToCmcConfigurationTemplateStatus(vm.VirtualMachineBackupSettings.CmcConfigurationTemplateStatus),
                        CmcConfigurationTemplateVersionGuid = vm.VirtualMachineBackupSettings.CmcConfigurationTemplateVersionGuid,
                        LastAttemptedTemplateAssignmentDate = vm.VirtualMachineBackupSettings.LastAttemptedTemplateAssignmentDate,
                        DataVerificationEnabled = vm.VirtualMachineBackupSettings.DataVerificationEnabled,
                        CdpEnabled = vm.VirtualMachineBackupSettings.CdpEnabled,
                        CdpFrequency = vm.VirtualMachineBackupSettings.CdpFrequency,
                        CdpAppConsistency = vm.VirtualMachineBackupSettings.CdpAppConsistency,
                        ReplicationEnabled = vm.VirtualMachineBackupSettings.ReplicationEnabled,
                        ReplicationActive = vm.VirtualMachineBackupSettings.ReplicationActive,
                        ReplicationTargetHostId = vm.VirtualMachineBackupSettings.ReplicationTargetHostId,
                        GfsArchivalPolicy = vm.VirtualMachineBackupSettings.GfsArchivalPolicy,
                        GfsArchiveWeekly = vm.VirtualMachineBackupSettings.GfsArchiveWeekly,
                        GfsArchiveMonthly = vm.VirtualMachineBackupSettings.GfsArchiveMonthly,
                        GfsArchiveYearly = vm.VirtualMachineBackupSettings.GfsArchiveYearly
                    };
                    // The cast converts between the two enum types by numeric value, so a value
                    // means the right operating system only if both enums use the same numbers.
                    summary.HostOperatingSystem = (Lannoto.Contracts.Data.HostManagement.HostOperatingSystemType)vm.HostOperatingSystem;

                    // Backup locations summary
                    summary.BackupLocationsSummary.PrimaryBackupLocationPoolId = vm.PrimaryBackupLocationPoolId;
                    // Location and schedule fields are written into the existing
                    // BackupLocationsSummary and BackupScheduleSummary objects, so those objects
                    // must already exist on the summary.
                    summary.BackupLocationsSummary.SecondaryBackupLocationPoolIds = vm.SecondaryBackupLocationPoolIds;

                    // Backup schedule summary
                    summary.BackupScheduleSummary.BackupScheduleIds = vm.BackupScheduleIds;
                }
            }
        }

        /// <summary>
        /// Gets information related to backup which are used in the Get Protected VM Jobs update.
        /// </summary>
        public List<VirtualMachineSummaryBackup> GetBackupInformation(List<string> jobIds)
        {
            var summaryList = new List<VirtualMachineSummaryBackup>();

            using (IDatabaseContext db = database.GetContext(connectionStringDetails, true))
            {
                IQueryBuilder query = database.GetQueryBuilder();

                query.QueryType = QueryType.Select;

                // Only the backup-result columns are selected, and Map.SummaryJobCompletedBackup
                // reads its values from exactly these columns.
                var columns = new[]
                {
                    ConfiguredVirtualMachine.LastBackupTime.Name,
                    ConfiguredVirtualMachine.LastAttemptedBackupTime.Name,
                    ConfiguredVirtualMachine.ClusterId.Name,
                    ConfiguredVirtualMachine.HostId.Name,
                    ConfiguredVirtualMachine.VirtualMachineId.Name,
                    ConfiguredVirtualMachine.VirtualMachineSystemId.Name,
                    ConfiguredVirtualMachine.LastBackupJobId.Name,
                    ConfiguredVirtualMachine.LastBackupResult.Name,
                    ConfiguredVirtualMachine.LastBackupHasWarnings.Name,
                    ConfiguredVirtualMachine.LastBackupTotalVmSourceSize.Name,
                    ConfiguredVirtualMachine.LastBackupTotalLatestSize.Name,
                    ConfiguredVirtualMachine.TotalBackupSize.Name,
                    ConfiguredVirtualMachine.LastBackupOriginalTransferSize.Name,
                    ConfiguredVirtualMachine.LastBackupProcessedTransferSize.Name,
                    ConfiguredVirtualMachine.LastBackupDuration.Name,
                    ConfiguredVirtualMachine.LastBackupIsInterim.Name,
                    ConfiguredVirtualMachine.LastAttemptedBackupOriginalTransferSize.Name,
                    ConfiguredVirtualMachine.LastAttemptedBackupProcessedTransferSize.Name,
                    ConfiguredVirtualMachine.LastAttemptedBackupDuration.Name,
                    ConfiguredVirtualMachine.LastAttemptedBackupTotalVmSourceSize.Name,
                    ConfiguredVirtualMachine.LastAttemptedBackupTotalLatestSize.Name,
                };

                query.SelectColumns(columns);
                query.SelectFromTable(ConfiguredVirtualMachine.TableName);

                // The job ids become one quoted, comma-separated string for the IN comparison. A
                // null id becomes an empty string and each quote is doubled; for example, ids a
                // and o'b produce 'a','o''b'. An empty jobIds list produces an empty value string.
                query.AddWhere(
                    ConfiguredVirtualMachine.LastBackupJobId.Name,
                    Comparison.In,
                    string.Join(",", jobIds.Select(s => "'" + (s ?? string.Empty).Replace("'", "''") + "'")));

                DataTable table = db.ExecuteQuery(query.BuildQuery(nameof(GetBackupInformation)));

                summaryList.AddRange(table.Rows.Cast<DataRow>().Select(row => Map.SummaryJobCompletedBackup(row, database)));
            }

            return summaryList;
        }
        #endregion

        /// <summary>
        /// Gets the offsite backup locations pool ids corresponding to a specific virtual machine
        /// </summary>
        /// <param name="virtualMachineDbId">virtual machine database id</param>
        public OffsiteBackupLocationsPoolId GetOffsiteBackupLocationsPoolId(string virtualMachineDbId)
        {
            using (IDatabaseContext db = database.GetContext(connectionStringDetails, true))
            {
                IQueryBuilder query = database.GetQueryBuilder();
                query.QueryType = QueryType.Select;
                query.SelectFromTable(ConfiguredVirtualMachine.TableName);

                // The selected columns use FullName while the filter below uses Name, so the
                // select list carries the fuller column reference.
                query.SelectColumns(
                    ConfiguredVirtualMachine.FirstOffsiteBackupLocationPoolId.FullName,
                    ConfiguredVirtualMachine.SecondOffsiteBackupLocationPoolId.FullName,
                    ConfiguredVirtualMachine.VirtualMachineId.FullName);

                query.AddWhere(
                    field: ConfiguredVirtualMachine.VirtualMachineId.Name,
                    @operator: Comparison.Equals,
                    compareValue: virtualMachineDbId
                );

                // The result DataTable is disposed by the using block after the single row has
                // been mapped.
                using (var offsiteBackupLocationPoolIds = db.ExecuteQuery(query.BuildQuery(nameof(GetOffsiteBackupLocationsPoolId))))
                {
                    // Exactly one row must exist for the id. Zero rows and more than one row each
                    // throw with the id in the message.
                    if (offsiteBackupLocationPoolIds.Rows.Count == 0)
                    {
                        throw new Exception("No virtual machine summary information was found for virtualMachineDbId '" + virtualMachineDbId + "'");
                    }

                    if (offsiteBackupLocationPoolIds.Rows.Count > 1)
                    {
                        throw new Exception("The virtual machine summary table has unexpectedly one or more records for virtualMachineDbId '" + virtualMachineDbId + "'");
                    }

                    // Row 0 is the only row, because the two checks above exclude every other
                    // count.
                    return Map.GetVirtualMachineSummaryOffsiteBackupLocationsPoolId(offsiteBackupLocationPoolIds.Rows[0], database);
                }
            }
        }

        /// <summary>
        /// Determine the corresponding offsite backup location number by its virtualMachineDbId and backupLocationPoolId
        /// </summary>
        /// <param name="virtualMachineDbId">virtual machine database ids</param>
        /// <param name="backupLocationPoolId">backup location pool Id</param>
        /// <returns>the backup location number </returns>
        private OffsiteBackupLocationNumber DetermineOffsiteBackupLocationNumber(string virtualMachineDbId, string backupLocationPoolId)
        {
            // Rejects a null or empty argument before any database call, so the query below always
            // runs with a real id.
            if (string.IsNullOrEmpty(virtualMachineDbId) || string.IsNullOrEmpty(backupLocationPoolId))
            {
                throw new ArgumentNullException("Either the virtualMachineDbId or backupLocationPoolId were null or empty");
            }

            OffsiteBackupLocationNumber result;
            // This is one database round trip, and it throws if the virtual machine has no row or
            // has duplicate rows.
            var offsiteBackupLocationPoolIds = GetOffsiteBackupLocationsPoolId(virtualMachineDbId);

            // The single & evaluates both operands. The comparison ignores case, and string.Equals
            // returns false for a null argument, so an unset pool id never matches. The first pool
            // is checked before the second, so if both hold the same id the result is First.
            if (!string.IsNullOrEmpty(offsiteBackupLocationPoolIds.FirstOffsiteBackupLocationPoolId)
                & backupLocationPoolId.Equals(offsiteBackupLocationPoolIds.FirstOffsiteBackupLocationPoolId, StringComparison.OrdinalIgnoreCase))
            {
                result = OffsiteBackupLocationNumber.First;
            }
            else if (!string.IsNullOrEmpty(offsiteBackupLocationPoolIds.SecondOffsiteBackupLocationPoolId)
                    & backupLocationPoolId.Equals(offsiteBackupLocationPoolIds.SecondOffsiteBackupLocationPoolId, StringComparison.OrdinalIgnoreCase))
            {
                result = OffsiteBackupLocationNumber.Second;
            }
            else
            {
                // A pool id that matches neither configured offsite pool throws instead of
                // returning a default number.
                throw new Exception("The supplied backupLocationPoolId '" + backupLocationPoolId + "' does not pertain to any of the currently configured backup location pool Ids for virtualMachineDbId '" + virtualMachineDbId + "'");
            }

            return result;
        }
    }
}
