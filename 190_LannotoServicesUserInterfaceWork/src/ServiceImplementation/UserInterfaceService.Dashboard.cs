/*
 * Serves the dashboard's backup-location operations through the agent service: listing location
 * pools with optional virtual machine summaries, reading one pool, saving a pool after an
 * existence check, and reassigning virtual machines among pools. Every method runs its agent calls
 * inside a delegate passed to ServiceExecute and records each call's result in a captured local.
 * After the wrapper returns, each method picks the result to report in a fixed order, starting
 * with a wrapper failure. GetBackupLocationAssignmentDictionaries turns per-VM flags into
 * pool-keyed lists of VM ids, which UpdateVirtualMachinesBackupLocation computes before opening
 * the proxy and passes to the upsert call.
 */
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Data.Notifications;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Lannoto.Services.Agent.Interface;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation;

public partial class UserInterfaceService
{
    public ServiceReturn<IEnumerable<BackupLocationPoolBrief>> GetPrimaryPools(bool? isPrimary, bool mapSubscribers, bool mapVirtualMachineSummaries)
    {
        ServiceReturn backupLocationPoolsResult = null;
        IEnumerable<BackupLocationPool> backupLocationPools = null;
        ServiceReturn summaryResult = null;
        IEnumerable<VirtualMachineSummary> summaryVirtualMachines = null;

        ServiceReturn serviceReturn = ServiceExecute(delegate (IAgentService serviceProxy)
        {
            backupLocationPoolsResult = serviceProxy.ConfigGetBackupLocationPools(Session.Instance.SessionToken, ref backupLocationPools, isPrimary, mapSubscribers);
            // Summaries are fetched in the same delegate only on request; otherwise summaryResult
            // stays null, which the later check treats as nothing to report.
            if (mapVirtualMachineSummaries)
            {
                summaryResult = serviceProxy.GetVirtualMachineSummary(Session.Instance.SessionToken, new List<ClusterVmIdentifier>(), out summaryVirtualMachines);
            }
        });

        if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
        {
            return new ServiceReturn<IEnumerable<BackupLocationPoolBrief>>(null, serviceReturn);
        }
        if (backupLocationPoolsResult.ReturnResult != ServiceReturnResult.Success)
        {
            return new ServiceReturn<IEnumerable<BackupLocationPoolBrief>>(null, backupLocationPoolsResult);
        }
        if (summaryResult != null && summaryResult.ReturnResult != ServiceReturnResult.Success)
        {
            return new ServiceReturn<IEnumerable<BackupLocationPoolBrief>>(null, summaryResult);
        }

        // On success the status returned is the wrapper's result, and summaryVirtualMachines is
        // still null here when summaries were not requested.
        return new ServiceReturn<IEnumerable<BackupLocationPoolBrief>>(MappersHelper.MapPrimaryLocationPools(backupLocationPools, isPrimary, mapSubscribers, mapVirtualMachineSummaries, summaryVirtualMachines), serviceReturn);
    }

    /// <summary>
    /// The inner lookup's result is not tested here. Once the wrapper succeeds, that result becomes
    /// the returned status alongside whatever pool was filled in, so callers must check it.
    /// </summary>
    private ServiceReturn<BackupLocationPool> GetBackupLocationPool(string backupLocationPoolId)
    {
        ServiceReturn backupLocationPoolResult = null;
        BackupLocationPool backupLocationPool = null;

        ServiceReturn serviceReturn = ServiceExecute(delegate (IAgentService serviceProxy)
        {
            backupLocationPoolResult = serviceProxy.ConfigGetBackupLocationPool(Session.Instance.SessionToken, backupLocationPoolId, ref backupLocationPool, true);
        });

        if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
        {
            return new ServiceReturn<BackupLocationPool>(null, serviceReturn);
        }
        return new ServiceReturn<BackupLocationPool>(backupLocationPool, backupLocationPoolResult);
    }

