/*
 * Registers newly discovered virtual machines in the configuration store under a host, chooses one
 * license for the whole batch and links VMs that have no secondary location to the default pool.
 * It also trims auto-configuration candidates by name and removes duplicate configured VMs that
 * the summary table does not know. It deletes VM and infrastructure summary rows and reads active
 * instant boot records. Database work goes through `config.GetConfigUow` units of work or through
 * `database` contexts built on `connectionStringDetails`. The public infrastructure deletes take
 * `discoveryLock` before calling their NoLock helpers, and several deletes then raise
 * `UpdateMspEventHandler`.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Dto.ProfileMigration;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.ProfileMigration;
using Lannoto.Providers.History.Summary.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using ClusterVmIdentifier = Lannoto.Vmb.SharedContracts.Data.Config.ClusterVmIdentifier;
using VirtualMachine = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine;
using BackupLocationPool = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPool;

namespace Lannoto.Providers.History.Summary
{
    public partial class VirtualMachineSummaryProvider : VirtualMachineSummaryProviderBase, IVirtualMachineSummaryProvider
    {
        /// <summary>
        /// Creates config records for live VMs whose system ID is not a key of
        /// configuredVirtualMachines and is not in the V8 set. One license applies to the whole
        /// batch: the host's own key if it has one, otherwise the default license if it still has
        /// room. numberOfAssignedVms goes up once per call, not once per VM, and is passed by ref
        /// so the count carries over between calls. Example: limit 10, already assigned 7, counter
        /// 2 gives 3 &gt; 2, so the license is used and the counter becomes 3; on the next call 3
        /// &gt; 3 fails and the batch gets no license.
        /// </summary>
        private void ConfigureNewVirtualMachines(LicenseDetails defautLicense, HostBase configuredHost, Dictionary<string, IVirtualMachineDiscoveryIdentifier> hostVms, List<VirtualMachine> liveVirtualMachines, ref int numberOfAssignedVms, ref string licenseKeyAssigned, Dictionary<string, List<VirtualMachineDiscoveryIdentifier>> configuredVirtualMachines, string defulatPrimaryPoolId, bool autoConfigOn = false)
        {
            List<VirtualMachineOffsiteLocationPool> autoConfiguredVms = new List<VirtualMachineOffsiteLocationPool>();

            List<IVirtualMachineDiscoveryIdentifier> virtualmachine = null;

            // Null means no V8 exclusion. It stays null when no migration provider exists or when
            // the lookup below throws.
            HashSet<string> v8Vms = null;

            if (ProfileMigrationProvider != null)
            {
                try
                {
                    v8Vms = ProfileMigrationProvider.GetConfiguredV8VirtualMachines().Select(s => s.VirtualMachineSystemId).ToHashSet();
                }
                catch (Exception e)
                {
                    // A failed V8 lookup is only traced, so configuration goes on without
                    // excluding V8 VMs.
                    Tracer.Warn("Failed to Check V8 VMs", e, this, nameof(ConfigureNewVirtualMachines));
                }
            }

            using (var uow = config.GetConfigUow())
            {
                // Stays empty when neither the host key nor the default license applies. Create
                // then receives an empty license ID.
                string licenseKeyId = string.Empty;
                if (!string.IsNullOrEmpty(configuredHost.LicenseKeyId))
                {
                    licenseKeyId = configuredHost.LicenseKeyId;
                }
                else if (defautLicense != null && defautLicense.SubscriptionLimit - defautLicense.SubscriptionAssignedVms > numberOfAssignedVms)
                {
                    licenseKeyId = defautLicense.LicenseId;
                    numberOfAssignedVms++;
                    licenseKeyAssigned = licenseKeyId;
                }

                // The query is passed to Create deferred. The outer ToList captures the created
                // identifiers, which later steps use both inside and after the unit of work.
                virtualmachine = uow.VirtualMachines.Create((from liveVirtualMachine in liveVirtualMachines
                                                     where !configuredVirtualMachines.ContainsKey(liveVirtualMachine.VirtualMachineSystemId) && (v8Vms == null || !v8Vms.Contains(liveVirtualMachine.VirtualMachineSystemId))
                                                      select new VirtualMachineDei()
                                                             {
                                                                 HostId = configuredHost.ID,
                                                                 VirtualMachineSystemId = liveVirtualMachine.VirtualMachineSystemId,
                                                                 VirtualMachineName = liveVirtualMachine.VirtualMachineName,
                                                                 VirtualMachineType = liveVirtualMachine.VirtualMachineType,
                                                                 LicenseId = licenseKeyId
                                                             }), licenseKeyId, skipVssOverride, defaultPrimaryPoolId: defulatPrimaryPoolId).ToList();

                // The default pool fetched with isPrimary true is the one linked below as each
                // VM's offsite pool. When no such pool exists, the offsite step is skipped
                // entirely.
                BackupLocationPool backupLocationPool = uow.BackupLocationPools.GetDefault(isPrimary: true);
                    if(backupLocationPool != null)
                    {
                        // This covers every VM in the store that lacks a secondary location, not
                        // only the ones created just now.
                        List<string> virtualMachinesWithoutSecondaryLocationSet = uow.VirtualMachines.GetVirtualMachinesWithoutSecondaryLocationSet();
                        if (autoConfigOn)
                        {
                            // With auto-configuration on, the list narrows to IDs returned by
                            // Create in this call, so older VMs without a secondary location are
                            // left alone.
                            virtualMachinesWithoutSecondaryLocationSet = virtualMachinesWithoutSecondaryLocationSet.Where(id => virtualmachine.Any(vm => vm.ID == id)).ToList();
                        }
                        foreach (string configuredVm in virtualMachinesWithoutSecondaryLocationSet)
                        {
                            VirtualMachineOffsiteLocationPool setOffsitePool = new VirtualMachineOffsiteLocationPool(configuredVm, backupLocationPool.ID);
                            // The pool's IsDefault flag is passed along with each insert. Every
                            // inserted pairing is also recorded for the follow-up call after the
                            // save.
                            uow.VirtualMachineOffsiteLocationPools.Insert(setOffsitePool, backupLocationPool.IsDefault);
                            autoConfiguredVms.Add(setOffsitePool);
                        }
                    }
                

                // hostVms belongs to the caller and is updated in place so the caller sees the new
                // VMs. IDs already present keep their existing entry.
                foreach (var newConfiguredVm in virtualmachine)
                {
                    if (!hostVms.ContainsKey(newConfiguredVm.ID))
                    {
                        hostVms.Add(newConfiguredVm.ID, newConfiguredVm);
                    }
                }

                
                // Commits the VMs and offsite pairings before the follow-up calls below, which run
                // after this unit of work is disposed.
                uow.SaveChanges();
            }
            // The follow-up steps run only when this call created at least one VM. Offsite
            // pairings inserted for older VMs are then left without them.
            if (virtualmachine != null && virtualmachine.Any())
            {
                Dictionary<IHost, List<IVirtualMachineDiscoveryIdentifier>> hostVm = new Dictionary<IHost, List<IVirtualMachineDiscoveryIdentifier>> { { configuredHost, new List<IVirtualMachineDiscoveryIdentifier>(virtualmachine) } };
                CreateVirtualMachineOnFirstConfigure(hostVm, false);
                // The same list of new pairings is passed as both the first and the fourth
                // argument, with empty lists for the other two.
                SetVirtualMachinesOffsiteBackupLocationPool(autoConfiguredVms, new List<string>(), new List<BackupLocationPool>(), autoConfiguredVms);
            }
        }

        /// <summary>
        /// Builds and returns new lists rather than changing the caller's list. Up to three filters
        /// apply in order: the fixed instant-boot marker, optional user exclusions, then optional
        /// sandbox-restore names.
        /// </summary>
        private List<VirtualMachine> FilterOutAutoConfigVms(List<VirtualMachine> virtualMachines, AutoConfigurationSettingsBrief autoConfigSettings)
        {

            // The brackets are escaped so the literal text matches anywhere in the name. Case must
            // match exactly.
            string regex = @"\[Instant Boot\]";
            virtualMachines = virtualMachines.Where(o => !Regex.IsMatch(o.VirtualMachineName, regex)).ToList();


            //If costumer has exclude specified VM names never auto-configure them
            if (autoConfigSettings.ExcludeSpecificNamesEnabled && !string.IsNullOrEmpty(autoConfigSettings.ExcludeNames))
            {
                // An empty list skips the split and the scan; the result is the same either way.
                if (virtualMachines.Count > 0)
                {
                    // Entries are comma-separated and trimmed, and empty ones are ignored. Each one matches
                    // as a case-insensitive substring, so "test" removes "MyTest01" as well as "test".
                    List<string> excludeNames = autoConfigSettings.ExcludeNames.Split(',').Select(name => name.Trim()).Where(name => name.Length > 0).ToList();
                    virtualMachines = virtualMachines.Where(vm => !excludeNames.Any(exclusion => vm.VirtualMachineName.IndexOf(exclusion, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
                }
            }

            //If customer has exclude sandboxed restored VMs never auto configure them
            if (autoConfigSettings.ExcludeSandboxRestoreEnabled)
            {
                if(virtualMachines.Count > 0)
                {
                    // Matches "sandbox-" followed by four, two and two digits joined by hyphens,
                    // anywhere in the name and ignoring case.
                    string pattern = @"sandbox-\d{4}-\d{2}-\d{2}";
                    virtualMachines = virtualMachines.Where(vm => !Regex.IsMatch(vm.VirtualMachineName, pattern, RegexOptions.IgnoreCase)).ToList();
                }
            }
            return virtualMachines;
        }

        /// <summary>
        /// Asks the config store for its duplicate VMs, then loads the configured summary rows that
        /// share those system IDs. Each duplicate whose config ID matches no summary row's
        /// VirtualMachineId is deleted, so the copy the summary table references survives. Any
        /// exception is traced and swallowed.
        /// </summary>
        private void FixDuplicateVirtualMachines()
        {
            try
            {
                List<VirtualMachine> virtualMachinesToCheck;

                using (var uow = config.GetConfigUow(true))
                {
                    virtualMachinesToCheck = uow.VirtualMachines.GetDuplicateVirtualMachines();
                }

                if (virtualMachinesToCheck != null && virtualMachinesToCheck.Count > 0)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Duplicate Virtual Machines Found. Running Clean-up");

                    List<VirtualMachineSummary> virtualMachines = new List<VirtualMachineSummary>();

                    using (IDatabaseContext context = this.database.GetContext(connectionStringDetails, true))
                    {
                        var queryBuilder = this.database.GetQueryBuilder();
                        queryBuilder.QueryType = QueryType.Select;
                        queryBuilder.SelectAllColumns();
                        queryBuilder.SelectFromTable(Schema.ConfiguredVirtualMachine.TableName);
                        // Builds the IN list by wrapping each system ID in single quotes and
                        // doubling any embedded quote. A null ID becomes an empty string.
                        queryBuilder.AddWhere(Schema.ConfiguredVirtualMachine.VirtualMachineSystemId.Name, Comparison.In, string.Join(",", virtualMachinesToCheck.Select(s => "'" + (s.VirtualMachineSystemId ?? string.Empty).Replace("'", "''") + "'")));
                        DataTable queryResult = context.ExecuteQuery(queryBuilder.BuildQuery());
                        virtualMachines.AddRange(queryResult.Rows.Cast<DataRow>().Select(row => Map.Summary(row, this.database)));
                    }

                    using (var uow = config.GetConfigUow())
                    {
                        foreach (VirtualMachine virtualMachineToCheck in virtualMachinesToCheck)
                        {
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Checking to Delete VM ID: " + virtualMachineToCheck.ID + " and System ID " + virtualMachineToCheck.VirtualMachineSystemId);
                            // IDs are compared without regard to case. A duplicate missing from
                            // the loaded summaries is treated as the stale copy.
                            if (!virtualMachines.Any(a => a.VirtualMachineId.Equals(virtualMachineToCheck.ID, StringComparison.OrdinalIgnoreCase)))
                            {
                                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Deleting VM ID: " + virtualMachineToCheck.ID + " and System ID " + virtualMachineToCheck.VirtualMachineSystemId + " from configured Database");
                                uow.VirtualMachines.Delete(virtualMachineToCheck.ID);
                            }
                        }
                        // All deletions are saved together at the end of the loop.
                        uow.SaveChanges();
                    }

                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Duplicate Virtual Machines Found. Clean-up Done");
                }
            }
            catch (Exception ex)
            {
                // The caller is never told that clean-up failed; the error appears only in the
                // trace.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// Removes the VM matching both cluster ID and system ID from the unconfigured and
        /// configured tables in one context. Unlike the infrastructure deletes, it does not take
        /// discoveryLock.
        /// </summary>
        public void DeleteVirtualMachine(ClusterVmIdentifier clusterVmIdentifier, bool updateMsp = true)
        {
            using (IDatabaseContext context = this.database.GetContext(connectionStringDetails))
            {
                List<string> removedIds = new List<string>();
                var queryBuilder = this.database.GetQueryBuilder();
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectAllColumns();
                queryBuilder.SelectFromTable(Schema.ConfiguredVirtualMachine.TableName);
                queryBuilder.AddWhere(Schema.ConfiguredVirtualMachine.ClusterId.Name, Comparison.Equals, clusterVmIdentifier.ClusterId);
                queryBuilder.AddWhere(Schema.ConfiguredVirtualMachine.VirtualMachineSystemId.Name, Comparison.Equals, clusterVmIdentifier.VirtualMachineSystemId);
                // Reads the configured rows before they are deleted, while their database IDs can
                // still be mapped.
                DataTable dataTable = context.ExecuteQuery(queryBuilder.BuildQuery());

                removedIds.AddRange(dataTable.Rows.Cast<DataRow>().Select(row => Map.ConfiguredSummaryDbId(row, this.database)));


                queryBuilder = this.database.GetQueryBuilder();
                queryBuilder.QueryType = QueryType.Delete;
                queryBuilder.SelectFromTable(Schema.UnconfiguredVirtualMachine.TableName);
                queryBuilder.AddWhere(Schema.UnconfiguredVirtualMachine.ClusterId.Name, Comparison.Equals, clusterVmIdentifier.ClusterId);
                queryBuilder.AddWhere(Schema.UnconfiguredVirtualMachine.VirtualMachineSystemId.Name, Comparison.Equals, clusterVmIdentifier.VirtualMachineSystemId);
                context.ExecuteNonQuery(queryBuilder.BuildQuery());

                logProvider.Trace(
                    System.Reflection.MethodBase.GetCurrentMethod().Name,
                    string.Format(
                        "Deleted Virtual Machine with Cluster ID: {0} and Virtual Machine System Id: {1} from Unconfigured Virtual Machines table",
                        clusterVmIdentifier.ClusterId,
                        clusterVmIdentifier.VirtualMachineSystemId));

                queryBuilder = this.database.GetQueryBuilder();
                queryBuilder.QueryType = QueryType.Delete;
                queryBuilder.SelectFromTable(Schema.ConfiguredVirtualMachine.TableName);
                queryBuilder.AddWhere(Schema.ConfiguredVirtualMachine.ClusterId.Name, Comparison.Equals, clusterVmIdentifier.ClusterId);
                queryBuilder.AddWhere(Schema.ConfiguredVirtualMachine.VirtualMachineSystemId.Name, Comparison.Equals, clusterVmIdentifier.VirtualMachineSystemId);
                context.ExecuteNonQuery(queryBuilder.BuildQuery());

                logProvider.Trace(
                    MethodBase.GetCurrentMethod().Name,
                    string.Format(
                        "Deleted Virtual Machine with Cluster ID: {0} and Virtual Machine System Id: {1} from Configured Virtual Machines table",
                        clusterVmIdentifier.ClusterId,
                        clusterVmIdentifier.VirtualMachineSystemId));

                // One Commit covers both deletes. An exception before this point leaves both
                // uncommitted.
                context.Commit();

                // The non-short-circuit & evaluates both operands, which gives the same result
                // here because both are plain bools. The event is raised only after the commit,
                // and only when updateMsp is true and a handler is attached.
                if (UpdateMspEventHandler != null & updateMsp)
                {
                    UpdateMspEventHandler(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Expects the caller to hold discoveryLock already. It deletes infrastructure summary rows
        /// for the given cluster IDs and commits at once.
        /// </summary>
        private void DeleteInfrastructureByClusterNoLock(List<string> clusterIds)
        {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Deleting infrastructure");

            // Returning early avoids building a delete with an empty IN list. A null list throws
            // here instead.
            if (!clusterIds.Any())
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Skipping Delete: Empty Cluster List");
                return;
            }

            using (IDatabaseContext context = this.database.GetContext(connectionStringDetails))
            {
                var queryBuilder = this.database.GetQueryBuilder();
                queryBuilder.QueryType = QueryType.Delete;
                queryBuilder.SelectFromTable(Schema.InfrastructureSummary.TableName);
                // Each cluster ID is single-quoted with embedded quotes doubled; a null ID becomes
                // an empty string.
                queryBuilder.AddWhere(Schema.InfrastructureSummary.ClusterId.Name, Comparison.In, string.Join(",", clusterIds.Select(c => "'" + (c ?? string.Empty).Replace("'", "''") + "'").ToArray()));
                context.ExecuteNonQuery(queryBuilder.BuildQuery());
                context.Commit();
            }

            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Infrastructure Deleted");
        }

        /// <summary>
        /// The delete and the event both run inside discoveryLock, so handlers execute while the
        /// lock is held.
        /// </summary>
        public void DeleteInfrastructureByCluster(List<string> clusterIds, bool updateMsp = true)
        {
            lock (discoveryLock)
            {
                this.DeleteInfrastructureByClusterNoLock(clusterIds);
                if (UpdateMspEventHandler != null & updateMsp)
                {
                    UpdateMspEventHandler(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Same flow as the cluster variant, but it matches the HostId column. It also expects the
        /// caller to hold discoveryLock.
        /// </summary>
        private void DeleteInfrastructureByHostNoLock(List<string> hostIds)
        {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Deleting infrastructure");

            // An empty host list is traced and skipped; a null list throws.
            if (!hostIds.Any())
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Skipping Delete: Empty Host List");
                return;
            }

            using (IDatabaseContext context = this.database.GetContext(connectionStringDetails))
            {
                var queryBuilder = this.database.GetQueryBuilder();
                queryBuilder.QueryType = QueryType.Delete;
                queryBuilder.SelectFromTable(Schema.InfrastructureSummary.TableName);
                queryBuilder.AddWhere(Schema.InfrastructureSummary.HostId.Name, Comparison.In, string.Join(",", hostIds.Select(c => "'" + (c ?? string.Empty).Replace("'", "''") + "'").ToArray()));
                context.ExecuteNonQuery(queryBuilder.BuildQuery());
                context.Commit();
            }

            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Infrastructure Deleted");
        }

        /// <summary>
        /// Takes discoveryLock before deleting. With updateMsp true, it raises the event while the
        /// lock is still held.
        /// </summary>
        public void DeleteInfrastructureByHost(List<string> hostIds, bool updateMsp = true)
        {
            lock (discoveryLock)
            {
                DeleteInfrastructureByHostNoLock(hostIds);
                if (UpdateMspEventHandler != null & updateMsp)
                {
                    UpdateMspEventHandler(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Returns one mapped record per row of the active instant boot table, with no filter. It
        /// returns an empty list when the table has no rows.
        /// </summary>
        public List<Lannoto.Vmb.SharedContracts.Data.InstantBoot.ActiveInstantBoot> GetActiveInstantBoots()
        {
            List<Lannoto.Vmb.SharedContracts.Data.InstantBoot.ActiveInstantBoot> activeInstantBootVms = new List<Lannoto.Vmb.SharedContracts.Data.InstantBoot.ActiveInstantBoot>();

            using (IDatabaseContext context = this.database.GetContext(connectionStringDetails, true))
            {
                var queryBuilder = this.database.GetQueryBuilder();
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectAllColumns();
                queryBuilder.SelectFromTable(Schema.ActiveInstantBoot.TableName);
                DataTable queryResult = context.ExecuteQuery(queryBuilder.BuildQuery());

                activeInstantBootVms.AddRange(queryResult.Rows.Cast<DataRow>().Select(row => Map.ActiveInstantBoot(row, this.database)));
            }

            return activeInstantBootVms;
        }

        /// <summary>
        /// Looks the record up by its Id column and returns null when no row matches. If several
        /// rows match, only the first is mapped.
        /// </summary>
        public Lannoto.Vmb.SharedContracts.Data.InstantBoot.ActiveInstantBoot GetActiveInstantBoot(string id)
        {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Retrieving Active Instant Boot Id: {0}", id));

            Lannoto.Vmb.SharedContracts.Data.InstantBoot.ActiveInstantBoot activeInstantBoot;
            using (IDatabaseContext context = this.database.GetContext(connectionStringDetails, true))
            {
                var queryBuilder = this.database.GetQueryBuilder();
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectAllColumns();
                queryBuilder.SelectFromTable(Schema.ActiveInstantBoot.TableName);
                queryBuilder.AddWhere(Schema.ActiveInstantBoot.Id.Name, Comparison.Equals, id);
                DataTable queryResult = context.ExecuteQuery(queryBuilder.BuildQuery());

                if (queryResult.Rows.Count == 0)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Active Instant Boot Id: {0} not found", id));
                    return null;
                }
                activeInstantBoot = Map.ActiveInstantBoot(queryResult.Rows[0], this.database);
            }
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Active Instant Boot Id: {0} found", id));
            return activeInstantBoot;
        }
    }
}
