/*
 * Binds a license key to virtual machines or hosts in the configuration store, then refreshes the
 * backup agent configuration. AssignLicenseKeyToVirtualMachines checks the inputs and the stored
 * license. It then takes one of two paths: a subscription path that works per VM against a portal
 * VM limit, or a standalone path that works per host against an activation count. Both paths
 * create missing VM records and collect their host and VM ids, which after saving feed the backup
 * agent configuration update, a configuration sync trigger and a portal infrastructure send. The
 * subscription path also starts HandleSubscriptionLicenseSync on a background task, which counts
 * the VMs holding the key, derives a hypervisor type, revalidates the license through
 * SubscriptionLicenseSync and stores the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Mappers.Service;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Contracts.Dto.ProfileMigration;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using System.Reflection;
using LicenseDetails = Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseDetails;
using CannotUseLicenseKeyReason = Lannoto.Vmb.SharedContracts.Data.Licensing.CannotUseLicenseKeyReason;
using LicenseKeyEdition = Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseKeyEdition;
using LicenseType = Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseType;
using KVP = System.Collections.Generic.KeyValuePair<string, string>;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
    public partial class AgentService
    {
        /// <summary>
        /// Every explicit rejection returns an error result with the same exception code, while an
        /// exception thrown by the store or providers is rethrown to the caller rather than mapped.
        /// </summary>
        public ServiceReturn AssignLicenseKeyToVirtualMachines(List<VirtualMachineDetailsForLicenseAssignment> virtualMachinesForAssigning, List<HostDetailsForLicenseAssignment> hostsForAssing, string licenseKey)
        {
            try
            {
                IEnumerable<VirtualMachineSummary> vmSummaries = new List<VirtualMachineSummary>();
                // Collects a host id and VM id pair for each VM record created below; existing VMs
                // that are only updated are not added, so only new records reach GetUpdateData.
                List<KVP> associatedHosts = new List<KVP>();
                // At least one list must be supplied here; which list is actually required is
                // decided after the license type is known.
                if(virtualMachinesForAssigning == null && hostsForAssing == null)
                {
                    return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_594"));
                }

                if (string.IsNullOrEmpty(licenseKey))
                {
                    return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_594"));
                }

                using (var uow = providerFactory.Config.GetConfigUow(false))
                {
                    // The second argument is the same flag that HandleSubscriptionLicenseSync
                    // fills from licenseIsCurrentlyMarkedAsDeleted; here it is false.
                    var license = uow.Licenses.Get(licenseKey, false);
                    if (license == null)
                    {
                        return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_594"));
                    }

                    // These checks make sure the list used by the chosen branch is non-null, so
                    // the Any calls in the branch conditions below cannot hit a null list.
                    if (license.Type == LicenseType.Subscription && virtualMachinesForAssigning == null)
                    {
                        return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_594"));
                    }
                    if (license.Type == LicenseType.Standalone && hostsForAssing == null)
                    {
                        return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_594"));
                    }

                    //Get all VM's for assiging - This will be used for HostType and VmTypeEnum, and later creating any non-existing VMs
                    vmSummaries = GetVirtualMachineSummary();

                    //Prepare a valid license key
                    var validLicenses = new Dictionary<string, LicenseDetails>{{license.LicenseId, license}};
                    // A license of any other type, or an empty list for the matching type, skips
                    // both branches and is rejected by the final else.
                    if (license.Type == LicenseType.Subscription && virtualMachinesForAssigning.Any())
                    {
                        //Assign to VM's
                        foreach (var hostId in virtualMachinesForAssigning.Select(vm => vm.VirtualMachineHostId).Distinct().ToList())
                        {
                            // Hosts whose current license is Free edition or flagged Spla or Spla2
                            // lose their host license and have the key cleared on all their VMs. A
                            // host holding any other license is left as it is. Each distinct host
                            // is handled once, even when several VMs share it.
                            var oldLicense = uow.Licenses.GetByHostId(hostId);
                            if (oldLicense != null && (oldLicense.Edition == LicenseKeyEdition.Free || oldLicense.Spla || oldLicense.Spla2))
                            {
                                //SPLA2.0/SPLA
                                uow.Hosts.DeleteLicense(hostId);
                                uow.VirtualMachines.UpdateLicenseKeyIdByHostId(hostId, null);
                                if (oldLicense.Edition == LicenseKeyEdition.Free)
                                {
                                    // A Free license row is removed entirely, while SPLA rows are
                                    // only detached from the host.
                                    uow.Licenses.Delete(oldLicense.LicenseKey, false);
                                }
                            }
                        }
                        foreach (var virtualMachine in virtualMachinesForAssigning)
                        { //prepare virtual machines for updating or creating
                            // Example: a limit of 10 with 7 already assigned leaves 3, so a
                            // request for 4 VMs is refused.
                            var availableVms = license.SubscriptionLimit - license.SubscriptionAssignedVms;  // SubscriptionLimit is a user-defined vm limit on the portal. SubscriptionAssignedVms retrieved from portal.
                            // The whole request size is compared, not the VMs left to process, so
                            // an oversized request is refused on the first pass before any VM in
                            // this loop is created or updated.
                            if (virtualMachinesForAssigning.Count() > availableVms)
                            {
                                // do not assign any vm if any of the vm cannot be assigned due to user-defined-limit
                                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_594"));
                            }

                            //Get VM from database
                            var dbVm = uow.VirtualMachines.GetByClusterId(virtualMachine.VirtualMachineClusterId, false)
                                .Where(vm => vm.HostId == virtualMachine.VirtualMachineHostId && vm.VirtualMachineSystemId == virtualMachine.VirtualMachineSystemId).FirstOrDefault();

                            // A VM is matched on cluster, host and system id; when no record
                            // exists, the same three keys are used to find its details in the
                            // summary fetched earlier.
                            if (dbVm == null)
                            { //create it if it doesn't exist.
                                //Find vm details from the summary list
                                var vm = vmSummaries
                                    .Where(vmSummary => vmSummary.VirtualMachineSystemId == virtualMachine.VirtualMachineSystemId && vmSummary.ClusterId == virtualMachine.VirtualMachineClusterId && vmSummary.HostId == virtualMachine.VirtualMachineHostId).FirstOrDefault();

                                // Create receives the key as LicenseId together with
                                // validLicenses, and returns a pair whose Key is the new VM id and
                                // whose Value carries its host id.
                                var discoveredVm = uow.VirtualMachines.Create(new VirtualMachineDei
                                {
                                    HostId = vm.HostId,
                                    VirtualMachineSystemId = vm.VirtualMachineSystemId,
                                    VirtualMachineName = vm.VirtualMachineName,
                                    VirtualMachineType = vm.VirtualMachineType,
                                    LicenseId = licenseKey
                                }, validLicenses, skipVssOverride, true, false);
                                var hostId = discoveredVm.Value.HostId;
                                var vmId = discoveredVm.Key;
                                associatedHosts.Add(new KVP(hostId, vmId));
                            }
                            else
                            { //Assign valid license to the vm
                                // An existing record only has its key changed and is not added to
                                // associatedHosts.
                                uow.VirtualMachines.UpdateLicenseKeyId(dbVm.ID, licenseKey);
                            }
                        }
                        // Sync end user subscription license with info from portal.
                        HandleSubscriptionLicenseSyncAsync(licenseKey);
                    }
                    else if(license.Type == LicenseType.Standalone && hostsForAssing.Any())
                    {
                        // Cannot use CreateHostVmsOnFirstConfigure, since it sets lk of all VMs on the host, and last applied will be final.
                        List<VirtualMachineMigratable> v8MigratableVMs = null;
                        // Standalone keys are tied to hosts: each host's VMs are created or
                        // updated one by one, and then the host itself receives the key.
                        foreach (var hostData in hostsForAssing)
                        {
                            // Example: 5 activations allowed with 3 used leaves 2, so a request
                            // for three hosts is refused. As with the VM limit, the full list
                            // count is compared on each pass.
                            var availableActivations = license.ActivationsAllowed - license.ActivationsUsed;
                            if (hostsForAssing.Count() > availableActivations)
                            {
                                // do not assign to host if there are no available activations
                                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_594"));
                            }
                            //Get Host from database
                            var dbHost = uow.Hosts.GetBase(hostData.HostId, false);
                            if (dbHost == null)
                            {
                                // An unknown host stops the whole request with an error; hosts
                                // handled on earlier passes were already changed in the unit of
                                // work, but SaveChanges is not reached.
                                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_594"));
                            }

                            //Get vm list for the current host
                            var vmList = vmSummaries.Where(vm => vm.HostId == hostData.HostId && vm.ClusterId == hostData.ClusterId).ToList();

                            // Only a Free edition previous license is deleted; any other previous
                            // key stays in the store and is replaced on the host by SetLicense
                            // below.
                            if (!string.IsNullOrEmpty(dbHost.LicenseKeyId))
                            {
                                var oldLicense = uow.Licenses.Get(dbHost.LicenseKeyId, false);
                                if (oldLicense != null && oldLicense.Edition == LicenseKeyEdition.Free)
                                {
                                    //Delete old license from DB if it is OLH
                                    uow.Licenses.Delete(oldLicense.LicenseKey, false);
                                }
                            }

                            if (vmList.Any())
                            {
                                // The list of configured VMs from the previous version is fetched
                                // at most once per call, and only when some host actually has VMs.
                                if (v8MigratableVMs == null)
                                {
                                    v8MigratableVMs = profileMigrationProvider.GetConfiguredV8VirtualMachines();
                                }
                                var dbVmList = uow.VirtualMachines.GetBaseByHostId(dbHost.ID);

                                foreach (var vm in vmList)
                                {
                                    // Within one host, VMs are matched on system id alone, since
                                    // dbVmList already holds only that host's records.
                                    var dbVm = dbVmList.Where(x => x.VirtualMachineSystemId == vm.VirtualMachineSystemId).FirstOrDefault();
                                    if (dbVm == null)
                                    {
                                        // A VM with no record that still appears in that migration
                                        // list is skipped, so it gets neither a record nor the key
                                        // until it is migrated.
                                        if (v8MigratableVMs != null && v8MigratableVMs.Any(upgradeableV8Vm => upgradeableV8Vm.VirtualMachineSystemId == vm.VirtualMachineSystemId))
                                        {
                                            Tracer.Info("Skipping assigning license to this vm since it is not yet upgraded from previous version of vmb. Vm system id is " + vm.VirtualMachineSystemId, this, System.Reflection.MethodBase.GetCurrentMethod().Name);
                                            continue;
                                        }
                                        //Create New VM
                                        var discoveredVm = uow.VirtualMachines.Create(new VirtualMachineDei
                                        {
                                            HostId = vm.HostId,
                                            VirtualMachineSystemId = vm.VirtualMachineSystemId,
                                            VirtualMachineName = vm.VirtualMachineName,
                                            VirtualMachineType = vm.VirtualMachineType,
                                            LicenseId = licenseKey
                                        }, validLicenses, skipVssOverride, true, false);
                                        var hostId = discoveredVm.Value.HostId;
                                        var vmId = discoveredVm.Key;
                                        // New records are collected here just as in the
                                        // subscription branch.
                                        associatedHosts.Add(new KVP(hostId, vmId));
                                    }
                                    else
                                    {
                                        //Update VM
                                        uow.VirtualMachines.UpdateLicenseKeyId(dbVm.ID, licenseKey);
                                    }
                                }
                            }

                            //Associate LK with Host
                            uow.Hosts.SetLicense(dbHost.ID, licenseKey);
                        }
                    }
                    else
                    {
                        // Reached for any license type other than Subscription or Standalone, or
                        // when the list for the matching type is empty.
                        return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_594"));
                    }

                    
                    // Save everything
                    uow.SaveChanges();
                }

                //Update configuration in Backup Agent
                using (var uow = providerFactory.Config.GetConfigUow(true))
                {
                    // A separate unit of work reads the saved state, and the collected host and VM
                    // pairs select which new VMs go into the backup agent configuration.
                    var newConfig = providerFactory.VirtualMachineSummaryProvider.GetUpdateData(associatedHosts, uow);
                    providerFactory.VirtualMachineSummaryProvider.CreateVirtualMachineOnFirstConfigure(newConfig, true);
                }
                // Trigger notification call to backup agent to force Agent to Backup Config Sync.
                OnConfigurationUpdateTrigger();
                // Send offsite info here.
                providerFactory.MspProvider.SafePortalSendInfrastructureAsync(false);
                // Completed
                return Response.Map(ServiceReturnResult.OK);
            }
            catch (Exception e)
            {
                // The exception is passed on unchanged, so callers see the original error and
                // stack.
                throw;
            }
       }

        /// <summary>
        /// Sync end user subscription license coming from user input.
        /// </summary>
        /// <param name="licenseKey"></param>
        /// <param name="licenseIsCurrentlyMarkedAsDeleted"></param>
        /// <param name="forceConfigSync"></param>
        private LicenseDetails HandleSubscriptionLicenseSync(string licenseKey, bool licenseIsCurrentlyMarkedAsDeleted = false, bool forceConfigSync = false)
        {
            // Stays null when any step fails, so callers receive null instead of an exception.
            LicenseDetails syncedLicense = null;
            try
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Sync end user subscription license: " + licenseKey);

                List<VirtualMachine> vms = new List<VirtualMachine>();
                List<Host> hosts = new List<Host>();

                using (var uow = providerFactory.Config.GetConfigUow(true))
                {
                    // VMs are found by the key they hold, and their distinct host ids give the
                    // hosts whose types decide the hypervisor type.
                    vms = uow.VirtualMachines.GetByLicenseKey(licenseKey).ToList();
                    List<string> hostIds = vms.Select(x => x.HostId).Distinct().ToList();
                    hosts = uow.Hosts.GetHostDetailsOnly(hostIds, true);
                }

                bool hyperVFound = hosts.Any(x => x.HostType == HostType.HyperV);
                bool vmwareFound = hosts.Any(x => x.HostType == HostType.VMWare);

                HypervisorType type;
                // Example: one Hyper-V host and one VMware host give Mixed; only Hyper-V hosts
                // give HyperV; no hosts at all, as when no VM holds the key, leave the enum
                // default.
                if (hyperVFound && vmwareFound)
                {
                    type = HypervisorType.Mixed;
                }
                else if (hyperVFound)
                {
                    type = HypervisorType.HyperV;
                }
                else if (vmwareFound)
                {
                    type = HypervisorType.VMWare;
                }
                else
                {
                    type = default(HypervisorType);
                }

                // The VM count sent for validation is the number of VM records holding this key.
                LicenseDetails license = SubscriptionLicenseSync(licenseKey, vms.Count(), type);

                using (var uow = providerFactory.Config.GetConfigUow(false))
                {
                    // The validated details overwrite the stored license but keep its trial end
                    // date. The record is then read back in the same unit of work, so the returned
                    // value reflects the update.
                    uow.Licenses.Update(license, false, false, false, protectTrialEndDate: true);
                    syncedLicense = uow.Licenses.Get(licenseKey, licenseIsCurrentlyMarkedAsDeleted);
                    uow.SaveChanges();
                }

                // This flag defaults to false here but to true in the asynchronous wrapper, so
                // calls through that wrapper trigger the sync unless told otherwise.
                if (forceConfigSync)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Syncing config changes related to licensing from Agent to Backup Agent");

                    // Sync end user subscription license to backup agent config.
                    // Trigger notification call to backup agent to force Agent to Backup Config Sync.
                    OnConfigurationUpdateTrigger();
                }
            }
            catch (Exception e)
            {
                // Any failure, including one rethrown by SubscriptionLicenseSync, is logged and
                // swallowed, leaving syncedLicense null.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to sync end user subscription license. This will be synced via background worker. Proceeding with operation.", e);
                //{ This will be synced via background worker }
                // Suppressing exception because we don't want this to stop everything else from happening.
            }
            return syncedLicense;
        }

        /// <summary>
        /// Sync end user subscription license coming from user input (async without awaiting).
        /// </summary>
        /// <param name="licenseKey"></param>
        /// <param name="forceConfigSync"></param>
        void HandleSubscriptionLicenseSyncAsync(string licenseKey, bool forceConfigSync = true)
        {
            // The task is started but not awaited, so the caller continues at once and the
            // returned license is discarded; failures inside are already caught by
            // HandleSubscriptionLicenseSync.
            Task.Factory.StartNew(() => HandleSubscriptionLicenseSync(licenseKey, false, forceConfigSync));
        }


        /// <summary>
        /// Sync end user subscription license. Dedicated method to call license api
        /// </summary>
        /// <param name="licenseKey"></param>
        /// <param name="virtualMachineCount"></param>
        /// <param name="hypervisorType"></param>
        /// <returns></returns>
        private LicenseDetails SubscriptionLicenseSync(string licenseKey, int virtualMachineCount, HypervisorType hypervisorType)
        {
            // Preset so the log message still has a reason if validation throws before the out
            // parameter is assigned.
            CannotUseLicenseKeyReason reason = CannotUseLicenseKeyReason.UnknownError;
            try
            {
                var license = providerFactory.LicensingProvider.ValidateSubscriptionLicense(new ValidateLicenseDetails()
                {
                    LicenseKey = licenseKey,
                    HypervisorType = hypervisorType,
                    VMsBackedUp = virtualMachineCount
                }, out reason);
                // On success only the validated details are returned; the reason is not passed
                // back.
                return license;
            }
            catch (Exception e)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to Sync subscription license '" + licenseKey + "'. The indicated failure reason is " + reason.ToString(), e);
                // The exception is rethrown after logging, and the caller decides how to handle
                // it.
                throw e;
            }
        }
    }
}
