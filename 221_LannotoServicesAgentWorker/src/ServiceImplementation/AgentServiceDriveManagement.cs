/*
 * Builds the list of virtual machines and backup versions that can be restored from a backup
 * location given by the caller, then prepares a paged view of that list.
 * UnConfiguredPagedRestorableData clears the shared restore caches and calls
 * UnconfiguredRestorableData for the unpaged result. It then regroups the entries per cluster and
 * virtual machine into cachedRestoreDetails and returns clones whose version lists are cut to the
 * requested limit. UnconfiguredRestorableData verifies the location and gathers restorable
 * machines only when the location reports Connected. It adds datastore lists for ESXi and Proxmox
 * hosts when machines of those types are present. Both methods report failure through a
 * ServiceReturn result instead of throwing, and they log any exception they catch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Providers.MspClient.Helpers;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation;

public partial class AgentService
{

/// <summary>
/// Fills restorableDataResponse and returns the outcome. The out value is assigned first, so
/// callers get a response object even on failure, but it holds nothing from the lookup when the
/// unpaged call fails.
/// </summary>
private Contracts.Data.Services.ServiceReturn UnConfiguredPagedRestorableData(
            WelleRix.Contracts.Dto.Instructions.PagedUnconfiguredRestorableDataInstruction unconfigured,
        out WelleRix.Contracts.Dto.InstructionResponses.PagedRestorableDataResponse restorableDataResponse)
        {
            restorableDataResponse = new WelleRix.Contracts.Dto.InstructionResponses.PagedRestorableDataResponse();
            try
            {
                // The three caches are emptied before the lookup, so a failed lookup leaves them
                // empty rather than holding data from an earlier location.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Clearing restore version cache");
                cachedRestoreDetails.Clear();
                cachedDataStore.Clear();
                cachedBackupLocations.Clear();

                // A null, zero or negative limit becomes int.MaxValue, so the per-group check
                // below never reports more versions and Take keeps every version. Note that the
                // instruction object itself is modified.
                if (unconfigured.Limit == null || unconfigured.Limit < 1)
                {
                    // Set to Max if not set to verify versions as we have a count limit now
                    unconfigured.Limit = int.MaxValue;
                }

                var serviceReturn = UnconfiguredRestorableData(unconfigured.BackupLocation, out var unpagedRestorableDataResponse);
                if (serviceReturn.ReturnResult != Contracts.Data.Services.ServiceReturnResult.Success)
                {
                    // Returns the lookup's own result unchanged, and nothing from the lookup is
                    // copied into restorableDataResponse.
                    return serviceReturn;
                }
                // The cache and the response share the Datastores and BackupLocations references
                // taken from the unpaged response rather than copies of them.
                cachedDataStore = unpagedRestorableDataResponse.Datastores;
                restorableDataResponse.Datastores = unpagedRestorableDataResponse.Datastores;
                cachedBackupLocations = unpagedRestorableDataResponse.BackupLocations;
                restorableDataResponse.BackupLocations = unpagedRestorableDataResponse.BackupLocations;

                foreach (var item in unpagedRestorableDataResponse.RestorableDataList)
                {
                    // Entries without any version are left out of both the cache and the paged
                    // response.
                    if (item.VersionDetails.Any())
                    {
                        //Build a cache of versions
                        var orderedversionDetails = item.VersionDetails.OrderByDescending(o => o.Version).ToList();

                        // The flag is always false at this point; the real value is computed per
                        // group below, once every entry for a virtual machine has been collected.
                        var hasMoreVersions = false;
                        // VersionDays is built from the full descending list, before any limit is
                        // applied.
                        var manipulatedRestorableData = new WelleRix.Contracts.Dto.InstructionResponses.PagedRestorableData
                        {
                            ClusterId = item.ClusterId,
                            HostId = item.HostId,
                            HostType = item.HostType,
                            VirtualMachineSystemId = item.VirtualMachineSystemId,
                            VirtualMachineName = item.VirtualMachineName,
                            HostName = item.HostName,
                            BackupLocationId = item.BackupLocationId,
                            BackupFolderPath = item.BackupFolderPath,
                            EcHash = item.EcHash,
                            LatestBackupResult = item.LatestBackupResult,
                            RestoreStatus = item.RestoreStatus,
                            VersionDetails = orderedversionDetails,
                            VersionDays = FormatVersionDetails(orderedversionDetails),
                            HasMoreVersions = hasMoreVersions
                        };
                        // Entries are grouped by the string form of the cluster and virtual
                        // machine identifier, so the same machine found more than once lands in
                        // one list.
                        var storageKey = new Vmb.SharedContracts.Data.Config.ClusterVmIdentifier { ClusterId = item.ClusterId, VirtualMachineSystemId = item.VirtualMachineSystemId }.ToString();
                        if (cachedRestoreDetails.ContainsKey(storageKey))
                        {
                            cachedRestoreDetails[storageKey].Add(manipulatedRestorableData);
                        }
                        else
                        {
                            cachedRestoreDetails.Add(storageKey, new List<WelleRix.Contracts.Dto.InstructionResponses.PagedRestorableData> { manipulatedRestorableData });
                        }
                    }

                }

                foreach (var restorableDataGroup in cachedRestoreDetails.Values)
                {
                    // The limit is compared with the total number of versions across all entries
                    // in a group. For example, two entries with 3 and 4 versions and a Limit of 5
                    // give a sum of 7, so both entries get HasMoreVersions true.
                    var hasMoreVersions = unconfigured.Limit > 0 && restorableDataGroup.Sum(s => s.VersionDetails.Count) > unconfigured.Limit;
                    foreach (var restorableData in restorableDataGroup)
                    {

                        var clone = restorableData.Clone();
                        // Take cuts each entry separately to Limit, not the group total, so in the
                        // example above the entries keep their 3 and 4 versions. A new list is
                        // assigned to the clone, so the cached entry's VersionDetails property is
                        // not reassigned.
                        clone.VersionDetails = clone.VersionDetails.Take(unconfigured.Limit.Value).ToList();
                        clone.HasMoreVersions = hasMoreVersions;

                        // Only clones reach the response, while cachedRestoreDetails keeps the
                        // ordered entries built above.
                        restorableDataResponse.RestorableDataList.Add(clone);
                    }
                }

                return Contracts.Mappers.Service.Response.Map(Contracts.Data.Services.ServiceReturnResult.Success);
            }
            catch (Exception exception)
            {
                // Exceptions are logged and turned into an Error result that carries the
                // exception; restorableDataResponse may already hold part of the copied data.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);
                return Contracts.Mappers.Service.Response.Map(Contracts.Data.Services.ServiceReturnResult.Error, exception);
            }
        }


        /// <summary>
        /// Produces the unpaged restorable data for a backup location. The response is non-null
        /// only when Success is returned.
        /// </summary>
        private Contracts.Data.Services.ServiceReturn UnconfiguredRestorableData(WelleRix.Contracts.Dto.PublicApi.BackupLocation.BackupLocationBrief instruction, out WelleRix.Contracts.Dto.InstructionResponses.RestorableDataResponse response)
        {
            response = null;
            try
            {
                Vmb.SharedContracts.Data.Config.BackupLocation backupLocation = null;
                Contracts.Data.LocationManagement.BackupLocationAvailablityStatus backupLocationAvailablityStatus = default;
                bool restoreLocation = false;
                BackupLocationHelper.VerifyBackupLocation(providerFactory, instruction, out backupLocation, out backupLocationAvailablityStatus, out restoreLocation);
                // The missing-location check is skipped for Other and InfinidatCloudSnapshot
                // locations; for every other type, a false restoreLocation ends the scan with
                // Error.
                if (backupLocation.LocationType != Lannoto.Vmb.SharedContracts.Data.Config.LocationType.Other && !restoreLocation && backupLocation.LocationType != Lannoto.Vmb.SharedContracts.Data.Config.LocationType.InfinidatCloudSnapshot)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Path: {instruction.LocationPath} does not exist - No need to scan");
                    return Contracts.Mappers.Service.Response.Map(Contracts.Data.Services.ServiceReturnResult.Error);
                }
                // Any status other than Connected falls through to the final Error return, with
                // response still null.
                if (backupLocationAvailablityStatus == Lannoto.Contracts.Data.LocationManagement.BackupLocationAvailablityStatus.Connected)
                {
                    //Find all virtual machines for restore
                    var restoreDetails = new List<Vmb.SharedContracts.Data.BackupData.VirtualMachineRestoreDetails>();
                    List<Vmb.SharedContracts.Data.BackupData.VirtualMachineRestoreDetails> virtualMachinesFromConfiguredLocation;
                    // The lookup uses the backupLocation produced by the verification helper, not
                    // the instruction passed in.
                    var virtualMachinesFromConfiguredLocationServiceReturn = GetVirtualMachinesAvailableForRestoreFromUnconfiguredLocation(backupLocation, out virtualMachinesFromConfiguredLocation);

                    // When the location lookup does not return Success, the response still succeeds,
                    // with no machines and no datastores.
                    if (virtualMachinesFromConfiguredLocationServiceReturn.ReturnResult == Contracts.Data.Services.ServiceReturnResult.Success)
                    {
                        // For Local and Network locations, the list from the lookup above is
                        // replaced by the list GetRestorableVirtualMachinesFromPaths writes to the
                        // same out variable.
                        if (instruction.LocationType == WelleRix.Contracts.Dto.Enums.Common.BackupLocationType.Local || instruction.LocationType == WelleRix.Contracts.Dto.Enums.Common.BackupLocationType.Network)
                        {
                            GetRestorableVirtualMachinesFromPaths(backupLocation, out virtualMachinesFromConfiguredLocation);
                        }
                        restoreDetails.AddRange(virtualMachinesFromConfiguredLocation);
                    }

                    // The response lists only the instruction's location as its backup location.
                    var RestorableDataList = new WelleRix.Contracts.Dto.InstructionResponses.RestorableDataResponse
                    {
                        BackupLocations = new List<WelleRix.Contracts.Dto.PublicApi.BackupLocation.BackupLocationBrief>() { instruction }
                    };
                    RestorableDataList.RestorableDataList.AddRange(Providers.MspClient.Mappers.RestoreableDataMapper.MapForRestore(restoreDetails, string.Empty));

                    //Get host datastore mappings
                    if (restoreDetails.Any(a => a.HostType == Vmb.SharedContracts.Data.Config.HostType.ESXI))
                    {
                        List<Vmb.SharedContracts.Data.Config.HostBase> hosts;
                        // The config unit of work is disposed as soon as the host list is read,
                        // before the datastore lookup runs.
                        using (var configUow = providerFactory.Config.GetConfigUow(true))
                        {
                            hosts = configUow.Hosts.GetHostDetailsOnly(Vmb.SharedContracts.Data.Config.HostType.ESXI, true, false).ToList();
                        }

                        Dictionary<Lannoto.Vmb.SharedContracts.Data.Config.HostBase, List<string>> dataStores;
                        GetVMwareHostsDatastores(hosts, out dataStores);
                        foreach (var item in dataStores)
                        {
                            // Datastores are keyed by host ID, and ESXi and Proxmox hosts are
                            // added to the same collection.
                            RestorableDataList.Datastores.Add(item.Key.ID, item.Value);

                        }
                    }

                    // Proxmox hosts are handled the same way as ESXi hosts above; each block runs
                    // only when at least one restorable machine has that host type.
                    if (restoreDetails.Any(a => a.HostType == Vmb.SharedContracts.Data.Config.HostType.Proxmox))
                    {
                        List<Vmb.SharedContracts.Data.Config.HostBase> hosts;
                        using (var configUow = providerFactory.Config.GetConfigUow(true))
                        {
                            hosts = configUow.Hosts.GetHostDetailsOnly(Vmb.SharedContracts.Data.Config.HostType.Proxmox, true, false).ToList();
                        }

                        Dictionary<Lannoto.Vmb.SharedContracts.Data.Config.HostBase, List<string>> dataStores;
                        GetProxmoxHostsDatastores(hosts, out dataStores);
                        foreach (var item in dataStores)
                        {
                            RestorableDataList.Datastores.Add(item.Key.ID, item.Value);
                        }
                    }
                    // The response is assigned only here, just before Success, so every earlier
                    // exit leaves it null.
                    response = RestorableDataList;


                    return Contracts.Mappers.Service.Response.Map(Contracts.Data.Services.ServiceReturnResult.Success);
                }

                // Reached when the location is verified but not Connected.
                return Contracts.Mappers.Service.Response.Map(Contracts.Data.Services.ServiceReturnResult.Error);
            }
            catch (Exception exception)
            {
                // As in the paged method, exceptions become an Error result carrying the
                // exception, and response remains null.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);
                return Contracts.Mappers.Service.Response.Map(Contracts.Data.Services.ServiceReturnResult.Error, exception);
            }
        }



}
