/*
 * Stores per-VM backup, retention, excluded-drive, data-verification, CDP and replication settings
 * in the virtual machine backup settings table, using the database query builder. Each method
 * follows the same path. It gets a fresh builder, sets the query type and table, fills an Updates
 * or Inserts dictionary that maps column names to values, filters on the VM database id, builds
 * the SQL text and runs it with ExecuteNonQuery on a command from the context. Most update paths
 * compare the affected-row count with the number of ids and throw an error-coded exception on a
 * mismatch. The replication methods change the replication location pool first and then write the
 * per-VM flags.
 */
#region Imports

using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Providers.Config.Helpers;
using Schema = Lannoto.Providers.Config.Helpers.Schema.VirtualMachineBackupSetting;

#endregion

namespace Lannoto.Providers.Config.Repositories
{
    public partial class VirtualMachines : Repository<VirtualMachineBase>, IVirtualMachines, IVirtualMachinesRead
    {
        #region Public Methods

        /// <summary>
        /// Issues an UPDATE only, so it never creates a row for a VM that has no settings row yet.
        /// The immutability flag is always written, and the secondary retention day count is
        /// written only when a value is supplied.
        /// </summary>
        public void UpsertBackupRetentionSettings(List<string> virtualMachinesToUpdate, int? secondaryRetentionDaysToUpdate = null, bool isImmutable = true)
        {
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.TableName);
            // isImmutable defaults to true, so a caller that passes only the id list still sets
            // every listed VM to immutable.
            queryBuilder.Updates = new Dictionary<string, object>
            {
                { Schema.SecondaryRetentionIsImmutable.Name, isImmutable },
            }; ;

            // A null day count leaves the stored SecondaryRetentionDays column untouched rather
            // than clearing it.
            if (secondaryRetentionDaysToUpdate.HasValue)
            {
                queryBuilder.Updates.Add(Schema.SecondaryRetentionDays.Name, secondaryRetentionDaysToUpdate.Value);
            }

            // Builds the IN list by wrapping each id in single quotes and doubling any embedded
            // quote, so ids a1 and b'2 become 'a1','b''2'. A null id becomes '' and so matches
            // only a row whose id is the empty string.
            queryBuilder.AddWhere(Schema.VmDatabaseId.Name, Comparison.In, string.Join(",", virtualMachinesToUpdate.Select(x => "'" + (x ?? string.Empty).Replace("'", "''") + "'")), 
                ComparisonMode.SqliteDefault, LogicOperator.And);

            string query = queryBuilder.BuildQuery("UpsertBackupRetentionSettings");
            bool result;
            using (IDbCommand command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                // Success needs the affected-row count to equal the list length exactly. For
                // example, with [a, a] and one matching row, the result is 1 against 2, so the
                // method throws.
                result = command.ExecuteNonQuery()  == virtualMachinesToUpdate.Count;
            }
            if (result)
            {
                this.Context.Tracer.Debug("Backup retention offsite Pool settings have been upserted", this, nameof(UpsertBackupRetentionSettings));
            }
            else
            {
                this.Context.Tracer.Debug("Backup retention offsite Pool settings could not upserted - Command Failed", this, nameof(UpsertBackupRetentionSettings));
                // The trace records the failure first, and then the error code is raised for
                // callers to map.
                throw new Exception("ALTERR_CONFIGREPOS_084");
            }
        }

        /// <summary>
        /// Replaces the excluded virtual disk list on every listed VM with the same value, using an
        /// UPDATE only.
        /// </summary>
        public void UpsertExcludedDrives(List<string> virtualMachinesToUpdate, List<string> excludedDrivesToUpdate)
        {
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.TableName);
            // Drives are stored as one pipe-joined string, so [A, B] becomes "A|B". An empty list
            // writes null instead of an empty string.
            queryBuilder.Updates = new Dictionary<string, object>
            {
                {Schema.ExcludedVirtualDiskList.Name, excludedDrivesToUpdate.Any() ? string.Join("|", excludedDrivesToUpdate) : null}
            };

            // Unlike the null-coalescing lists elsewhere in this class, this calls ToString on
            // each id, so a null entry throws NullReferenceException before any SQL runs.
            queryBuilder.AddWhere(Schema.VmDatabaseId.Name, Comparison.In,
                string.Join(",",
                    virtualMachinesToUpdate.Select(x => "'" + x.ToString(CultureInfo.InvariantCulture).Replace("'", "''") + "'")),
                ComparisonMode.SqliteDefault, LogicOperator.And);

