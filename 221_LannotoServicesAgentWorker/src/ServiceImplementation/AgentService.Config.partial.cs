/*
 * Reads and writes backup location pools, offsite copy settings, dashboard flags, hosts and
 * clusters for the agent's configuration store. Each method opens a config unit of work from
 * providerFactory.Config and disposes it before returning. Methods that save changes pass false
 * and call SaveChanges inside the using block. Most catch every exception and return a failed
 * ServiceReturn wrapping it under an ALTERR code, so callers check the result rather than catch.
 * Pool changes also update the cached VM summaries through VirtualMachineSummaryProvider, and
 * several call OnConfigurationUpdateTrigger only after their unit of work has been saved and
 * closed.
 */
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Common;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Helpers;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Activity.Cache;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Mappers.Service;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.Interface;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Vmb.SharedContracts.Data;
using ClusterType = Lannoto.Vmb.SharedContracts.Data.HostManagement.ClusterType;
using Host = Lannoto.Vmb.SharedContracts.Data.Config.Host;
using HostCluster = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostCluster;
using BackupLocationPool = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPool;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using HostVmIdentifier = Lannoto.Vmb.SharedContracts.Data.Config.HostVmIdentifier;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
    public partial class AgentService
    {
        /// <summary>
        /// For each pool, every backup location is looked up and its reset flag deleted. The method
        /// then clears the cached offsite data for the VMs linked to these pools, deletes the
        /// pools, re-runs FixBackupPriorities and commits everything with one SaveChanges.
        /// </summary>
        public ServiceReturn ConfigDeleteBackupLocationPools(IEnumerable<string> backupLocationPoolIds)
        {
            try
            {
                using (var configUow = this.providerFactory.Config.GetConfigUow(false))
                {
                    foreach (var backupLocPoolId in backupLocationPoolIds)
                    {
                        // Reset flags are keyed by backup location ID rather than pool ID, so the
                        // pool's locations have to be fetched first.
                        var backupLocations = configUow.BackupLocations.GetByPoolId(backupLocPoolId);
                        foreach (var backupLoc in backupLocations)
                        {
                            configUow.ResetFlags.Delete(backupLoc.ID);
                        }
                    }
                    // The VM-to-pool links are read here, before the pools are deleted below,
                    // while those links still exist.
                    var virtualMachinesTouched = configUow.VirtualMachineOffsiteLocationPools
                        .GetByBackupLocationPoolIds(backupLocationPoolIds).Select(x =>
                            new VirtualMachineOffsiteLocationPool
                            {
                                VirtualMachineId = x.VirtualMachineId,
                                BackupLocationPoolId = x.BackupLocationPoolId
                            });

                    // Update the cached summaries
                    this.providerFactory.VirtualMachineSummaryProvider
                        .UnSetVirtualMachinesOffsiteDataOfVmBackupLocationPool(virtualMachinesTouched, true);

                    configUow.BackupLocationPools.Delete(backupLocationPoolIds);

                    // Runs on the same unit of work before SaveChanges, so any priority changes it
                    // makes are committed together with the deletion.
                    FixBackupPriorities(configUow);

                    configUow.SaveChanges();
                }
                // Reached only after SaveChanges succeeded and the unit of work was disposed. An
                // exception skips the trigger and goes to the catch.
                OnConfigurationUpdateTrigger();
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Fail, new Exception(
                    "ALTERR_AGENTSERVICE_009", ex));
            }
        }

        /// <summary>
        /// All requested pools are loaded in one query and indexed by ID. Each one gets its new
        /// BackupPriority. Any unknown ID, or any pool whose IsPrimary differs from
        /// backupLocationPoolsArePrimary, throws before SaveChanges, so none of the changes are
        /// saved. For example, passing one secondary pool while the flag is true fails with code
        /// 571 for that pool.
        /// </summary>
        public ServiceReturn ConfigBackupLocationPoolsBackupPriorities(
            IEnumerable<BackupLocationPoolBackupPriority> backupLocationPoolsBackupPriority,
            bool backupLocationPoolsArePrimary = false)
        {
            try
            {
                using (var configUow = this.providerFactory.Config.GetConfigUow(false))
                {
                    var backupLocationPools = configUow.BackupLocationPools.Get(
                        backupLocationPoolsBackupPriority.Select(x => x.BackupLocationPoolId));
                    var backupLocationPoolsDictionary =
                        backupLocationPools.ToDictionary(y => y.ID);

                    // If the input names the same pool twice, both entries write to the same
                    // tracked object, and the later priority is the one saved.
                    foreach (var locPoolPriority in backupLocationPoolsBackupPriority)
                    {
                        if (backupLocationPoolsDictionary.TryGetValue(locPoolPriority.BackupLocationPoolId, out BackupLocationPool backupLocationPool))
                        {
                            // The error message carries the code and the pool ID joined by "|^|".
                            if (backupLocationPool.IsPrimary != backupLocationPoolsArePrimary)
                                throw new Exception(
                                        $"ALTERR_DATA_FILTER_571|^|{locPoolPriority.BackupLocationPoolId}");

                            backupLocationPool.BackupPriority = locPoolPriority.BackupPriority;
                        }
                        else
                            throw new Exception(
                                $"ALTERR_DATA_FILTER_579|^|{locPoolPriority.BackupLocationPoolId}");
                    }

                    // The whole loaded list is updated, including pools whose priority value did
                    // not change.
                    configUow.BackupLocationPools.Update(backupLocationPools);
                    configUow.SaveChanges();
                }

                OnConfigurationUpdateTrigger();
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                // Unlike the other methods, this one logs the exception and returns it without an
                // ALTERR wrapper.
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return Response.Map(ServiceReturnResult.Fail, ex);
            }
        }

        /// <summary>
        /// Makes a pool the primary or secondary default, or removes that status. The
        /// auto-configuration flag is read first. For a primary default, unconfigured VMs are
        /// registered as VM records. A second unit of work then toggles the pool and assigns it to
        /// VMs that have no location of that kind. Finally the summary cache is updated and, unless
        /// skipConfigSync is set, the configuration trigger fires.
        /// </summary>
        public ServiceReturn ConfigToggleDefaultBackupLocationPool(string backupLocationPoolId, bool isPrimary, bool isDefault, bool fromAutoConfiguration = false, AutoConfigurationSettingsBrief autoConfigBrief = null, bool skipConfigSync = false, bool fromCP = false)
        {
            try
            {
                var cloudSynchronizationEnabled = false;

                var autoConfigEnabled = false;
                // A short unit of work just for the flag. It is closed before
                // ConfigCreateVirtualMachines runs, which opens no unit of work here.
                using (var configUow = this.providerFactory.Config.GetConfigUow(false))
                {
                    // ReSharper disable once AccessToDisposedClosure
                    autoConfigEnabled = configUow.Globals.GetState(Globals.AutoConfigurationEnabled);
                }

                // While auto-configuration is on, a non-default toggle coming only from the
                // control panel is accepted but ignored. With autoConfigEnabled, fromCP, no brief,
                // fromAutoConfiguration false and isDefault false, the method returns Success and
                // nothing changes. Setting a default still goes ahead.
                if (autoConfigEnabled && fromCP && !fromAutoConfiguration && autoConfigBrief == null && !isDefault)
                    return Response.Map(ServiceReturnResult.Success);

                // we need the correct vms so we create them in the database,
                // we are not only saving the effort of opening a new connection (which is also slow)
                // we also expect that most customers interact with the setting via web CP
                if (isPrimary && isDefault)
                {
                    // we need to use the same auto configuration settings as
                    // provided - his is only if we want to use selected vm method.

                    if (!fromAutoConfiguration || (fromAutoConfiguration && autoConfigBrief != null && autoConfigBrief.VmsAssignMethodSelected == (int)VmSelectedMethod.AutoGenerate))
                    {
                        IEnumerable<KeyValuePair<string, HostVmIdentifier>> minInfo;
                        var vmsToUpdate = new List<VirtualMachineDei>();
                        // The unconfigured VMs come from the cached summaries and are copied into
                        // a list, so the filter and Any below work on one snapshot. This block
                        // runs only for direct calls, or for auto-configuration calls whose brief
                        // selects AutoGenerate.
                        var vmset = this.providerFactory.VirtualMachineSummaryProvider.GetUnconfigured().ToList();

                        if (fromAutoConfiguration && autoConfigBrief != null)
                        {
                            // Only auto-configuration calls that carry a brief narrow the
                            // candidate set, using FilterOutAutoConfigVms with that brief.
                            vmset = FilterOutAutoConfigVms(vmset, autoConfigBrief);
                        }
                        if (vmset.Any())
                        {
                            foreach (var unconfiguredMinVmSummary in vmset)
                            {
                                if (!cloudSynchronizationEnabled || unconfiguredMinVmSummary.HostType != HostType.System)
                                {
                                    vmsToUpdate.Add(new VirtualMachineDei
                                    {
                                        HostId = unconfiguredMinVmSummary.HostId,
                                        VirtualMachineSystemId = unconfiguredMinVmSummary.VirtualMachineSystemId,
                                        VirtualMachineName = unconfiguredMinVmSummary.VirtualMachineName,
                                        VirtualMachineType = unconfiguredMinVmSummary.VirtualMachineType,
                                    });
                                }
                            }
                            // Creates the VM records before the toggle, so they exist as rows when
                            // SetVirtualMachinePrimaryDefaultLocationForUnassigned runs in the
                            // next unit of work.
                            ConfigCreateVirtualMachines(vmsToUpdate, false, out minInfo);
                        }
                    }
                }

                // Filled only on the secondary-default path. For primary or non-default toggles it
                // stays empty, and the cache call after the save receives empty lists.
                var virtualMachinesTouched = new List<VirtualMachineOffsiteLocationPool>();

                using (var configUow = this.providerFactory.Config.GetConfigUow(false))
                {
                    // Always runs, even when the assignment block below is skipped for
                    // auto-configuration calls that do not use AutoGenerate.
                    configUow.BackupLocationPools.ToggleDefault(backupLocationPoolId, isPrimary, isDefault);

                    if (!fromAutoConfiguration || (fromAutoConfiguration && autoConfigBrief != null && autoConfigBrief.VmsAssignMethodSelected == (int)VmSelectedMethod.AutoGenerate))
                    {
                        if (isDefault)
                        {
                            if (isPrimary)
                            {
                                // A primary default is written onto the VM rows themselves, not as
                                // offsite link rows, so nothing is added to
                                // virtualMachinesTouched.
                                configUow.VirtualMachines.SetVirtualMachinePrimaryDefaultLocationForUnassigned(backupLocationPoolId);
                            }
                            else
                            {
                                // For a secondary default, each VM with no secondary location gets
                                // its own link row to this pool. Each row is recorded so the
                                // cached summaries can be updated after the save.
                                var vmIdsWithoutSecondaryLocationSet =
                                    configUow.VirtualMachines.GetVirtualMachinesWithoutSecondaryLocationSet();
                                {
                                    foreach (var vmId in vmIdsWithoutSecondaryLocationSet)
                                    {
                                        var vmLocPools =
                                            new VirtualMachineOffsiteLocationPool(vmId, backupLocationPoolId);
                                        configUow.VirtualMachineOffsiteLocationPools.Insert(vmLocPools, isDefault);
                                        virtualMachinesTouched.Add(vmLocPools);
                                    }
                                }
                            }
                        }
                    }
                    
                    configUow.SaveChanges();
                }
                // Runs after SaveChanges, so the cache reflects committed rows. The same list is
                // passed as both the first and last arguments, and the call is made even when that
                // list is empty.
                providerFactory.VirtualMachineSummaryProvider.SetVirtualMachinesOffsiteBackupLocationPool(
                    virtualMachinesTouched, new List<string>(), new List<BackupLocationPool>(), virtualMachinesTouched);

                if (!skipConfigSync)
                {
                    OnConfigurationUpdateTrigger();
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                // The failure is traced and returned under code 011. Any VM records created
                // earlier through ConfigCreateVirtualMachines were saved in their own step and are
                // not covered by this error path.
                Tracer.Trace("Failed to Do Toggle Default location", ex, this);
                return Response.Map(ServiceReturnResult.Fail, new Exception("ALTERR_AGENTSERVICE_011", ex));
            }
        }
    

        public ServiceReturn ConfigGetOffsiteCopySettings(out OffsiteCopySetting offsiteCopySetting)
        {
            // Set before the try, so a failed read leaves the out value null.
            offsiteCopySetting = null;

            try
            {
                using (var configUow = this.providerFactory.Config.GetConfigUow(true))
                {
                    offsiteCopySetting = configUow.OffsiteCopySettings.Get();
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Fail, new Exception("ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_002", ex));
            }
        }

        /// <summary>
        /// Re-runs FixBackupPriorities and saves. Unlike the pool methods, this one does not call
        /// OnConfigurationUpdateTrigger.
        /// </summary>
        public ServiceReturn ConfigSetMultipleOffsiteCopiesEnabled(bool multipleOffsiteCopiesEnabled)
        {
            try
            {
                using (var configUow = this.providerFactory.Config.GetConfigUow(false))
                {
                    FixBackupPriorities(configUow);
                    configUow.SaveChanges();
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Fail, new Exception("ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_003", ex));
            }
        }

        public ServiceReturn ConfigGetAssignedOffsitePoolsForVm(string virtualMachineId, out List<string> offsitePoolIds)
        {
            // If the query throws, the caller still gets this empty list, not null. A VM with no
            // offsite links also yields an empty list.
            offsitePoolIds = new List<string>();
            try
            {
                using (var configUow = this.providerFactory.Config.GetConfigUow(true))
                {
                    offsitePoolIds = configUow.VirtualMachineOffsiteLocationPools.GetByVirtualMachineId(virtualMachineId).Select(vmPool => vmPool.BackupLocationPoolId).ToList();
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Fail, new Exception("ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_002", ex));
            }
        }

        public ServiceReturn ConfigGetDashboardFlags(out DashboardShortcuts shortcuts)
        {
            // Created before the try, so even on failure the caller gets an object with every flag
            // at its default.
            shortcuts = new DashboardShortcuts();
            try
            {
                using (var configUow = this.providerFactory.Config.GetConfigUow(true))
                {
                    // HasHosts counts only hosts of type Local. A null or empty ID list leaves it
                    // false.
                    var hostIds = configUow.Hosts.GetHostIdsOnly(HostType.Local);
                    if (hostIds != null && hostIds.Any())
                        shortcuts.HasHosts = true;
                    shortcuts.HasBackupLocations = configUow.BackupLocations.HasBackupLocations();
                    shortcuts.HasBackedUp = providerFactory.VirtualMachineSummaryProvider.AtLeastOneVMBackedUp();

                    // A VM that has been backed up implies it had an assigned location, so the
                    // assignment query is skipped.
                    if (shortcuts.HasBackedUp)
                        shortcuts.HasAssignedLocations = true;
                    else
                        shortcuts.HasAssignedLocations = configUow.VirtualMachines.AtLeastOneVMAssignedToBackupLocation();

                }

                //If no VMs are backed up, but there are actual backup activities in the job manager, we consider it an actual backup event
                //This signalises a first-time backup was performed.
                try
                {
                    // The fallback reads the job manager's activity-state database. Any progress
                    // container at all counts as a backup. This check has its own try, so a
                    // failure here is only logged, and the flags computed above are still returned
                    // as Success.
                    if (!shortcuts.HasBackedUp)
                    {
                        List<ProgressContainer> containers;
                        using (var context = this.activityStateDatabase.DbContext)
                        {
                            using (var uow = context.Object.CreateUnitOfWork(true))
                            {
                                containers = uow.ActivityState.Get();
                            }
                        }

                        if (containers.Count > 0)
                        {
                            shortcuts.HasBackedUp = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name,"Could not check whether there are pending operations from Job Manager", ex);
                }
                


                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Fail, new Exception("ALTERR_AGENTSERVICE_011", ex));
            }
        }

        /// <summary>
        /// With get set, dismissed is true whenever the RetentionNotificationSeen global exists at
        /// all, whatever value it holds. With get unset, the global is stored as true and saved,
        /// and dismissed stays false.
        /// </summary>
        public ServiceReturn RetentionNotificationFlag(string sessionToken, bool get, out bool dismissed)
        {
            dismissed = false;

            try
            {
                if (get)
                {
                    using (var configUow = providerFactory.Config.GetConfigUow(true))
                    {
                        var globalDismissed = configUow.Globals.Get(Globals.RetentionNotificationSeen);
                        dismissed = globalDismissed != null;
                    }
                }
                else
                {
                    using (var configUow = providerFactory.Config.GetConfigUow(false))
                    {
                        configUow.Globals.Set(Globals.RetentionNotificationSeen, true);
                        configUow.SaveChanges();
                    }
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Fail, new Exception("ALTERR_AGENTSERVICE_015", ex));
            }
        }

        public ServiceReturn ConfigGetHostDetailsOnly(string hostId, out Host host)
        {
            host = null;
            try
            {
                using (var configUow = this.providerFactory.Config.GetConfigUow(true))
                {
                    // Runs the same query as ConfigGetHostBase. This variant returns the host
                    // through an out parameter typed as Host.
                    host = configUow.Hosts.GetHostDetailsOnly(hostId);
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Fail, new Exception("ALTERR_AGENTSERVICE_018", ex));
            }
        }

        public ServiceReturn<HostBase> ConfigGetHostBase(string hostId)
        {
            HostBase host = null;
            try
            {
                using (var configUow = this.providerFactory.Config.GetConfigUow(true))
                {
                    host = configUow.Hosts.GetHostDetailsOnly(hostId);
                }

                // A null host, meaning none was found, is still returned as a success.
                return Response.MapSuccess(host);
            }
            catch (Exception ex)
            {
                return Response.Map<HostBase>(ServiceReturnResult.Fail, new Exception("ALTERR_AGENTSERVICE_018", ex));
            }
        }

        /// <summary>
        /// The dictionary key is the index of the name in hostNames, so the caller can match each
        /// result to its request. Names with no host are simply left out. Repeated names get
        /// separate keys. Each host found has its Cluster filled in from its ClusterId.
        /// </summary>
        public ServiceReturn ConfigHostExists(string sessionToken, List<string> hostNames,
           out Dictionary<int, Host> existingHosts)
        {
            existingHosts = new Dictionary<int, Host>();
            try
            {
                using (var configUow = this.providerFactory.Config.GetConfigUow(true))
                {
                    for (var i = 0; i < hostNames.Count; i++)
                    {
                        var host = configUow.Hosts.GetByHostName(hostNames[i]);
                        if (host != null)
                        {
                            host.Cluster = configUow.Clusters.Get(host.ClusterId);
                            existingHosts.Add(i, host);
                        }
                    }
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Fail,
                    new Exception("ALTERR_AGENTSERVICE_019", ex));
            }
        }

        public ServiceReturn<Host> ConfigHostExistsByAddress(string sessionToken, string hostAddress, bool includeRestoreHost)
        {
            try
            {
                using (var configUow = this.providerFactory.Config.GetConfigUow(false))
                {
                    // The existence check runs first. When no host has this address, null is
                    // returned as a success without loading anything.
                    if (!configUow.Hosts.ExistsByAddress(hostAddress))
                        return Response.MapSuccess((Host)null);
                    var host = configUow.Hosts.GetByHostAddress(hostAddress, includeRestoreHost: includeRestoreHost);
                    if (host != null)
                    {
                        host.Cluster = configUow.Clusters.Get(host.ClusterId);
                        return Response.MapSuccess(host);
                    }
                }
                // Reached when the address exists but GetByHostAddress returns null, for example
                // when includeRestoreHost is false and a restore host is what matches. The caller
                // gets a successful null.
                return Response.MapSuccess((Host)null);
            }
            catch (Exception ex)
            {
                return Response.Map<Host>(ServiceReturnResult.Fail,
                    new Exception("ALTERR_AGENTSERVICE_019", ex));
            }
        }

        public ServiceReturn ConfigGetClusters(string sessionToken, List<string> hostNames,
            out IEnumerable<HostClusterBase> hostClusters)
        {
            hostClusters = null;
            try
            {
                using (var configUow = this.providerFactory.Config.GetConfigUow(true))
                {
                    // Looks up clusters for the given host names in a single repository call.
                    hostClusters = configUow.Clusters.Get(hostNames);
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Fail,
                    new Exception("ALTERR_AGENTSERVICE_020", ex));
            }
        }

        public ServiceReturn ConfigGetCluster(string sessionToken, string clusterId,
            out HostCluster hostCluster, bool getHosts = false)
        {
            hostCluster = null;
            try
            {
                using (var configUow = this.providerFactory.Config.GetConfigUow(true))
                {
                    // getHosts is passed straight through, so whether member hosts are loaded
                    // depends on the caller.
                    hostCluster = configUow.Clusters.Get(clusterId, getHosts);
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Fail,
                    new Exception("ALTERR_AGENTSERVICE_020", ex));
            }
        }

        public ServiceReturn ConfigUpdateCluster(string sessionToken, HostClusterDei hostCluster, out bool success)
        {
            success = false;
            try
            {
                using (var configUow = this.providerFactory.Config.GetConfigUow(false))
                {
                    configUow.Clusters.Update(hostCluster);
                    configUow.SaveChanges();
                }

                // Set only after SaveChanges returns, so a failed update leaves success false
                // alongside the failed result.
                success = true;
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Fail,
                    new Exception("ALTERR_AGENTSERVICE_020", ex));
            }
        }

        /// <summary>
        /// This method has no try/catch and returns the repository result directly. Exceptions
        /// reach the caller instead of becoming a ServiceReturn, and the default
        /// ClusterType.Unknown is passed through unchanged.
        /// </summary>
        public IEnumerable<HostCluster> ConfigGetClustersByType(ClusterType clusterType = ClusterType.Unknown)
        {
            using (var configUow = this.providerFactory.Config.GetConfigUow(true))
            {
                return configUow.Clusters.GetDetailsOnly(clusterType);
            }
        }
    }
}
