/*
 * Builds the list of backed-up virtual machine versions available for restore, serves it in pages,
 * and switches an MSP activity mode that also empties the restore cache. ConfiguredRestorableData
 * reads VMware and Proxmox hosts for their datastores and scans every non-S3 location in each
 * backup location pool, merging versions per VM and location. ConfiguredPagedRestorableData either
 * clears the shared caches and runs that full scan, storing results under a cluster/VM key, or
 * serves date-filtered, skipped and limited copies from the cache. The three cache fields are
 * shared with SetMspActiveMode, which clears them when MSP active mode ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Timers;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Logging;
using Lannoto.Contracts.Data.ProfileMigration;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.MspClient;
using Lannoto.Contracts.Mappers;
using Lannoto.Contracts.Mappers.Service;
using Lannoto.Providers.Config;
using Lannoto.Providers.Metrics;
using Lannoto.Services.Agent.Interface;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.History;
using WelleRix.Contracts.Dto.Instructions;
using WelleRix.Contracts.Dto.InstructionResponses;
using WelleRix.Contracts.Dto.PublicApi.BackupLocation;
using WelleRix.Contracts.Dto.PublicApi.Infrastructure;
using Repositories = Lannoto.Contracts.Interfaces.Config.Repositories;
using Constants = WelleRix.Contracts.Dto.Constants.Constants;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Providers.MspClient;
using Lannoto.Providers.MspClient.Helpers;
using Lannoto.Providers.MspClient.Mappers;
using Lannoto.Providers.ProfileMigration;
using BackupLocationPool = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPool;
using ClusterVmIdentifier = Lannoto.Vmb.SharedContracts.Data.Config.ClusterVmIdentifier;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using LocationType = Lannoto.Vmb.SharedContracts.Data.Config.LocationType;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
    public partial class AgentService : IAgentService, IAgentConnectivity, IAgentConfiguration, IAgentInstallers, IAgentCharts,
        IAgentCallbacks, IAgentLicensing, IAgentVirtualMachineSummary, IAgentHostEnvironment, IAgentErrorHistory,
        IAgentErrorReport, IAgentHistory, IAgentDriveManagement, IAgentExchangeItemLevelRestore, IAgentReports,
        IAgentInstantBoot, IAgentNotifications, IAgentMspLink, IAgentJobManagement, IAgentItemLevelRestore,
        IAgentFileSystem, IAgentActivity, IAgentRestoreOperations, IAgentMaintenance, IAgentCentralMonitoringConsole,
        IAgentDataVerification, IAgentReplication, IAgentProxySettings, IAgentProfileMigration
    {
        /// <summary>
        ///     Whether the agent is in MSP active mode i.e. started to send storage consumption on demand
        /// </summary>
        /// <param name="active">
        ///     True to enable MSP active mode and send storage consumption
        ///     False to end MSP active mode
        /// </param>
        private void SetMspActiveMode(bool active)
        {
            // The flag is set before the timer work, so it changes even when a timer already
            // exists or none was running.
            mspActiveMode = active;

            if (active)
            {
                // A timer is created only once, so repeated calls with true do not stack timers;
                // storage statistics are still sent on every such call.
                if (mspActivityTimer == null)
                {
                    Tracer.Info("Enabling MSP timer to send CMC activity", this);

                    // The interval is 3000 ms and Start enables the timer; with the default
                    // AutoReset it raises MspActvityTimerElapsedEvent every three seconds until
                    // stopped.
                    mspActivityTimer = new System.Timers.Timer(3000) { Enabled = false };
                    mspActivityTimer.Elapsed += MspActvityTimerElapsedEvent;
                    mspActivityTimer.Start();
                }

                //Send storage statistics
                mspProvider.SafeSendStorageStatistics(true);
            }
            else
            {
                // Emptying the restore cache means the next paged request for a single VM finds no
                // cached key and falls back to a full search.
                cachedRestoreDetails.Clear();
                cachedDataStore.Clear();
                cachedBackupLocations.Clear();

                if (mspActivityTimer != null)
                {
                    Tracer.Info("Stopping MSP timer to send CMC activity", this);

                    // Stopped before disposal and then set to null, so a later activation builds a
                    // fresh timer.
                    mspActivityTimer?.Stop();
                    mspActivityTimer?.Dispose();
                    mspActivityTimer = null;
                }
            }
        }

        /// <summary>
        /// Reduces version details to one entry per distinct calendar day, e.g. two versions on one
        /// day and one on the next give two entries.
        /// </summary>
        private List<DateTime> FormatVersionDetails(List<RestorableDataVersionDetails> versionDetails)
        {
            var result = new HashSet<DateTime>();

            foreach (var versionDetail in versionDetails)
            {
                var formattedVersion = versionDetail.FormatRestorableDataVersionDetails().Date;

                if (!result.Contains(formattedVersion)) result.Add(formattedVersion);
            }

            return result.ToList();
        }

        /// <summary>
        /// Returns restorable versions for the requested VMs, either by a fresh scan that refills
        /// the cache or by paging over cached entries.
        /// </summary>
        private ServiceReturn ConfiguredPagedRestorableData(PagedConfiguredRestorableDataInstruction configured,
            out PagedRestorableDataResponse restorableDataResponse)
        {
            // Assigned before the try so the out value exists on every return, including the error
            // path.
            restorableDataResponse = new PagedRestorableDataResponse();

            try
            {
                //If restore is requesting restorables for only one vm that specific vm should
                //have been cached when browsing restorable data. 

                //If it isn't, force refresh and rebrowse locations.
                var vmCacheIsInvalid = configured.VirtualMachines.Count == 1 &&
                                       !cachedRestoreDetails.ContainsKey(new ClusterVmIdentifier
                                       {
                                           ClusterId = configured.VirtualMachines[0].ClusterId,
                                           VirtualMachineSystemId = configured.VirtualMachines[0].VirtualMachineSystemId
                                       }.ToString());

                //Use this for now. We will do limits after search
                if (configured.Limit == null || configured.Limit < 1) configured.Limit = int.MaxValue;

                //If unbounded, do a full search
                if (configured.StartDate == null || configured.VirtualMachines.Count > 1 || vmCacheIsInvalid)
                {
                    // A full search runs when there is no start date, when more than one VM is
                    // requested, or when the single requested VM is not cached; Limit has already
                    // been forced to at least 1 by this point.
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Clearing restore cache and doing a clean search.");

                    cachedRestoreDetails.Clear();
                    cachedDataStore.Clear();
                    cachedBackupLocations.Clear();

                    // The scan returns one entry per VM per backup location in which that VM was
                    // found.
                    var configuredRestorableDataResponse = ConfiguredRestorableData(configured.VirtualMachines, out RestorableDataResponse restorableDataResponseTemp);

                    // Any result other than Success is passed through as is, and the
                    // cache stays cleared.
                    if (configuredRestorableDataResponse.ReturnResult != ServiceReturnResult.Success)
                        return configuredRestorableDataResponse;

                    // The cache keeps the scan's own collections, which are also handed out in the
                    // response below.
                    cachedDataStore = restorableDataResponseTemp.Datastores;
                    cachedBackupLocations = restorableDataResponseTemp.BackupLocations;

                    foreach (var restorableData in restorableDataResponseTemp.RestorableDataList)
                    {
                        // VMs without versions are neither cached nor returned, so a later
                        // single-VM request for one of them triggers another full search.
                        if (restorableData.VersionDetails.Any())
                        {
                            // Cached versions are kept newest first, which the later Take and Skip
                            // rely on.
                            var versionDetail = restorableData.VersionDetails
                                .OrderByDescending(o => o.Version)
                                .ToList();

                            //Add to cache the vm and all versions found. Limiting can then
                            //be done on a cached response.
                            var currentPagedRestorableData = new PagedRestorableData
                            {
                                ClusterId = restorableData.ClusterId,
                                HostId = restorableData.HostId,
                                HostType = restorableData.HostType,
                                VirtualMachineSystemId = restorableData.VirtualMachineSystemId,
                                VirtualMachineName = restorableData.VirtualMachineName,
                                HostName = restorableData.HostName,
                                BackupLocationId = restorableData.BackupLocationId,
                                BackupFolderPath = restorableData.BackupFolderPath,
                                EcHash = restorableData.EcHash,
                                LatestBackupResult = restorableData.LatestBackupResult,
                                RestoreStatus = restorableData.RestoreStatus,
                                VersionDetails = versionDetail,
                                VersionDays = FormatVersionDetails(versionDetail),
                                HasMoreVersions = false
                            };

                            var vmId =
                                new ClusterVmIdentifier
                                {
                                    ClusterId = restorableData.ClusterId, VirtualMachineSystemId =
                                        restorableData.VirtualMachineSystemId
                                }.ToString();

                            // One VM key can hold several entries, one for each backup location
                            // where that VM was found.
                            if (cachedRestoreDetails.ContainsKey(vmId))
                                cachedRestoreDetails[vmId].Add(currentPagedRestorableData);
                            else
                                cachedRestoreDetails.Add(vmId, new List<PagedRestorableData>
                                {
                                    currentPagedRestorableData
                                });
                        }
                    }

                    //Apply paging to cached response
                    restorableDataResponse.Datastores = cachedDataStore;
                    restorableDataResponse.BackupLocations = cachedBackupLocations;

                    foreach (var restorablesPerVm in cachedRestoreDetails.Values)
                    {
                        // The version count is summed over all locations of the VM; with 4 and 3
                        // versions and a limit of 5 the total is 7, so both entries get
                        // HasMoreVersions true although Take(5) keeps all 4 and all 3.
                        var restorablesTotalVersions =
                            restorablesPerVm.Sum(s => s.VersionDetails.Count);
                        var hasMoreVersions = restorablesTotalVersions > configured.Limit;

                        foreach (var cachedVm in restorablesPerVm)
                        {
                            // The trimmed list is assigned to the clone, so the cached entry keeps
                            // its full version list for later paged calls.
                            var cloneCachedVm = cachedVm.Clone();
                            // Limit cannot be null here because it was normalised earlier, so Take
                            // always receives at least 1.
                            cloneCachedVm.VersionDetails =
                                cloneCachedVm.VersionDetails.OrderByDescending(o => o.Version)
                                    .Take(configured.Limit ?? 0).ToList();
                            cloneCachedVm.HasMoreVersions = hasMoreVersions;

                            restorableDataResponse.RestorableDataList.Add(cloneCachedVm);
                        }
                    }

                    return Response.Map(ServiceReturnResult.Success);
                }

                //Refreshed cache can then be interacted with from cache with paging
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Using restore cache");
                // Datastores and locations come from the last full search, not from a new host
                // query.
                restorableDataResponse.Datastores = cachedDataStore;
                restorableDataResponse.BackupLocations = cachedBackupLocations;
                // In this branch the list holds at most one VM, and when present its key was
                // already found in the cache.
                var requestedVms = configured.VirtualMachines.Select(virtualMachine => new ClusterVmIdentifier
                {
                    ClusterId = virtualMachine.ClusterId, VirtualMachineSystemId =
                        virtualMachine.VirtualMachineSystemId
                }).ToList();

                // Paging starts at the newest version unless the caller asks to skip some.
                if (configured.Skip == null)
                    configured.Skip = 0;

                // Without an end date the range covers only the start date's day.
                if (configured.EndDate == null)
                    configured.EndDate = configured.StartDate;

                foreach (var vmId in requestedVms)
                    if (cachedRestoreDetails.ContainsKey(vmId.ToString()))
                        foreach (var cachedVm in cachedRestoreDetails[vmId.ToString()])
                        {
                            var cloneCachedVm = cachedVm.Clone();
                            // Both sides are cut to whole days and the range is inclusive, so a
                            // start time of 15:00 still includes a version taken earlier that same
                            // day.
                            IEnumerable<RestorableDataVersionDetails> filteredVersionDates =
                                cloneCachedVm.VersionDetails.Where(w =>
                                    w.FormatRestorableDataVersionDetails().Date >= configured.StartDate.Value.Date &&
                                    w.FormatRestorableDataVersionDetails().Date <= configured.EndDate.Value.Date);

                            // Limit is at least 1 here, so Skip and Take always apply, and they
                            // apply to each location entry on its own rather than across the VM's
                            // entries; HasMoreVersions is not recalculated in this branch.
                            if (configured.Limit != null && configured.Limit > 0)
                                filteredVersionDates =
                                    filteredVersionDates.Skip(configured.Skip.Value).Take(configured.Limit.Value);

                            // ToList runs the deferred filter once and stores the result on the
                            // clone.
                            cloneCachedVm.VersionDetails = filteredVersionDates.ToList();

                            restorableDataResponse.RestorableDataList.Add(cloneCachedVm);
                        }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                // Any exception is logged and returned as UnknownError; the out response may
                // already hold some entries.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return Response.Map(ServiceReturnResult.UnknownError, ex);
            }
        }

        /// <summary>
        /// Collects datastores per host, the usable backup locations, and for the selected VMs the
        /// restorable versions in each location.
        /// </summary>
        private ServiceReturn ConfiguredRestorableData(List<VirtualMachineIdentifier> virtualMachines,
            out RestorableDataResponse restorableDataResponse)
        {
            restorableDataResponse = new RestorableDataResponse();

            try
            {
                //Get all datastores and locations
                var restorableData = new List<RestorableData>();
                // Keyed by host ID; Dictionary.Add throws on a repeated key, which the outer catch
                // turns into UnknownError.
                var datastores = new Dictionary<string, List<string>>();
                var backupLocations = new List<BackupLocationBrief>();

                var selectedVirtualMachines = virtualMachines.Select(virtualMachine => new ClusterVmIdentifier
                {
                    ClusterId = virtualMachine.ClusterId,
                    VirtualMachineSystemId = virtualMachine.VirtualMachineSystemId
                }).ToList();

                List<HostBase> vmwareHosts;
                List<HostBase> proxmoxHosts;

                // Both host lists are materialised with ToList before the unit of work is
                // disposed.
                using (var uow = providerFactory.Config.GetConfigUow(true))
                {
                    vmwareHosts = uow.Hosts.GetHostDetailsOnly(HostType.VMware, true, false).ToList();
                    proxmoxHosts = uow.Hosts.GetHostDetailsOnly(HostType.Proxmox, true, false).ToList();
                }

                ConfigGetBackupLocationPools(out IEnumerable<BackupLocationPool> backupLocationPools, null, false);


                if (vmwareHosts.Any())
                {
                    GetVMwareHostsDatastores(vmwareHosts, out Dictionary<HostBase, List<string>> ipDatastores);
                    foreach (var entry in ipDatastores) datastores.Add(entry.Key.ID, entry.Value);
                }

                if (proxmoxHosts.Any())
                {
                    GetProxmoxHostsDatastores(proxmoxHosts, out Dictionary<HostBase, List<string>> ipDatastores);
                    foreach (var entry in ipDatastores) datastores.Add(entry.Key.ID, entry.Value);
                }

                // Each location has its own try, so a failing location is logged and the scan
                // moves on; entries added from that location before the failure remain.
                foreach (var backupLocationPool in backupLocationPools)
                    foreach (var location in backupLocationPool.BackupLocations)
                        try
                        {
                            // S3 locations are skipped before being added to the location list, so
                            // they appear nowhere in the response.
                            if (location.LocationType == LocationType.S3)
                            {
                                logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"S3 Locations are currently not supported by CP, therefore backup location {location.ID} will not be scanned for restorable versions.");
                                continue;
                            }

                            // The location is listed before it is scanned, so it still appears
                            // when its scan fails or returns nothing; the flag is true for
                            // locations in non-primary pools.
                            backupLocations.Add(BackupLocationMapper.MapBackupLocation(location,
                                !backupLocationPool.IsPrimary));

                            GetVirtualMachinesAvailableForRestoreFromConfiguredLocation(location,selectedVirtualMachines,out var virtualMachinesAvailableForRestore);

                            // A null result means the location has nothing to contribute and is
                            // passed over.
                            if (virtualMachinesAvailableForRestore == null) continue;

                            foreach (var currentRestorableVersion in virtualMachinesAvailableForRestore)
                            {
                                // A match needs the same VM ID ignoring case, the same cluster ID
                                // compared exactly, and the same location; entries with an empty
                                // VM or cluster ID never match, so each such version creates its
                                // own entry.
                                var existingIndex = restorableData.FindIndex(x =>
                                    !string.IsNullOrEmpty(x.VirtualMachineSystemId) && x.VirtualMachineSystemId
                                        .Equals(currentRestorableVersion.VirtualMachineSystemId, StringComparison.OrdinalIgnoreCase) && 
                                        !string.IsNullOrEmpty(x.ClusterId) && x.ClusterId.Equals(currentRestorableVersion.ClusterId) && 
                                        x.BackupLocationId.Equals(location.ID)); //look up current Vm ID in the list of collected Restorable data

                                // The same VM found in two locations therefore yields two separate
                                // entries.
                                if (existingIndex < 0)
                                {
                                    restorableData.Add(RestoreableDataMapper.MapForRestore(
                                        currentRestorableVersion,
                                        location.ID)); //If not found then it doesn't exist yet add it
                                }
                                else
                                {
                                    // Version details are appended unsorted; the paged method
                                    // orders them itself before caching.
                                    restorableData[existingIndex].VersionDetails.AddRange(
                                        RestoreableDataMapper.MapVersionsForRestore(
                                            currentRestorableVersion)); //Add the restorable data to an existing entry
                                    restorableData[existingIndex].Versions.AddRange(currentRestorableVersion.Versions);
                                    // Only the plain Versions list is re-sorted newest first after
                                    // merging.
                                    restorableData[existingIndex].Versions =
                                        restorableData[existingIndex].Versions.OrderByDescending(x => x)
                                            .ToList(); //Sort versions newest to oldest
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Failures per location are traced with the pool and location IDs and
                            // do not fail the whole call.
                            Tracer.Info(
                                $"{backupLocationPool.ID} {location.ID} Failed to get Restore Versions", ex, this);
                        }

                // Results are assigned only after every pool and location has been processed.
                restorableDataResponse.RestorableDataList = restorableData;
                restorableDataResponse.Datastores = datastores;
                restorableDataResponse.BackupLocations = backupLocations;

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                // Errors outside the per-location loops, such as host or pool reads, end the call
                // with UnknownError and an empty response.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return Response.Map(ServiceReturnResult.UnknownError, ex);
            }
        }
    }

}