            bool result;
            string query = queryBuilder.BuildQuery("UpsertExcludedDrives");
            using (IDbCommand command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                // Uses the same exact-count rule as the retention update: any id without a
                // matching row causes error 085.
                result = command.ExecuteNonQuery() == virtualMachinesToUpdate.Count;
            }
            if (result)
            {
                this.Context.Tracer.Debug("Excluded drives have been upserted", this, nameof(UpsertExcludedDrives));
            }
            else
            {
                this.Context.Tracer.Debug("Excluded drives could not be upserted - Command Failed", this, nameof(UpsertExcludedDrives));
                throw new Exception("ALTERR_CONFIGREPOS_085");
            }
        }

        /// <summary>
        /// Normalises the CDP consistency mode on the settings argument, then writes the general
        /// backup settings to every listed VM in one UPDATE.
        /// </summary>
        public void UpsertBackupSettings(List<string> virtualMachinesToUpdate, VirtualMachineBackupSettingsDei virtualMachineBackupSettings)
        {
            // Skipping VSS always forces crash consistency, whatever mode was requested. When VSS
            // is used and plain crash consistency was requested, the mode is switched to one of
            // the periodic modes.
            if (virtualMachineBackupSettings.SkipVss)
            {
                virtualMachineBackupSettings.CdpAppConsistency = Vmb.SharedContracts.Data.Cdp.CdpAppConsistency.CrashConsistent;
            }
            else if (!virtualMachineBackupSettings.SkipVss && virtualMachineBackupSettings.CdpAppConsistency == Vmb.SharedContracts.Data.Cdp.CdpAppConsistency.CrashConsistent)
            {
                // The choice rests on how the CdpMaxFrequency enum values order against
                // EveryFiveMinutes. Reordering that enum changes which periodic mode is picked.
                if (virtualMachineBackupSettings.CdpFrequency >= Vmb.SharedContracts.Data.Cdp.CdpMaxFrequency.EveryFiveMinutes)
                {
                    virtualMachineBackupSettings.CdpAppConsistency = Vmb.SharedContracts.Data.Cdp.CdpAppConsistency.PeriodicCrashConsistent;
                }
                else
                {
                    virtualMachineBackupSettings.CdpAppConsistency = Vmb.SharedContracts.Data.Cdp.CdpAppConsistency.PeriodicApplicationConsistent;
                }
            }

            // Retention days, immutability, excluded drives and replication columns are not in
            // this update and keep their stored values.
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.TableName);
            queryBuilder.Updates = new Dictionary<string, object>
            {
                {Schema.ReverseDeltaResetCount.Name, virtualMachineBackupSettings.ReverseDeltaResetCount},
                {Schema.UseCompression.Name, virtualMachineBackupSettings.UseCompression},
                {Schema.UseEncryption.Name, virtualMachineBackupSettings.UseEncryption},
                {Schema.BackupIsos.Name, virtualMachineBackupSettings.BackupIsos},
                {Schema.SkipVss.Name, virtualMachineBackupSettings.SkipVss },
                {Schema.TruncateLogs.Name, virtualMachineBackupSettings.TruncateLogs },
                {Schema.VssAgentStatus.Name, (int)virtualMachineBackupSettings.VssAgentStatus},
                {Schema.CbtEnabled.Name, virtualMachineBackupSettings.CbtEnabled },
                {Schema.AutoEnableCbt.Name, virtualMachineBackupSettings.AutoEnableCbt },
                {Schema.BackupVersionFormat.Name, (int)virtualMachineBackupSettings.BackupVersionFormat },
                {Schema.DedupEnabled.Name, virtualMachineBackupSettings.DedupEnabled },
                {Schema.CmcConfigurationTemplateStatus.Name, virtualMachineBackupSettings.CmcConfigurationTemplateStatus },
                {Schema.CmcConfigurationTemplateVersionGuid.Name, virtualMachineBackupSettings.CmcConfigurationTemplateVersionGuid },
                {Schema.LastAttemptedTemplateAssignmentDate.Name, virtualMachineBackupSettings.LastAttemptedTemplateAssignmentDate },
                {Schema.DataVerificationEnabled.Name, virtualMachineBackupSettings.DataVerificationEnabled },
                {Schema.CdpEnabled.Name, virtualMachineBackupSettings.CdpEnabled },
                {Schema.CdpFrequency.Name, virtualMachineBackupSettings.CdpFrequency},
                {Schema.CdpAppConsistency.Name, virtualMachineBackupSettings.CdpAppConsistency},
                {Schema.GfsArchivalPolicy.Name, virtualMachineBackupSettings.GfsArchivalPolicy},
            };

            // Each GFS count is written only when it is above zero, so a zero or negative count
            // leaves the stored value unchanged. The insert path, by contrast, always writes all
            // three counts.
            if (virtualMachineBackupSettings.GfsArchiveWeekly > 0)
            {
                queryBuilder.Updates.Add(Schema.GfsArchiveWeekly.Name, virtualMachineBackupSettings.GfsArchiveWeekly);
            }
            if (virtualMachineBackupSettings.GfsArchiveMonthly > 0)
            {
                queryBuilder.Updates.Add(Schema.GfsArchiveMonthly.Name, virtualMachineBackupSettings.GfsArchiveMonthly);
            }
            if (virtualMachineBackupSettings.GfsArchiveYearly > 0)
            {
                queryBuilder.Updates.Add(Schema.GfsArchiveYearly.Name, virtualMachineBackupSettings.GfsArchiveYearly);
            }
            
            queryBuilder.AddWhere(Schema.VmDatabaseId.Name, Comparison.In, string.Join(",", virtualMachinesToUpdate.Select(s => "'" + (s ?? string.Empty).Replace("'", "''") + "'")),
                ComparisonMode.SqliteDefault, LogicOperator.And);
            
            string query = queryBuilder.BuildQuery("UpsertBackupSettings");
            bool result;
            using (IDbCommand command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                // This path treats any affected row as success, not the exact count. With 3 ids
                // and only 2 matching rows, it still succeeds without an error.
                result = command.ExecuteNonQuery() > 0;
            }
            if (result)
            {
                this.Context.Tracer.Debug("Backup Settings have been upserted", this, nameof(UpsertBackupSettings));
            }
            else
            {
                this.Context.Tracer.Debug("Backup Settings could not be upserted - Command Failed", this, nameof(UpsertBackupSettings));
                throw new Exception("ALTERR_CONFIGREPOS_086");
            }
        }

        /// <summary>
        /// Creates the settings row for one VM. It sets retention and secondary retention from the
        /// arguments and always sets secondary immutability to false.
        /// </summary>
        public void InsertBackupSettings(string virtualMachineDbId, VirtualMachineBackupSettingsDei virtualMachineBackupSettings, int retentionDaysToUpdate, int secondaryRetentionDaysToUpdate)
        {
            // This is the same consistency normalisation as in UpsertBackupSettings. The two
            // blocks must change together, or inserted and updated rows would store different
            // modes for the same input.
            if (virtualMachineBackupSettings.SkipVss)
            {
                virtualMachineBackupSettings.CdpAppConsistency = Vmb.SharedContracts.Data.Cdp.CdpAppConsistency.CrashConsistent;
            }
            else if (!virtualMachineBackupSettings.SkipVss && virtualMachineBackupSettings.CdpAppConsistency == Vmb.SharedContracts.Data.Cdp.CdpAppConsistency.CrashConsistent)
            {
                if (virtualMachineBackupSettings.CdpFrequency >= Vmb.SharedContracts.Data.Cdp.CdpMaxFrequency.EveryFiveMinutes)
                {
                    virtualMachineBackupSettings.CdpAppConsistency = Vmb.SharedContracts.Data.Cdp.CdpAppConsistency.PeriodicCrashConsistent;
                }
                else
                {
                    virtualMachineBackupSettings.CdpAppConsistency = Vmb.SharedContracts.Data.Cdp.CdpAppConsistency.PeriodicApplicationConsistent;
                }
            }

            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Insert;
            queryBuilder.SelectFromTable(Schema.TableName);
            // All three GFS counts are written, including zeros. Replication and excluded-drive
            // columns are not set here.
            queryBuilder.Inserts = new Dictionary<string, object>
            {
                {Schema.VmDatabaseId.Name, virtualMachineDbId},
                {Schema.ReverseDeltaResetCount.Name, virtualMachineBackupSettings.ReverseDeltaResetCount},
                {Schema.UseCompression.Name, virtualMachineBackupSettings.UseCompression},
                {Schema.UseEncryption.Name, virtualMachineBackupSettings.UseEncryption},
                {Schema.BackupIsos.Name, virtualMachineBackupSettings.BackupIsos},
                {Schema.SkipVss.Name, virtualMachineBackupSettings.SkipVss },
                {Schema.TruncateLogs.Name, virtualMachineBackupSettings.TruncateLogs },
                {Schema.VssAgentStatus.Name, (int)virtualMachineBackupSettings.VssAgentStatus},
                {Schema.CbtEnabled.Name, virtualMachineBackupSettings.CbtEnabled },
                {Schema.AutoEnableCbt.Name, virtualMachineBackupSettings.AutoEnableCbt },
                {Schema.BackupVersionFormat.Name, (int)virtualMachineBackupSettings.BackupVersionFormat },
                {Schema.DedupEnabled.Name, virtualMachineBackupSettings.DedupEnabled },
                {Schema.CmcConfigurationTemplateStatus.Name, virtualMachineBackupSettings.CmcConfigurationTemplateStatus },
                {Schema.CmcConfigurationTemplateVersionGuid.Name, virtualMachineBackupSettings.CmcConfigurationTemplateVersionGuid },
                {Schema.LastAttemptedTemplateAssignmentDate.Name, virtualMachineBackupSettings.LastAttemptedTemplateAssignmentDate },
                {Schema.DataVerificationEnabled.Name, virtualMachineBackupSettings.DataVerificationEnabled },
                {Schema.CdpEnabled.Name, virtualMachineBackupSettings.CdpEnabled },
                {Schema.CdpFrequency.Name, virtualMachineBackupSettings.CdpFrequency},
                {Schema.CdpAppConsistency.Name, virtualMachineBackupSettings.CdpAppConsistency},
                {Schema.RetentionDays.Name, retentionDaysToUpdate},
                {Schema.SecondaryRetentionDays.Name, secondaryRetentionDaysToUpdate},
                {Schema.SecondaryRetentionIsImmutable.Name, false},
                {Schema.GfsArchivalPolicy.Name, virtualMachineBackupSettings.GfsArchivalPolicy},
                {Schema.GfsArchiveWeekly.Name, virtualMachineBackupSettings.GfsArchiveWeekly},
                {Schema.GfsArchiveMonthly.Name, virtualMachineBackupSettings.GfsArchiveMonthly},
                {Schema.GfsArchiveYearly.Name, virtualMachineBackupSettings.GfsArchiveYearly}
            };

            string query = queryBuilder.BuildQuery("InsertBackupSettings");
            using (var command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                // The affected-row count is ignored, so this method reports failure only through
                // exceptions thrown by the command itself.
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Upserts the replication settings
        /// For a single VM: updates the value of VirtualMachineReplicationLocation's pools and the
        ///                  value of VirtualMachineBackupSetting's ReplicationActive, ReplicationEnabled, 
        ///                  CdpEnabled, and CdpFrequency
        /// For multiple VMs: updaes the settings that are the same for all of them, but the 
        ///                   VirtualMachineReplicationLocation's pools live seperately
        /// </summary>
        /// <param name="virtualMachinesToUpdate">List of VMs to update</param>
        /// <param name="replicationPoolId">The destination pool ID to use</param>
        /// <param name="cdpFrequency">CDP frequency from VMs</param>
        public void SetupReplicationSettings(List<VirtualMachineHostDei> virtualMachinesToUpdate, string replicationPoolId, Vmb.SharedContracts.Data.Cdp.CdpMaxFrequency cdpFrequency, string settingsReplicationTargetHostId)
        {
            // Any failure inside, including the per-VM row check, is turned into error 111 by the
            // catch below.
            try
            {
                // Starts as false. With an empty list the loop never runs, so neither the success
                // trace nor an exception happens after the pool update.
                bool result = false;

                // The pool is changed for all VMs before any per-VM flag is written. Nothing in
                // this method undoes that change if a later update fails.
                UpdateReplicationLocationPool(virtualMachinesToUpdate.Select(x => x.VirtualMachineId),
                    replicationPoolId);

                // Runs one UPDATE per VM with an equality filter, so each VM must match exactly
                // one row. The first VM that fails stops the loop, and the VMs before it keep
                // their new values.
                foreach (var vm in virtualMachinesToUpdate)
                {
                    IQueryBuilder queryBuilder = database.GetQueryBuilder();
                    queryBuilder.QueryType = QueryType.Update;
                    queryBuilder.SelectFromTable(Schema.TableName);
                    // Turns on CDP, replication enabled and active for each VM, stores the
                    // frequency as its integer value, and stores the target host id.
                    queryBuilder.Updates = new Dictionary<string, object>
                    {
                        {Schema.CdpEnabled.Name, true },
                        {Schema.CdpFrequency.Name, (int)cdpFrequency},
                        {Schema.ReplicationEnabled.Name, true },
                        {Schema.ReplicationActive.Name, true },
                        {Schema.ReplicationTargetHostId.Name, settingsReplicationTargetHostId }
                    };

                    queryBuilder.AddWhere(Schema.VmDatabaseId.Name, Comparison.Equals, vm.VirtualMachineId,
                        ComparisonMode.SqliteDefault, LogicOperator.And);

                    string query = queryBuilder.BuildQuery("SetupReplicationSettings");
                    using (IDbCommand command = this.Context.CreateCommand())
                    {
                        command.CommandText = query;
                        result = command.ExecuteNonQuery() == 1;
                    }
                    if (!result)
                    {
                        this.Context.Tracer.Debug($"Failed to upsert Backup Settings for VmDBId: {vm.VirtualMachineId} SystemId: {vm.VirtualMachineSystemId}", this, nameof(SetupReplicationSettings));
                        // This bare exception exists only to reach the catch. The VM ids are
                        // recorded in the trace just above.
                        throw new Exception();
                    }
                }
                if (result)
                {
                    this.Context.Tracer.Debug("Replication Settings have been upserted", this, nameof(SetupReplicationSettings));
                }
            }
            catch (Exception ex)
            {
                this.Context.Tracer.Debug("Replication Settings could not be upserted - Command Failed", ex, this, nameof(SetupReplicationSettings));
                // The original exception goes only to the debug trace, and callers see just the
                // error code.
                throw new Exception("ALTERR_CONFIGREPOS_111");              
            }
        }

        /// <summary>
        /// Disables Replication for all provided VMs and sets the replication pools to none
        /// </summary>
        /// <param name="virtualMachinesToUpdate">List of VMs to disable</param>
        public void DisableReplication(List<VirtualMachineDei> virtualMachinesToUpdate)
        {
            try
            {
                this.Context.Tracer.Debug("Disabling Virtual Machines Replication", this, nameof(DisableReplication));

                // Passing null for the pool clears the replication location pool for every listed
                // VM before the flags are reset.
                UpdateReplicationLocationPool(virtualMachinesToUpdate.Select(x => x.VirtualMachineId), null);

                // Clears the target host along with both replication flags, so a disabled VM keeps
                // no destination.
                Dictionary<string, object> updates = new Dictionary<string, object>
                {
                    {Schema.ReplicationEnabled.Name, false },
                    {Schema.ReplicationActive.Name, false },
                    {Schema.ReplicationTargetHostId.Name, null }
                };

                // The helper throws when the affected-row count differs from the list length. The
                // catch below reports that as error 112, after the pool update has already run.
                UpdateReplicationIndividualSettings(virtualMachinesToUpdate, updates);
            }
            catch (Exception ex)
            {
                this.Context.Tracer.Debug("Replication enabled could not be set - Command Failed", ex, this, nameof(DisableReplication));
                throw new Exception("ALTERR_CONFIGREPOS_112");
            }
        }

        /// <summary>
        /// Disables CDP for all given virtual machines
        /// </summary>
        /// <param name="virtualMachinesToUpdate">List of virtual machines to disable</param>
        public void DisableCdp(List<VirtualMachineDei> virtualMachinesToUpdate)
        {
            try
            {
                this.Context.Tracer.Debug("Disabling CDP for virtual machines", this, nameof(DisableCdp));
                // Only CdpEnabled is cleared. CdpFrequency and CdpAppConsistency keep their stored
                // values for a later re-enable.
                Dictionary<string, object> updates = new Dictionary<string, object> { { Schema.CdpEnabled.Name, false } };
                UpdateReplicationIndividualSettings(virtualMachinesToUpdate, updates);
            }
            catch (Exception ex)
            {
                this.Context.Tracer.Debug("CDP could not be disabled - Command Failed", ex, this, nameof(DisableCdp));
                throw new Exception("ALTERR_CONFIGREPOS_114");
            }
        }

        public void PauseReplication(List<VirtualMachineDei> virtualMachinesToUpdate, bool paused)
        {
            try
            {
                this.Context.Tracer.Debug($"Updating Virtual Machines to Paused: {paused}", this, nameof(PauseReplication));

                // The column stores active rather than paused, so paused = true writes
                // ReplicationActive = false.
                Dictionary<string, object> updates = new Dictionary<string, object> { { Schema.ReplicationActive.Name, !paused } };
                UpdateReplicationIndividualSettings(virtualMachinesToUpdate, updates);
            }
            catch (Exception ex)
            {
                this.Context.Tracer.Debug("Replication paused could not be set - Command Failed", ex, this, nameof(PauseReplication));
                throw new Exception("ALTERR_CONFIGREPOS_113");
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Applies one shared set of column updates to all listed VMs in a single UPDATE and
        /// requires the affected-row count to equal the list length.
        /// </summary>
        private void UpdateReplicationIndividualSettings(List<VirtualMachineDei> virtualMachinesToUpdate, Dictionary<string, object> updates)
        {
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.TableName);
            // Uses the caller's dictionary directly as the column set, so its keys must be column
            // names from this table's schema.
            queryBuilder.Updates = updates;
                
            // Builds the same quoted, comma-joined IN list as the public update methods, with
            // embedded single quotes doubled.
            queryBuilder.AddWhere(Schema.VmDatabaseId.Name, Comparison.In,
                string.Join(",",
                    virtualMachinesToUpdate.Select(x => "'" + x.VirtualMachineId.ToString(CultureInfo.InvariantCulture).Replace("'", "''") + "'").ToArray()),
                ComparisonMode.SqliteDefault, LogicOperator.And);

            string query = queryBuilder.BuildQuery("UpdateReplicationIndividualSettings");

            using (IDbCommand command = this.Context.CreateCommand())
            {
                command.CommandText = query;

                int result = command.ExecuteNonQuery();
                // A missing row or a repeated id makes the count differ, which raises a bare
                // exception. Each public caller replaces it with its own error code.
                if (result != virtualMachinesToUpdate.Count)
                {
                    this.Context.Tracer.Debug($"Failed to update Replication Enabled/Paused Setting Expected: {virtualMachinesToUpdate.Count} Actual: {result}", this, nameof(UpdateReplicationIndividualSettings));
                    throw new Exception();
                }
            }
        }
        /// <summary>
        /// Sets the data verification flag on every listed VM. It has no surrounding catch, so
        /// error Dataverification_001 reaches the caller directly.
        /// </summary>
        public void SetDataVerificationStatus(List<string> virtualMachinesToUpdate, bool dataVerficationEnabled)
        {
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.TableName);
            queryBuilder.Updates = new Dictionary<string, object>
            {
                {Schema.DataVerificationEnabled.Name, dataVerficationEnabled}
            };

            queryBuilder.AddWhere(Schema.VmDatabaseId.Name, Comparison.In,
                string.Join(",",
                    virtualMachinesToUpdate.Select(x => "'" + x.ToString(CultureInfo.InvariantCulture).Replace("'", "''") + "'")),
                ComparisonMode.SqliteDefault, LogicOperator.And);

            bool result;
            string query = queryBuilder.BuildQuery("SetDataVerificationStatus");
            using (IDbCommand command = this.Context.CreateCommand())
            {
                command.CommandText = query;
                // Uses the exact-count rule, so the method throws if any listed id lacks a
                // settings row.
                result = command.ExecuteNonQuery() == virtualMachinesToUpdate.Count;
            }
            if (result)
            {
                this.Context.Tracer.Debug("Data verification settings have been upserted", this, nameof(SetDataVerificationStatus));
            }
            else
            {
                this.Context.Tracer.Debug("Data verification settings could not upserted - Command Failed", this, nameof(SetDataVerificationStatus));
                throw new Exception("ALTERR_CONFIGREPOS_Dataverification_001");
            }
        }
        #endregion
    }
}