    public ServiceReturn UpdatePrimaryPools(BackupLocationPoolBrief backupLocationPool)
    {
        ServiceReturn existsResult = null;
        string existingBackupLocationpoolId = null;
        ServiceReturn poolUpdateResult = null;
        IEnumerable<BackupLocationPool> updatedPoolList = null;
        bool driveRotationSameVolumeSerialNumberDetected = false;

        ServiceReturn serviceReturn = ServiceExecute(delegate (IAgentService serviceProxy)
        {
            // Locations are normalized by FixBackupLocationsPath and assigned back onto the brief
            // before it is mapped, so the existence check and the upsert both see the normalized
            // paths.
            backupLocationPool.BackupLocations = FixBackupLocationsPath(backupLocationPool.BackupLocations).ToList();
            IEnumerable<BackupLocationPool> list = new List<BackupLocationPool> { BackupLocationMapper.MapBackupLocationPool(backupLocationPool) };
            existsResult = serviceProxy.ConfigBackupLocationPoolExists(Session.Instance.SessionToken, list.First(), ref existingBackupLocationpoolId);

            // The pool is upserted only when the existence check returned null or succeeded with
            // no existing id. When an existing id comes back, nothing is written and the method
            // ends up returning the wrapper's result.
            if (existsResult == null || (existsResult.ReturnResult == ServiceReturnResult.Success && string.IsNullOrEmpty(existingBackupLocationpoolId)))
            {
                poolUpdateResult = serviceProxy.ConfigUpsertBackupLocationPools(Session.Instance.SessionToken, list, ref updatedPoolList);
                if (poolUpdateResult.ReturnResult != ServiceReturnResult.Success)
                {
                    // The ?. guard lets a failure without a message or items pass without a null
                    // dereference, and only error code ALTERR_AGENTSERVICE_469 sets the flag.
                    if (poolUpdateResult.ReturnMessage?.Items != null && poolUpdateResult.ReturnMessage.Items.Any(x => x.ErrorCode == "ALTERR_AGENTSERVICE_469"))
                    {
                        driveRotationSameVolumeSerialNumberDetected = true;
                    }
                }
            }
        });

        // That code takes priority over every other result and is returned as a new custom
        // ServiceReturn carrying only the code. Next come an upsert failure, then an
        // existence-check failure, then the wrapper's result.
        if (driveRotationSameVolumeSerialNumberDetected)
        {
            return new ServiceReturn(custom: true, "ALTERR_AGENTSERVICE_469");
        }
        if (poolUpdateResult != null && poolUpdateResult.ReturnResult != ServiceReturnResult.Success)
        {
            return poolUpdateResult;
        }
        if (existsResult != null && existsResult.ReturnResult != ServiceReturnResult.Success)
        {
            return existsResult;
        }

        return serviceReturn;
    }

