/*
 * Applies one batch of backup-location pool changes for virtual machines: deleting pools, setting
 * or clearing primary pools, and assigning VMs to offsite pools or removing them.
 * ConfigUpsertVirtualMachinesBackupLocation first runs the offsite limit check. It then makes
 * every config write inside a single unit of work and calls SaveChanges. Only after that does it
 * update verification status and VM summary data, delete drive shares that are no longer used, and
 * optionally trigger a configuration sync. FixBackupPriorities runs inside the same unit of work
 * after pools are deleted, so its renumbering is saved with them. CalculateOffsiteAssignments
 * projects how many offsite pools one VM would hold once the requested changes are applied.
 */
using Lannoto.Constants;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataVerification;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Mappers;
using Lannoto.Contracts.Mappers.Service;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.BackupAgent.Interface;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BackupLocationPool = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPool;
using BackupLocationParentHost = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationParentHost;
using LocalBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.LocalBackupLocation;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
    public partial class AgentService : IAgentService
    {
        /// <summary>
        /// Starts from the distinct pool IDs the VM is already assigned to. It adds each requested
        /// pool that lists the VM, is not already assigned and is not being deleted, then subtracts
        /// one for each unassign entry that lists the VM. Example: the VM holds A; offsitePools is
        /// {A:[vm], B:[vm]} and unassign is {A:[vm]}. That gives 1, plus 1 for B (A is skipped as
        /// existing), minus 1, so 1. The immutable count starts at zero, so it holds only the net
        /// immutable change.
        /// </summary>
        private (int VmOffsiteLocationCount, int VmWormImmutableOffsiteLocationCount) CalculateOffsiteAssignments(
            VirtualMachineBase virtualMachine,
            Dictionary<string, List<string>> offsitePools,
            List<string> deletedPools,
            Dictionary<string, List<string>> unassignVmsFromOffsitePools,
            List<VirtualMachineOffsiteLocationPool> virtualMachineOffsiteLocationPools,
            IEnumerable<BackupLocationPool> secondaryPools)
        {
            try
            {
                var virtualMachineOffsiteLocationPoolIds = virtualMachineOffsiteLocationPools.Where(
                    c => c.VirtualMachineId.Equals(
                        virtualMachine.ID, StringComparison.OrdinalIgnoreCase)).Select(s => s.BackupLocationPoolId).ToHashSet();
                var vmOffsiteLocationCount = virtualMachineOffsiteLocationPoolIds.Count;
                var vmImmutableOffsiteLocationCount = 0;
                foreach (KeyValuePair<string, List<string>> offsitePool in offsitePools)
                {
                    if (!virtualMachineOffsiteLocationPoolIds.Contains(offsitePool.Key))
                    {
                        // The pool lookup matches IDs with exact, case-sensitive equality and
                        // keeps only immutable pools. A non-null result therefore marks an
                        // immutable addition.
                        var secondaryPool = secondaryPools.FirstOrDefault(f => f.ID.Equals(offsitePool.Key) && f.IsImmutable());
                        if (offsitePool.Value != null
                            && offsitePool.Value.Any()
                            && !deletedPools.Contains(offsitePool.Key)
                            && offsitePool.Value.Contains(virtualMachine.ID))
                        {
                            vmOffsiteLocationCount++;
                            if (secondaryPool != null)
                            {
                                vmImmutableOffsiteLocationCount++;
                            }
                        }
                    }
                }

                // Decrements once for every listed pool that names the VM. It does not check
                // whether that pool was counted above.
                foreach (KeyValuePair<string, List<string>> offsitePoolForUnassignment in unassignVmsFromOffsitePools)
                {
                    if (offsitePoolForUnassignment.Value != null &&
                        offsitePoolForUnassignment.Value.Any() &&
                        offsitePoolForUnassignment.Value.Contains(virtualMachine.ID))
                    {
                        vmOffsiteLocationCount--;
                        var secondaryPool = secondaryPools.FirstOrDefault(f => f.ID.Equals(offsitePoolForUnassignment.Key) && f.IsImmutable());
                        if (secondaryPool != null)
                        {
                            vmImmutableOffsiteLocationCount--;
                        }
                    }
                }

                return (vmOffsiteLocationCount, vmImmutableOffsiteLocationCount);
            }
            catch (Exception ex)
            {
                // Logs the VM ID for context, then rethrows the original exception to the caller.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                    "Failed while calculating offsite assignments for virtual machine with id: " + virtualMachine.ID, ex);
                throw;
            }
        }

        /// <summary>
        /// The result is LimitExceeded when the limit check returns false, before any change is
        /// made. It is Error wrapping any exception thrown along the way, and Success otherwise.
        /// Share-deletion failures are only logged and do not change the result.
        /// </summary>
        public ServiceReturn ConfigUpsertVirtualMachinesBackupLocation(Dictionary<string, List<string>> primaryPools,
            Dictionary<string, List<string>> offsitePools, List<string> deletedPools, List<string> unassignPrimaryIds,
            Dictionary<string, List<string>> unassignVmsFromOffsitePools, bool syncConfig)
        {
            try
            {
                // Shares are collected while the unit of work is open but deleted only after it is
                // saved and disposed.
                var deletedShares = new List<LocalBackupLocation>();
                if (!VmOffsiteLocationLimitExceeded(offsitePools, deletedPools, unassignVmsFromOffsitePools, out var secondaryPools))
                {
                    return Response.Map(ServiceReturnResult.LimitExceeded, new Exception("ALTERR_AGENTSERVICE_565"));
                }

                // Collects the IDs of the backup locations in deleted pools. Their verification
                // status is removed after the save.
                var associationsToRemoveFromVmsImmutableCounter = new List<string>();
                var virtualMachineOffsiteLocationPoolsToAdd = new List<VirtualMachineOffsiteLocationPool>();
                // Stays null unless offsitePools has entries. In that case it is the full list of
                // assignments, which the assignment loop edits in memory.
                List<VirtualMachineOffsiteLocationPool> vmOffsiteLocationPoolsForBulkSetting = null;
                var virtualMachineOffsiteLocationPoolsToDelete = new List<VirtualMachineOffsiteLocationPool>();
                var secondaryPoolIds = new List<string>();

                using (var uow = this.providerFactory.Config.GetConfigUow(false))
                {
                    foreach (var poolId in deletedPools)
                    {
                        // For each location in a deleted pool, the code records its ID, deletes
                        // its reset flags and may mark its share for removal.
                        var backupLocations = uow.BackupLocations.GetByPoolId(poolId).ToList();
                        if (backupLocations.Count > 0)
                        {
                            var immutableBackupLocations = new List<string>();
                            foreach (var backupLocation in backupLocations)
                            {
                                associationsToRemoveFromVmsImmutableCounter.Add(backupLocation.ID);
                                if (backupLocation.IsImmutable)
                                {
                                    immutableBackupLocations.Add(backupLocation.ID);
                                }
                                uow.ResetFlags.Delete(backupLocation.ID);
                                try
                                {
                                    // A share is queued only when this location is the single one
                                    // using that shared path, so a path still used elsewhere is
                                    // kept. A failure here is logged and skipped, so the pool
                                    // deletion goes on.
                                    if (backupLocation is LocalBackupLocation localBackupLocation
                                        && !string.IsNullOrEmpty(localBackupLocation.SharedAsPath) &&
                                        uow.BackupLocations.GetBySharedPath(localBackupLocation.SharedAsPath)
                                            .Count() == 1)
                                    {
                                        deletedShares.Add(localBackupLocation);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                                        "Failed while processing backup location pool: " + poolId, ex);
                                }
                            }

                            // If any location in the pool was immutable, retention settings tied
                            // to the pool are reset and those locations' policies are changed to
                            // normal.
                            if (immutableBackupLocations.Count > 0)
                            {
                                uow.RetentionPolicies.ResetVirutalMachineSettingsRetention(poolId);
                                uow.RetentionPolicies.ChangeToNormalRetentionPolicies(immutableBackupLocations);
                            }
                        }
                    }

                    //handling when same time of retention policy exist
                    var retentionPolicies = uow.RetentionPolicies.GetSecondaryMutableRetentionPolicies();

                    // Groups the secondary mutable retention policies by RetentionDays and keeps
                    // the first policy of each group. For example, three policies with 30 days
                    // lose two.
                    foreach (var duplicateRetentionPolicy in retentionPolicies.GroupBy(c => c.RetentionDays))
                    {
                        if (duplicateRetentionPolicy.Count() > 1)
                        {
                            var retentionPolicyWithSameRetentionDaysToDelete = duplicateRetentionPolicy.Skip(1)
                                .Select(c => c.Id).ToList();
                            uow.RetentionPolicies.DeleteRetentionPolicies(
                                retentionPolicyWithSameRetentionDaysToDelete);
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                                $"Cleaned up {retentionPolicyWithSameRetentionDaysToDelete.Count()} duplicate Retention Policies with retention days of {duplicateRetentionPolicy.Key}");
                        }
                    }

                    // Copies the VM–pool pairs of the deleted pools before the pools themselves
                    // are deleted, so the summary data can be unset after the save.
                    virtualMachineOffsiteLocationPoolsToDelete.AddRange(uow.VirtualMachineOffsiteLocationPools.GetByBackupLocationPoolIds(deletedPools)
                        .Select(x =>
                            new VirtualMachineOffsiteLocationPool
                            {
                                VirtualMachineId = x.VirtualMachineId,
                                BackupLocationPoolId = x.BackupLocationPoolId
                            }));

                    uow.BackupLocationPools.Delete(deletedPools);

                    // Renumbers priorities only when a pool was removed. The update goes into this
                    // unit of work and is written by the SaveChanges below.
                    if (deletedPools.Any())
                    {
                        // Fixing backup priorities when removing offsite location
                        FixBackupPriorities(uow);
                    }

                    foreach (var primaryPool in primaryPools)
                    {
                        // Key.Any() checks for a non-empty pool ID string. A null VM list throws
                        // here, and the outer catch turns that into Error.
                        if (primaryPool.Key.Any() && primaryPool.Value.Any())
                        {
                            uow.VirtualMachines.UpdatePrimaryBackupLocationPool(primaryPool.Value, primaryPool.Key);
                        }
                    }
                    
                    var anyNewAssignments = false;
                    // Loads all assignments once. Pairs are matched on VM and pool ID ignoring
                    // case, and requested pairs with no stored assignment are skipped.
                    if (unassignVmsFromOffsitePools.Any())
                    {
                        var virtualMachineOffsitePools = uow.VirtualMachineOffsiteLocationPools.Get();
                        var vmsWithNewDefaultVm = new List<string>();
                        
                        foreach (var vmsFromOffsitePool in unassignVmsFromOffsitePools)
                        {
                            if (vmsFromOffsitePool.Key.Any() && vmsFromOffsitePool.Value.Any())
                            {
                                foreach (var vmFromPool in vmsFromOffsitePool.Value)
                                {
                                    var vmOffsiteLocationPool = virtualMachineOffsitePools.FirstOrDefault(x =>
                                        vmFromPool.Equals(x.VirtualMachineId, StringComparison.OrdinalIgnoreCase) &&
                                        vmsFromOffsitePool.Key.Equals(x.BackupLocationPoolId, StringComparison.OrdinalIgnoreCase));

                                    if (vmOffsiteLocationPool != null)
                                    {
                                        // A VM that loses an immutable pool is collected, so its
                                        // retention settings and immutable expiry date can be
                                        // reset below.
                                        var secondaryPool = secondaryPools.FirstOrDefault(f => f.ID.Equals(vmOffsiteLocationPool.BackupLocationPoolId, StringComparison.OrdinalIgnoreCase));
                                        if (secondaryPool != null && secondaryPool.IsImmutable())
                                        {
                                            vmsWithNewDefaultVm.Add(vmOffsiteLocationPool.VirtualMachineId);
                                        }
                                        
                                        uow.VirtualMachineOffsiteLocationPools.Delete(vmOffsiteLocationPool.ID);
                                        virtualMachineOffsiteLocationPoolsToDelete.Add(new VirtualMachineOffsiteLocationPool
                                        {
                                            VirtualMachineId = vmOffsiteLocationPool.VirtualMachineId,
                                            BackupLocationPoolId = vmOffsiteLocationPool.BackupLocationPoolId
                                        });
                                    }
                                }
                            }
                        }
                        
                        // This is the only place that sets anyNewAssignments, which later triggers
                        // CreateMissingRetentionPolicy.
                        if (vmsWithNewDefaultVm.Any())
                        {
                            anyNewAssignments = true;
                            
                            uow.VirtualMachines.UpsertBackupRetentionSettings(vmsWithNewDefaultVm, null, false);
                            providerFactory.VirtualMachineSummaryProvider.ResetImmutableExpiryDate(vmsWithNewDefaultVm);
                        }
                    }

                    if (offsitePools.Any())
                    {
                        var virtualMachineOffsitePools = uow.VirtualMachineOffsiteLocationPools.Get();
                        vmOffsiteLocationPoolsForBulkSetting = virtualMachineOffsitePools;
                        foreach (var offsitePool in offsitePools)
                        {
                            if (offsitePool.Key.Any() && offsitePool.Value.Any())
                            {
                                var secondaryPool = secondaryPools.FirstOrDefault(f => f.ID.Equals(offsitePool.Key, StringComparison.OrdinalIgnoreCase));
                                
                                foreach (var virtualMachineId in offsitePool.Value)
                                {
                                    // A VM that already has a default assignment to a different
                                    // pool loses it. Here the IDs are compared with ordinal
                                    // equality, unlike the unassignment lookup.
                                    var existingAssignment = virtualMachineOffsitePools.FirstOrDefault(vmPool => 
                                        vmPool.VirtualMachineId == virtualMachineId &&
                                        vmPool.AddedAsDefault && vmPool.BackupLocationPoolId != offsitePool.Key);

                                    if (existingAssignment != null)
                                    {
                                        // Means we are assigning a virtual machine to a new default pool
                                        // So we are cleaning up the old assignment if any
                                        uow.VirtualMachineOffsiteLocationPools.Delete(existingAssignment.ID);
                                        // Removing it from the in-memory list as well keeps the
                                        // checks for later VMs in step with the database.
                                        virtualMachineOffsitePools.Remove(existingAssignment);
                                    }

                                    // Inserts only when this VM–pool pair is missing. Adding the
                                    // new pair to the list stops a VM listed twice from being
                                    // inserted twice.
                                    if (virtualMachineOffsitePools.FirstOrDefault(vmPool =>
                                            vmPool.VirtualMachineId == virtualMachineId &&
                                            vmPool.BackupLocationPoolId == offsitePool.Key) == null)
                                    {
                                        var newAssignment = new VirtualMachineOffsiteLocationPool(virtualMachineId, offsitePool.Key);
                                        uow.VirtualMachineOffsiteLocationPools.Insert(newAssignment, false);
                                        virtualMachineOffsiteLocationPoolsToAdd.Add(newAssignment);
                                        virtualMachineOffsitePools.Add(newAssignment);
                                    }
                                }
                                
                                // For an immutable pool, the pool ID is recorded for the summary
                                // update. Every listed VM gets the immutable retention days of the
                                // pool's first backup location, and a null value throws into the
                                // outer catch.
                                if (secondaryPool.IsImmutable())
                                {
                                    secondaryPoolIds.Add(offsitePool.Key);
                                    uow.VirtualMachines.UpsertBackupRetentionSettings(offsitePool.Value, secondaryPool.BackupLocations[0].ImmutableRetentionDays.Value, true);
                                }
                            }
                        }
                    }

                    // Runs after the primary pool updates, so a VM listed both there and here ends
                    // up with no primary pool.
                    if (unassignPrimaryIds.Count > 0)
                    {
                        uow.VirtualMachines.UpdatePrimaryBackupLocationPool(unassignPrimaryIds, null);
                    }

                    if (anyNewAssignments)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Checking and creating any Missing Retention Policy");
                        uow.RetentionPolicies.CreateMissingRetentionPolicy();
                    }
                    
                    // Every write above is committed here. The steps after it read the saved
                    // state.
                    uow.SaveChanges();
                }

                // Runs after the unit of work is disposed and removes verification status for
                // every location of the deleted pools.
                providerFactory.DataVerificationDatabaseProvider.DeleteBackupLocationVerificationStatus(associationsToRemoveFromVmsImmutableCounter);

                // This needs to happen after SaveChanges()
                providerFactory.VirtualMachineSummaryProvider.UnSetVirtualMachinesOffsiteDataOfVmBackupLocationPool(virtualMachineOffsiteLocationPoolsToDelete, true);
                // Receives the new assignments, the immutable pool IDs, all secondary pools and
                // the edited assignment list, which is null when no offsite pools were given.
                providerFactory.VirtualMachineSummaryProvider.SetVirtualMachinesOffsiteBackupLocationPool(virtualMachineOffsiteLocationPoolsToAdd, secondaryPoolIds, secondaryPools, vmOffsiteLocationPoolsForBulkSetting);
                // Raises the update handler directly, passing null for both sender and arguments.
                VirtualMachineSummaryProviderUpdateMspEventHandler(null, null);

                // A share with no connected host is deleted locally. Otherwise the backup agent on
                // that host is called through a proxy connection. Each failure is logged per share
                // and the loop continues.
                foreach (var deletedShare in deletedShares)
                {
                    try
                    {
                        if (deletedShare.ConnectedToHost == null)
                        {
                            providerFactory.AgentEnvironmentProvider.DeleteDriveShare(deletedShare);
                        }
                        else
                        {
                            ServiceReturn response = null;
                            IServiceConnectionDetails connectionDetails = connectionManager.GetConnectionByHostId(deletedShare.ConnectedToHost.ID);
                            // The lambda below uses this local copy of the share.
                            var location = deletedShare;
                            backupAgentProxyHelper.OpenConnection(connectionDetails,
                                (IBackupAgentService serviceProxy) =>
                                {
                                    response = serviceProxy.DeleteDriveShare(string.Empty, BackupLocationParentHost.CopyAsHost(location.ConnectedToHost), location);
                                });

                            // If the callback never ran, response is still null and reading it
                            // throws. The catch below logs that as a failed share deletion.
                            if (response.ReturnResult != ServiceReturnResult.Success)
                            {
                                logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Could not delete the share: {deletedShare}. ReturnResult = {response.ReturnResult}, ReturnMessage = {response.ReturnMessage}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Could not delete the share: {deletedShare}", ex);
                    }
                }

                // Triggers a configuration sync only when the caller asks for one, after all local
                // changes are done.
                if (syncConfig)
                {
                    OnConfigurationUpdateTrigger();
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                // Wraps the original exception under the error code, so the cause stays available
                // to the caller.
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_042", ex));
            }
        }

        /// <summary>
        /// Returns null when uow is null, multiple offsite locations are disabled, no pools exist,
        /// or any error occurs. Otherwise it returns the renumbered pools. Pools that have a
        /// priority are sorted ascending, followed by pools without one, and all are numbered from
        /// 1. Example: priorities 2 and 5 plus one unset become 1, 2 and 3.
        /// </summary>
        private IEnumerable<BackupLocationPool> FixBackupPriorities(IConfigUow uow)
        {
            try
            {
                if (uow == null)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Unable to fix backup priorities of offsite locations - invalid parameter specified");
                    return null;
                }

                var offsiteCopySettings = uow.OffsiteCopySettings.Get();
                if (!offsiteCopySettings.MultipleLocationsEnabled)
                {
                    return null;
                }

                var backupLocationPools = uow.BackupLocationPools.Get(false);
                if (backupLocationPools == null || !backupLocationPools.Any())
                {
                    return null;
                }
                
                // This query is lazy. It is evaluated by Any and AddRange before any priority is
                // changed, so it still sees the original null values.
                var poolsWithoutBackupPriority = backupLocationPools.Where(pool => !pool.BackupPriority.HasValue);
                var updatedPools = backupLocationPools.Where(pool => pool.BackupPriority.HasValue).OrderBy(pool => pool.BackupPriority).ToList();

                if (poolsWithoutBackupPriority.Any())
                {
                    updatedPools.AddRange(poolsWithoutBackupPriority);
                }

                // Adjusts priority sequence to start from 1 and be sequential
                int adjustedPriority = 1;
                foreach (var pool in updatedPools)
                {
                    pool.BackupPriority = adjustedPriority;
                    adjustedPriority++;
                }

                // Only queues the update in the caller's unit of work. Nothing is saved until the
                // caller calls SaveChanges.
                uow.BackupLocationPools.Update(updatedPools);

                return updatedPools;
            }
            catch (Exception e)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Error while fixing backup priorities of offsite locations", e);
                // Errors are logged and swallowed, so a failed renumbering does not stop the pool
                // deletion that called this method.
                return null;
            }
        }
    }
}
