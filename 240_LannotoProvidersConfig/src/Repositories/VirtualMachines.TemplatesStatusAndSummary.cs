/*
 * Runs update and select statements against the virtual machine, backup setting, host and schedule
 * subscriber tables for the virtual machines repository. Each query method gets a fresh query
 * builder from the shared database object. It sets the query type, table, updates and where
 * clauses, builds the SQL text, and executes it through a command created from the repository
 * context. Lists of ids become one quoted, comma-joined literal for IN clauses, with single quotes
 * doubled. The bulk updates that check affected rows throw an exception carrying an error code
 * when the count differs from the number of ids given. The read methods build model objects from
 * joined rows through the shared mapping helpers.
 */
namespace Lannoto.Providers.Config.Repositories
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;
    using System.Linq;

    using Lannoto.Common.Tracing;
    using Lannoto.Common.Tracing.Sources;
    using Lannoto.Contracts.Data.Database;
    using Lannoto.Contracts.Data.Database.Clauses;
    using Lannoto.Contracts.Data.Database.Enums;
    using Lannoto.Contracts.Interfaces.Config.Repositories;
    using Lannoto.Contracts.Interfaces.Database;
    using Lannoto.Providers.Config.Helpers;
    using Lannoto.Vmb.SharedContracts.Data;
    using Lannoto.Vmb.SharedContracts.Data.Config;
    using VssAgentStatus = Lannoto.Vmb.SharedContracts.Data.Config.VssAgentStatus;
    using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
    using Lannoto.Vmb.SharedContracts.Data.HostManagement;

    using Contracts.Data.Config;

    using VirtualMachine = Lannoto.Providers.Config.Helpers.Schema.VirtualMachine;

    /// <summary>
    /// The Virtual Machines Repository.
    /// </summary>
    public partial class VirtualMachines : Repository<VirtualMachineBase>, IVirtualMachines, IVirtualMachinesRead
    {
        /// <summary>
        /// Sets the template backup status to not applied across multiple VMs
        /// </summary>
        /// <param name="backupSettingIds">
        /// The backup Setting Ids
        /// </param>
        /// <exception cref="Exception">
        /// Query failed
        /// </exception>
        public void SetTemplateStatusToOverriddenByManualProductChanges(List<string> backupSettingIds)
        {
            // Marks many backup settings at once, and fails loudly if any requested row was not
            // changed. Only rows that already carry a template version GUID qualify, so ids
            // cleared by ResetAllVirtualMachineTemplates are never counted as updated.
            IQueryBuilder queryBuilder = this.database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.VirtualMachineBackupSetting.TableName);
            // The enum is stored as its integer value, because the column holds an int rather than
            // the enum name.
            queryBuilder.Updates = new Dictionary<string, object>
                                       {
                                           {
                                               Schema.VirtualMachineBackupSetting.CmcConfigurationTemplateStatus.Name,
                                               (int)TemplateAppliedStatus.OverriddenByManualProductChanges
                                           }
                                       };
            // Each id is quoted and its single quotes are doubled before joining, so the ids
            // become literal text inside the IN list. For example, ids "a" and "b'c" become
            // 'a','b''c'.
            queryBuilder.AddWhere(Schema.VirtualMachineBackupSetting.VmDatabaseId.Name, Comparison.In, string.Join(",", backupSettingIds.Select(x => $"'{x.ToString(CultureInfo.InvariantCulture).Replace("'", "''")}'").ToArray()));
            // Rows whose template version GUID is null are excluded. If any id in the list has no
            // GUID, fewer rows are affected than ids were given, and the method throws below.
            queryBuilder.AddWhere(Schema.VirtualMachineBackupSetting.CmcConfigurationTemplateVersionGuid.Name, Comparison.NotEquals, null);
            var query = queryBuilder.BuildQuery(nameof(SetTemplateStatusToOverriddenByManualProductChanges));
            bool allUpdated;
            using (IDbCommand cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = query;
                var recordsAffected = cmd.ExecuteNonQuery();
                // The check is a strict equality between affected rows and the list length. A
                // duplicate id in the list counts twice but updates one row, so two copies of one
                // id give 1 against 2 and fail.
                allUpdated = recordsAffected == backupSettingIds.Count;
            }

            if (allUpdated)
            {
                this.Context.Tracer.Debug("Template Applied Status set to OverriddenByManualProductChanges", this, nameof(this.SetTemplateStatusToOverriddenByManualProductChanges));
                return;
            }

            // The trace is written before the throw, so the failure is logged even if the caller
            // swallows the exception.
            this.Context.Tracer.Debug("Template Applied Status could not be set to OverriddenByManualProductChanges - Command Failed", this, nameof(this.SetTemplateStatusToOverriddenByManualProductChanges));
            // Callers only receive an error code in the message, with no details about which ids
            // failed.
            throw new Exception($"ALTERR_CONFIGREPOS_110");
        }

        /// <summary>
        /// Resets the template status for all Virtual Machines
        /// </summary>
        public void ResetAllVirtualMachineTemplates()
        {
            // Clears template state on the whole backup setting table, because no where clause is
            // added.
            IQueryBuilder queryBuilder = this.database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.VirtualMachineBackupSetting.TableName);
            // Setting the version GUID to null takes every row out of the set that
            // SetTemplateStatusToOverriddenByManualProductChanges can match, until a template is
            // applied again.
            queryBuilder.Updates = new Dictionary<string, object>
                                       {
                                           {
                                               Schema.VirtualMachineBackupSetting.CmcConfigurationTemplateStatus.Name,
                                               (int)TemplateAppliedStatus.Unknown
                                           },
                                           { Schema.VirtualMachineBackupSetting.CmcConfigurationTemplateVersionGuid.Name, null }
                                       };

            var query = queryBuilder.BuildQuery(nameof(this.ResetAllVirtualMachineTemplates));
            using IDbCommand cmd = this.Context.CreateCommand();
            cmd.CommandText = query;
            // The affected-row count is ignored, so an empty table is not treated as an error.
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Update the virtual machine agent status
        /// </summary>
        /// <param name="virtualMachineDatabaseId">
        /// Virtual machine database id
        /// </param>
        /// <param name="vssAgentStatus">
        /// vss agent status
        /// </param>
        /// <exception cref="Exception">
        /// Query failed
        /// </exception>
        public void UpdateVirtualMachineAgentStatus(string virtualMachineDatabaseId, VssAgentStatus vssAgentStatus)
        {
            // Updates the VSS agent status column for a single backup setting, matched by its VM
            // database id.
            IQueryBuilder queryBuilder = this.database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.VirtualMachineBackupSetting.TableName);
            // The status enum is written as its integer value; the same integer appears in the
            // trace and in the error text below.
            queryBuilder.Updates = new Dictionary<string, object>
                                       {
                                           {
                                               Schema.VirtualMachineBackupSetting.VssAgentStatus.Name,
                                               (int)vssAgentStatus
                                           }
                                       };
            queryBuilder.AddWhere(Schema.VirtualMachineBackupSetting.VmDatabaseId.Name, Comparison.Equals, virtualMachineDatabaseId);
            bool updated;
            var query = queryBuilder.BuildQuery(nameof(this.UpdateVirtualMachineAgentStatus));
            using (IDbCommand cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = query;
                updated = int.TryParse(cmd.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out _);
            }

            if (updated)
            {
                this.Context.Tracer.Debug($"The virtual machine agent status of: {virtualMachineDatabaseId} has been updated to: {(int)vssAgentStatus}", this, nameof(this.UpdateVirtualMachineAgentStatus));
                return;
            }

            this.Context.Tracer.Debug($"Failed to update the virtual machine agent status of: {virtualMachineDatabaseId} to: {(int)vssAgentStatus} - Command Failed", this, nameof(this.UpdateVirtualMachineAgentStatus));
            // The error code is followed by the id and the status integer, separated by the |^|
            // marker, so the consumer of the message can split out the values.
            throw new Exception($"ALTERR_CONFIGREPOS_096|^|{virtualMachineDatabaseId}|^|{(int)vssAgentStatus}");
        }

        /// <summary>
        /// Updates the Application consistent setting for multiple virtual machines
        /// </summary>
        /// <param name="virtualMachineDatabaseIds">
        /// Virtual Machine Database Ids
        /// </param>
        /// <param name="enabled">
        /// Is the setting enabled?
        /// </param>
        /// <exception cref="Exception">
        /// Query failed
        /// </exception>
        public void UpdateApplicationConsistent(List<string> virtualMachineDatabaseIds, bool enabled)
        {
            // The IN literal is built before the empty check, so the same text can be reused in
            // the trace and error messages. For ids "x" and "y" it reads 'x', 'y'.
            var parameterValue = string.Join(", ", virtualMachineDatabaseIds.Select(i => $"'{i.ToString().Replace("'", "''")}'").ToArray());
            // An empty list returns without building or running a query and without logging, so no
            // exception is raised for it.
            if (!virtualMachineDatabaseIds.Any())
            {
                return;
            }

            IQueryBuilder queryBuilder = this.database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.VirtualMachineBackupSetting.TableName);
            // The column stores the inverse of the argument: enabling application consistency
            // writes SkipVss = false, and disabling it writes true.
            queryBuilder.Updates = new Dictionary<string, object>
                                       {
                                           {
                                               Schema.VirtualMachineBackupSetting.SkipVss.Name,
                                               !enabled
                                           }
                                       };
            queryBuilder.AddWhere(Schema.VirtualMachineBackupSetting.VmDatabaseId.Name, Comparison.In, parameterValue);
            var query = queryBuilder.BuildQuery(nameof(this.UpdateApplicationConsistent));
            bool allUpdated;
            using (IDbCommand cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = query;
                var recordsAffected = cmd.ExecuteNonQuery();
                // As in the template status update, success requires the affected rows to equal
                // the list length exactly. Unknown or duplicated ids lead to the exception below.
                allUpdated = recordsAffected == virtualMachineDatabaseIds.Count;
            }

            if (allUpdated)
            {
                this.Context.Tracer.Debug($"The virtual machine Skip VSS setting of: {parameterValue} has been updated to: {!enabled}", this, nameof(this.UpdateApplicationConsistent));
                return;
            }

            this.Context.Tracer.Debug($"Failed to update the virtual machine Skip VSS setting of: {parameterValue} to: {!enabled} - Command Failed", this, nameof(this.UpdateApplicationConsistent));
            // The message carries the joined id literal and the stored SkipVss value, not the
            // enabled flag that was passed in.
            throw new Exception($"ALTERR_CONFIGREPOS_099|^|{parameterValue}|^|{!enabled}");
        }

        /// <summary>
        /// Sets the HOST_ID value of the virtual_machine table.
        /// </summary>
        /// <param name="virtualMachineDbId">
        /// Virtual Machine Id
        /// </param>
        /// <param name="hostId">
        /// Host Instance Id
        /// </param>
        public void SetHostId(string virtualMachineDbId, string hostId)
        {
            // Writes the host foreign key on the virtual machine table rather than on the backup
            // setting table.
            IQueryBuilder queryBuilder = this.database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.VirtualMachine.TableName);
            // The updates dictionary comes from MapHostIdValues, which maps only the host foreign
            // key column to the given value.
            queryBuilder.Updates = this.MapHostIdValues(hostId);
            queryBuilder.AddWhere(Schema.VirtualMachine.VirtualMachineDbId.Name, Comparison.Equals, virtualMachineDbId);
            var query = queryBuilder.BuildQuery($"{nameof(this.SetHostId)}");
            using (IDbCommand cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = query;
                // The affected-row count is not checked, so an unknown VM id completes silently.
                cmd.ExecuteNonQuery();
            }

            // The trace is written unconditionally after the command runs, whether or not a row
            // matched.
            this.Context.Tracer.Debug($"Host ID for Virtual Machine ID: {virtualMachineDbId} has been set to {hostId}", this, nameof(this.SetHostId));
        }

        /// <summary>
        /// Get a count of Virtual Machines with an enabled CDP.
        /// </summary>
        /// <returns>
        /// The <see cref="int"/>.
        /// </returns>
        public int GetVirtualMachineWithCdpCount()
        {
            IQueryBuilder queryBuilder = this.database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            // A COUNT select on backup settings filtered by the CDP flag, returning one scalar
            // value.
            queryBuilder.SelectCount();
            queryBuilder.SelectFromTable(Schema.VirtualMachineBackupSetting.TableName);
            queryBuilder.AddWhere(Schema.VirtualMachineBackupSetting.CdpEnabled.Name, Comparison.Equals, true);

            var query = queryBuilder.BuildQuery($"{nameof(this.GetVirtualMachineWithCdpCount)}");
            using IDbCommand cmd = this.Context.CreateCommand();
            cmd.CommandText = query;
            // Convert.ToInt32 turns whatever numeric type the provider returns for the count into
            // an int.
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Map the parameter hostId into a dictionary
        /// </summary>
        /// <param name="hostId">
        /// Host Instance Id
        /// </param>
        /// <returns>
        /// The <see cref="Dictionary"/>.
        /// </returns>
        private Dictionary<string, object> MapHostIdValues(string hostId)
        {
            // Builds a new single-entry dictionary on each call, so the caller may assign it
            // directly to a builder's Updates.
            return new Dictionary<string, object>
                       {
                           { Schema.VirtualMachine.HostFk.Name, hostId }
                       };
        }

        /// <summary>
        /// The get encryption key override.
        /// </summary>
        /// <param name="virtualMachineDbId">
        /// The virtual machine db id.
        /// </param>
        /// <returns>The encoded encryption key override.</returns>
        private string GetEncryptionKeyOverrideProtected(string virtualMachineDbId)
        {
            // Reads the stored encryption key override for one VM, in its encoded form, without
            // decoding it.
            IQueryBuilder queryBuilder = this.database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectColumn(Schema.VirtualMachine.EncryptionKeyOverride.Name);
            queryBuilder.SelectFromTable(Schema.VirtualMachine.TableName);
            queryBuilder.AddWhere(Schema.VirtualMachine.VirtualMachineDbId.Name, Comparison.Equals, virtualMachineDbId);

            var query = queryBuilder.BuildQuery($"{nameof(this.GetEncryptionKeyOverrideProtected)}");
            string encodedEncryptionKeyOverride;

            using (IDbCommand cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = query;
                // ExecuteScalar returns null when no row matches, so calling ToString on it throws
                // a NullReferenceException for an unknown VM id.
                encodedEncryptionKeyOverride = cmd.ExecuteScalar().ToString();
            }

            return encodedEncryptionKeyOverride;
        }

        /// <summary>
        /// Gets summary requirements related to a <see cref="BackupSetting"/> model.
        /// </summary>
        /// <param name="virtualMachineDbIds">The VmDatabaseIds of the needed settings.</param>
        /// <returns>List of Backup Schedule Requirements.</returns>
        public List<SummaryRequirements> GetSummaryRequirements(IEnumerable<string> virtualMachineDbIds)
        {
            // Keyed by VM database id. It collects one SummaryRequirements per VM from the first
            // query, then adds schedule ids to those entries from the second query.
            var backupCountsByVirtualMachine = new Dictionary<string, SummaryRequirements>();
            // Null ids pass through the null-conditional call and become an empty quoted literal
            // ''. The same IN text is used by both queries below.
            var parsedVirtualMachineDbId = string.Join(", ", virtualMachineDbIds.Select(i => $"'{i?.Replace("'", "''")}'").ToArray());
            // All offsite location pool links are loaded once, up front, and filtered in memory
            // for each row. This avoids a query per VM.
            var vmPools = RepositoryProvider.GetRepository<IVirtualMachineOffsiteLocationPools>().Get();

            // Virtual Machines and Backup Setting
            IQueryBuilder queryBuilder = this.database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.VirtualMachine.TableName);
            // The inner join keeps only VMs that have a backup setting row. The left join on host
            // keeps VMs whose host is missing, with null host columns.
            queryBuilder.AddJoin(JoinType.InnerJoin, Schema.VirtualMachineBackupSetting.TableName, Schema.VirtualMachineBackupSetting.VmDatabaseId.Name, Comparison.Equals, Schema.VirtualMachine.TableName, Schema.VirtualMachine.VirtualMachineDbId.Name, ComparisonMode.SqliteDefault);
            queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Host.TableName, Schema.Host.HostId.Name, Comparison.Equals, Schema.VirtualMachine.TableName, Schema.VirtualMachine.HostFk.Name, ComparisonMode.SqliteDefault);
            // With no ids given, the filter is skipped and every VM with a backup setting is
            // summarised.
            if (virtualMachineDbIds.Any())
            {
                queryBuilder.AddWhere(Schema.VirtualMachine.VirtualMachineDbId.Name, Comparison.In, parsedVirtualMachineDbId);
            }

            var query = queryBuilder.BuildQuery($"{nameof(this.GetSummaryRequirements)}");
            using (IDbCommand cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = query;
                using (IDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string virtualMachineDbId = this.database.ParseDataRowMember<string>(reader[Schema.VirtualMachine.VirtualMachineDbId.Name]);

                        // Pool links are matched to the VM case-insensitively. A VM with no links
                        // gets an empty list rather than null.
                        var allLocationPoolIds = vmPools.Where(vmPool => vmPool.VirtualMachineId.Equals(virtualMachineDbId, StringComparison.OrdinalIgnoreCase)).Select(vmPool => vmPool.BackupLocationPoolId).ToList();

                        var tempBackupRequirement = new SummaryRequirements()
                                                        {
                                                            VirtualMachineId = this.database.ParseDataRowMember<string>(reader[Schema.VirtualMachine.VirtualMachineDbId.Name]),
                                                            PrimaryBackupLocationPoolId = this.database.ParseDataRowMember<string>(reader[Schema.VirtualMachine.PrimaryBackupLocationPoolFk.Name]),
                                                            SecondaryBackupLocationPoolIds = allLocationPoolIds,
                                                            LicenseId = this.database.ParseDataRowMember<string>(reader[Schema.VirtualMachine.LicenseKeyFk.Name])
                                                        };

                        // A throwaway VM model is created so that MapBackupSetting can fill its
                        // backup settings from the same row. Only those settings are kept in the
                        // summary.
                        var tempVirtualMachine = new Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine
                                                     {
                                                         ID = this.database.ParseDataRowMember<string>(reader[Schema.VirtualMachine.VirtualMachineDbId.Name]),
                                                         BackupSettings = { ID = this.database.ParseDataRowMember<string>(reader[Schema.VirtualMachine.VirtualMachineDbId.Name]) }
                                                     };

                        // The helper is given the reader positioned on the current joined row, and
                        // fills tempVirtualMachine.BackupSettings from it.
                        this.MapBackupSetting(reader, tempVirtualMachine);
                        // A null host operating system, for example when the left join found no
                        // host, defaults to WindowsGeneric. Otherwise the stored integer is cast
                        // to the enum.
                        tempBackupRequirement.HostOperatingSystem = reader[Schema.Host.HostOperatingSystem.Name] == DBNull.Value ? HostOperatingSystemType.WindowsGeneric : (HostOperatingSystemType)this.database.ParseDataRowMember<int>(reader[Schema.Host.HostOperatingSystem.Name]);

                        // This compares enum values by order. Every operating system type up to
                        // and including Linux has CDP and both replication flags forced off in the
                        // summary, whatever the database holds.
                        if (tempBackupRequirement.HostOperatingSystem <= HostOperatingSystemType.Linux)
                        {
                            tempVirtualMachine.BackupSettings.CdpEnabled = false;
                            tempVirtualMachine.BackupSettings.ReplicationActive = false;
                            tempVirtualMachine.BackupSettings.ReplicationEnabled = false;
                        }

                        tempBackupRequirement.VirtualMachineBackupSettings = tempVirtualMachine.BackupSettings;
                        // Dictionary.Add throws on a repeated key. Two joined rows for the same
                        // VM, such as two backup setting rows, would make this method fail.
                        backupCountsByVirtualMachine.Add(tempBackupRequirement.VirtualMachineId, tempBackupRequirement);
                    }
                }
            }

            // The schedule query runs only when at least one VM was found, so an empty result
            // skips the second round trip.
            if (backupCountsByVirtualMachine.Count > 0)
            {
                // Schedule Subscriber
                var columnNames = new[]
                                      {
                                          Schema.ScheduleSubscriber.BackupScheduleFk.Name,
                                          Schema.ScheduleSubscriber.VmFk.Name
                                      };

                queryBuilder = this.database.GetQueryBuilder();
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectColumns(columnNames);
                queryBuilder.SelectFromTable(Schema.ScheduleSubscriber.TableName);

                queryBuilder.AddJoin(
                    JoinType.LeftJoin,
                    Schema.BackupSchedule.TableName,
                    Schema.BackupSchedule.BackupScheduleId.Name,
                    Comparison.Equals,
                    Schema.ScheduleSubscriber.TableName,
                    Schema.ScheduleSubscriber.BackupScheduleFk.Name,
                    ComparisonMode.SqliteDefault);

                // Schedules whose primary or secondary sub-operation type equals 1 are left out of
                // the schedule ids collected here.
                queryBuilder.AddWhere(Schema.BackupSchedule.PrimaryJobSubOperationType.Name, Comparison.NotEquals, 1);
                queryBuilder.AddWhere(Schema.BackupSchedule.SecondaryJobSubOperationType.Name, Comparison.NotEquals, 1);

                // The subscriber query is narrowed by the same IN literal as the first query. With
                // no ids given, it reads every subscriber row.
                if (virtualMachineDbIds.Any())
                {
                    queryBuilder.AddWhere(Schema.ScheduleSubscriber.VmFk.Name, Comparison.In, parsedVirtualMachineDbId);
                }

                query = queryBuilder.BuildQuery($"{nameof(this.GetSummaryRequirements)}");
                using (IDbCommand cmdb = this.Context.CreateCommand())
                {
                    cmdb.CommandText = query;
                    using (IDataReader reader = cmdb.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string tempVmFk = this.database.ParseDataRowMember<string>(reader[Schema.ScheduleSubscriber.VmFk.Name]);
                            string tempScheduleFk = this.database.ParseDataRowMember<string>(reader[Schema.ScheduleSubscriber.BackupScheduleFk.Name]);

                            // Subscriber rows are matched to the summaries by the VM foreign key
                            // text. The lookup uses the dictionary's default case-sensitive
                            // comparer, unlike the pool matching above.
                            if (backupCountsByVirtualMachine.ContainsKey(tempVmFk))
                            {
                                backupCountsByVirtualMachine[tempVmFk].BackupScheduleIds.Add(tempScheduleFk);
                            }
                            else
                            {
                                // A subscriber pointing at a VM not returned by the first query is
                                // logged and skipped rather than treated as an error.
                                Tracer.Warn($"Vm Id: {tempVmFk} no longer in DB but still in Schedule", this, nameof(this.GetSummaryRequirements));
                            }
                        }
                    }
                }
            }

            // The result order is the dictionary's enumeration order, not a sorted order.
            return backupCountsByVirtualMachine.Values.ToList();
        }

        /// <summary>
        /// Updates the CDP enabled setting of virtual machines by Bulk
        /// </summary>
        /// <param name="cdpEnabled">
        /// cdpEnabled status.
        /// </param>
        /// <param name="backupSettingIds">
        /// virtual machine id's to be affected,
        /// </param>
        public void UpdateCdpEnabledByHostType(bool cdpEnabled, List<string> backupSettingIds)
        {
            // Sets the CDP flag on every backup setting whose VM id is in the list, in one
            // statement.
            IQueryBuilder queryBuilder = this.database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.VirtualMachineBackupSetting.TableName);
            queryBuilder.Updates = new Dictionary<string, object>
                                       {
                                           {
                                               Schema.VirtualMachineBackupSetting.CdpEnabled.Name,
                                               cdpEnabled
                                           }
                                       };
            // Null ids turn into '' through the null-conditional call, and single quotes are
            // doubled. For example, "a" and null give 'a',''.
            queryBuilder.AddWhere(Schema.VirtualMachineBackupSetting.VmDatabaseId.Name, Comparison.In, string.Join(",", backupSettingIds.Select(s => $"'{s?.Replace("'", "''")}'").ToArray()));

            var query = queryBuilder.BuildQuery($"{nameof(this.UpdateCdpEnabledByHostType)}");
            using (IDbCommand cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = query;
                // There is no affected-row check or trace here, unlike the other bulk updates, so
                // unmatched ids are not reported.
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Return a list of Virtual Machine (including backup settings) for a certain host type
        /// </summary>
        /// <param name="hostType"> The host type </param>
        /// <param name="includeRemovedHosts">
        /// Included virtual machine that are linked to hosts that have been removed
        /// </param>
        /// <returns>
        /// The list of virtual machines <see cref="List"/>.
        /// </returns>
        public List<Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine> GetByHostType(HostType hostType, bool includeRemovedHosts = false)
        {
            // Builds full VM models, including backup settings, for every VM whose host has the
            // requested host type.
            List<Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine> virtualMachinesToBeReturned = new List<Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine>();

            IQueryBuilder queryBuilder = this.database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.VirtualMachine.TableName);
            queryBuilder.AddJoin(JoinType.InnerJoin, Schema.VirtualMachineBackupSetting.TableName, Schema.VirtualMachineBackupSetting.VmDatabaseId.Name, Comparison.Equals, Schema.VirtualMachine.TableName, Schema.VirtualMachine.VirtualMachineDbId.Name, ComparisonMode.SqliteDefault);
            // Although host is left-joined, the host type filter below drops VMs with no host row,
            // because their host columns are null.
            queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Host.TableName, Schema.Host.HostId.Name, Comparison.Equals, Schema.VirtualMachine.TableName, Schema.VirtualMachine.HostFk.Name, ComparisonMode.SqliteDefault);
            // The host type enum is compared by its integer value.
            queryBuilder.AddWhere(Schema.Host.HostType.Name, Comparison.Equals, (int)hostType);

            if (!includeRemovedHosts)
            {
                // Grouping the two conditions into one clause makes the filter read as "Removed is
                // null OR Removed is not 1". It is then ANDed with the host type filter, so hosts
                // with no removed flag still count as present.
                WhereClause removedClauseGroup = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null);
                removedClauseGroup.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1);

                queryBuilder.AddWhere(removedClauseGroup);
            }

            var query = queryBuilder.BuildQuery($"{nameof(this.GetByHostType)}");
            using (IDbCommand cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = query;
                using (IDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine tempVirtualMachine = new Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine();
                        // Four mapping helpers each fill part of the same model from the current
                        // joined row. They must run while the reader is on that row, before the
                        // next Read call.
                        this.Map(reader, tempVirtualMachine);
                        this.MapEncryptionKeyOverride(reader, tempVirtualMachine);
                        this.MapBackupSetting(reader, tempVirtualMachine);
                        this.MapBackupLocationPools(reader, tempVirtualMachine);
                        virtualMachinesToBeReturned.Add(tempVirtualMachine);
                    }
                }
            }

            // The returned list follows the order of rows from the reader. It is empty, not null,
            // when nothing matches.
            return virtualMachinesToBeReturned;
        }
    }
}