    /// <summary>
    /// Pre-verifies credentials when given, creates new VMs, applies pool assignments, grants
    /// reset-flag permission and syncs retention, all within one ServiceExecute call. Later steps
    /// depend on the earlier ones succeeding, as traced below.
    /// </summary>
    public ServiceReturn UpdateVirtualMachinesBackupLocation(SecurityChallengeCredentialsBrief securityBrief, List<SummaryVirtualMachineBrief> vmsToProcess,
        List<ResetFlagBrief> resetFlagBriefs)
    {
        ServiceReturn credResult = null;
        bool credentialChecksSuccessful = false;

        //process requests
        List<VirtualMachineDei> createVms = GetUpsertVirtualMachines(true, vmsToProcess).ToList();
        ServiceReturn createResult = null;

        // Host ids are de-duplicated with default string equality, so ids differing only in case
        // stay separate here.
        IEnumerable<string> distinctHostIds = vmsToProcess.Select(vm => vm.HostId).Distinct().ToList();
        ServiceReturn updateResult = null;
        // Built once before the proxy call; GetBackupLocationAssignmentDictionaries decides which
        // VM goes into which collection.
        GetBackupLocationAssignmentDictionaries(vmsToProcess, out Dictionary<string, List<string>> primaryPools, out Dictionary<string, List<string>> offsitePools, out List<string> deletedPools, out List<string> unassignPrimaryIds, out Dictionary<string, List<string>> unassignVmsFromOffsitePools);

        bool updateError = false, createError = false;

        ServiceReturn serviceReturn = ServiceExecute(delegate (IAgentService serviceProxy)
        {
            //confirm credentials if there are any
            if (securityBrief != null)
            {
                credResult = serviceProxy.ConfigPreVerifySecurityChallengeCredentials(Session.Instance.SessionToken, SecurityChallengeCredentialsMapper.ToSecurityChallengeCredentials(securityBrief), ref credentialChecksSuccessful);
                // Returning here skips every later step, including SyncRetentionPolicies, and a
                // failed credResult is then reported after the wrapper's result.
                if (credResult.ReturnResult != ServiceReturnResult.Success || !credentialChecksSuccessful)
                {
                    return;
                }
            }

            if (createVms.Any())
            {
                createResult = serviceProxy.ConfigCreateVirtualMachines(Session.Instance.SessionToken, createVms, false, out IEnumerable<KeyValuePair<string, HostVmIdentifier>> newVmSystemIdMappings);
            }

            // Pool assignment runs when there was nothing to create or creation succeeded; a null
            // or failed createResult sets createError instead.
            if (!createVms.Any() || (createResult != null && createResult.ReturnResult == ServiceReturnResult.Success))
            {
                serviceProxy.SetFreewareRetention(Session.Instance.SessionToken, distinctHostIds);

                //update
                updateResult = serviceProxy.ConfigUpsertVirtualMachinesBackupLocation(Session.Instance.SessionToken, primaryPools, offsitePools, deletedPools, unassignPrimaryIds, unassignVmsFromOffsitePools, false);
                if (updateResult.ReturnResult != ServiceReturnResult.Success)
                {
                    updateError = true;
                }
            }
            else
            {
                createError = true;
            }

            if (!updateError && !createError)
            {
                var resetFlagClusterHosts = new List<ClusterHostVmIdentifier>();
                // Every reset-flag brief is copied into a cluster, host and VM identifier, and an
                // empty list still leads to the call below.
                resetFlagClusterHosts.AddRange(resetFlagBriefs.Select(x => new ClusterHostVmIdentifier()
                {
                    ClusterId = x.ClusterId,
                    HostId = x.HostId,
                    VirtualMachineSystemId = x.VirtualMachineSystemId
                }));

                // All four state flags are passed as true and job regeneration is off, and a
                // failure here does not change the returned result.
                ServiceReturn updateResetFlagResult = serviceProxy.ConfigUpsertResetFlagPermissionGranted(Session.Instance.SessionToken, resetFlagClusterHosts, regenerateJobsForAssociatedSchedules: false,
                    existing: true, pendingNew: true, pendingModification: true, pendingDeletion: true);
                if (updateResetFlagResult.ReturnResult != ServiceReturnResult.Success)
                {
                    // we don't want to fail the call because we already have 
                    // updated the VM's without the retention and reset files.
                    logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, updateResetFlagResult.ReturnMessage);
                }
            }

            // Reached after create and update whatever their outcome, unless the credential check
            // returned early, and its result is not inspected.
            serviceProxy.SyncRetentionPolicies(Session.Instance.SessionToken, vmsToProcess.Select(vm => vm.VirtualMachineId).ToList());
        });
        // Reported in order: wrapper failure, credential failure, create failure with a non-null
        // result, update failure, and then the wrapper's result.
        if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
        {
            return serviceReturn;
        }
        if (credResult != null && credResult.ReturnResult != ServiceReturnResult.Success)
        {
            return credResult;
        }
        if (createError && createResult != null)
        {
            return createResult;
        }
        if (updateError)
        {
            return updateResult;
        }
        return serviceReturn;
    }

    //Returns assignment dictionaries (primary, offsite, all deleted VMIDs, VMs to be unassigned Primary Ids) from dashboard backup location change
    public void GetBackupLocationAssignmentDictionaries(List<SummaryVirtualMachineBrief> vmsToProcess,
      out Dictionary<string, List<string>> primaryPools, out Dictionary<string, List<string>> offsitePools, out List<string> deletedVirtualMachineIds,
      out List<string> unassignPrimaryIds, out Dictionary<string, List<string>> unassignVmsFromOffsitePools)
    {
        // All three dictionaries compare pool ids ignoring case, so ids such as P2 and p2 share
        // one entry. VM ids inside each list are compared with List.Contains, which is
        // case-sensitive.
        primaryPools = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        offsitePools = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        deletedVirtualMachineIds = new List<string>();
        unassignPrimaryIds = new List<string>();
        unassignVmsFromOffsitePools = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        foreach (SummaryVirtualMachineBrief virtualMachine in vmsToProcess)
        {
            // Each VM goes into exactly one branch: deletion wins over offsite unassignment, which
            // wins over pool assignment, so a VM marked for deletion contributes no pool entries.
            if (virtualMachine.MarkedForDeletion)
            {
                deletedVirtualMachineIds.Add(virtualMachine.VirtualMachineId);
            }
            else if (virtualMachine.MarkedForOffsiteUnassignment)
            {
                //Find offsite pool id where it gets unassigned from
                foreach (var offsiteSummary in from offsiteSummary in virtualMachine.OffsiteLocationPoolSummaries
                                               where (offsiteSummary.OffsiteLocationPoolId.Equals(virtualMachine.OffsiteUnassignmentPoolId, StringComparison.OrdinalIgnoreCase) && offsiteSummary.MarkedForOffsiteUnassignment)
                                               select offsiteSummary)
                {
                    // Only summaries that are themselves marked and whose pool id matches the VM's
                    // OffsiteUnassignmentPoolId, ignoring case, are used. A VM with no such
                    // summary is added nowhere.
                    if (!unassignVmsFromOffsitePools.TryGetValue(offsiteSummary.OffsiteLocationPoolId, out var virtualMachineIds))
                    {
                        virtualMachineIds = new List<string>();
                        unassignVmsFromOffsitePools.Add(offsiteSummary.OffsiteLocationPoolId, virtualMachineIds);
                    }
                    if (!virtualMachineIds.Contains(virtualMachine.VirtualMachineId))
                    {
                        virtualMachineIds.Add(virtualMachine.VirtualMachineId);
                    }
                }
            }
            else
            {
                // Null or empty pool ids are skipped, so a VM with no locations adds nothing to
                // any dictionary.
                if (!string.IsNullOrEmpty(virtualMachine.PrimaryLocationPoolId))
                {
                    if (!primaryPools.TryGetValue(virtualMachine.PrimaryLocationPoolId, out var virtualMachineIds))
                    {
                        virtualMachineIds = new List<string>();
                        primaryPools.Add(virtualMachine.PrimaryLocationPoolId, virtualMachineIds);
                    }
                    if (!virtualMachineIds.Contains(virtualMachine.VirtualMachineId))
                    {
                        virtualMachineIds.Add(virtualMachine.VirtualMachineId);
                    }
                }

                // Both offsite slots feed the same offsitePools dictionary. Example: vm1 with
                // first offsite P2 and second offsite p2 gives one entry P2 -> [vm1], since the
                // key matches ignoring case and Contains blocks the second add.
                if (!string.IsNullOrEmpty(virtualMachine.FirstOffsiteLocationPoolId))
                {
                    if (!offsitePools.TryGetValue(virtualMachine.FirstOffsiteLocationPoolId, out var virtualMachineIds))
                    {
                        virtualMachineIds = new List<string>();
                        offsitePools.Add(virtualMachine.FirstOffsiteLocationPoolId, virtualMachineIds);
                    }
                    if (!virtualMachineIds.Contains(virtualMachine.VirtualMachineId))
                    {
                        virtualMachineIds.Add(virtualMachine.VirtualMachineId);
                    }
                }

                if (!string.IsNullOrEmpty(virtualMachine.SecondOffsiteLocationPoolId))
                {
                    if (!offsitePools.TryGetValue(virtualMachine.SecondOffsiteLocationPoolId, out var virtualMachineIds))
                    {
                        virtualMachineIds = new List<string>();
                        offsitePools.Add(virtualMachine.SecondOffsiteLocationPoolId, virtualMachineIds);
                    }
                    if (!virtualMachineIds.Contains(virtualMachine.VirtualMachineId))
                    {
                        virtualMachineIds.Add(virtualMachine.VirtualMachineId);
                    }
                }
            }
        }
    }
}
