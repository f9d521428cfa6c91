/*
 * Handles license keys for the agent: verifying signed keys through the licensing provider,
 * storing them in the configuration store, linking them to hosts and their virtual machines, and
 * reporting stored licenses and their assignments. Assigning a key runs a fixed chain of checks:
 * the key must verify, an SPLA key must not be deactivated, an activation must be free, cluster
 * support must be allowed where the host needs it, and freeware retention rules must apply
 * cleanly. Only after all of these pass are the license, the virtual machines and the host
 * updated, and then SaveChanges is called. Each successful write then fires the configuration
 * update trigger and a portal infrastructure send. Reads use short-lived configuration units of
 * work. Writes open one with GetConfigUow(false) and persist through an explicit SaveChanges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Contracts.Data.Services;
using Lannoto.Services.Agent.Worker.ServiceImplementation.Properties;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Cdp;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Updates;
using Lannoto.Contracts.Mappers.Config;
using Lannoto.Contracts.Mappers.Service;
using Lannoto.Providers.Config;
using Lannoto.Services.Agent.Interface;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using WelleRix.Contracts.Dto.PublicApi.Licensing;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using Castle.Core.Internal;
using GfsArchivalPolicy = Lannoto.Vmb.SharedContracts.Data.Cdp.GfsArchivalPolicy;
using ResponseMapper = Lannoto.Contracts.Mappers.Service.Response;
using CannotUseLicenseKeyReason = Lannoto.Vmb.SharedContracts.Data.Licensing.CannotUseLicenseKeyReason;
using LicenseDetails = Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseDetails;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using LicenseKeyEdition = Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseKeyEdition;
using LicenseType = Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseType;
using ProductPollingActionType = Lannoto.Vmb.SharedContracts.Data.Licensing.ProductPollingActionType;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
    partial class AgentService
    {
        /// <summary>
        /// Returns Success whenever no exception occurs, even when the id is null or empty or no
        /// license matches; in those cases licenseDetailsResult stays null. failureReason is only
        /// ever set to InvalidKey here, so callers must test licenseDetailsResult rather than
        /// failureReason.
        /// </summary>
        public ServiceReturn GetLicenseDetailsForVirtualMachine(string virtualMachineLicenseId, out LicenseDetails licenseDetailsResult,
                                                               out CannotUseLicenseKeyReason failureReason)
        {
            licenseDetailsResult = null;
            failureReason = CannotUseLicenseKeyReason.InvalidKey;

            try
            {
                using (var configUow = providerFactory.Config.GetConfigUow())
                {
                    if (!string.IsNullOrEmpty(virtualMachineLicenseId))
                    {
                        var licenseDetails = configUow.Licenses.Get(virtualMachineLicenseId, false);

                        if (licenseDetails != null)
                        {
                            licenseDetailsResult = licenseDetails;
                        }
                    }
                }

                return ResponseMapper.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                // An exception while opening the unit of work or reading the license becomes a
                // Fail response that wraps the original exception.
                return ResponseMapper.Map(ServiceReturnResult.Fail, new Exception(ErrorMessageTextKeys.ALTERR_AGENTSERVICE_592, ex));
            }
        }

        /// <summary>
        /// Removes all retention policies from all vms associated with the
        /// host.
        /// </summary>
        private bool RemoveRetentionPolicy(string hostId)
        {
            List<VirtualMachineBase> virtualMachines;
            // The virtual machine list is read in its own unit of work, which is disposed before
            // the retention update runs.
            using (var configUow = providerFactory.Config.GetConfigUow())
            {
                virtualMachines = configUow.VirtualMachines.GetVirtualMachinesBase(hostId, false);
            }

            // Sets zero primary and secondary retention days and turns GFS archival off, then
            // applies this single update to every virtual machine of the host.
            RetentionPolicyUpdate retentionPolicy = new RetentionPolicyUpdate
            {
                VirtualMachineDbIds = new List<string>(),
                RetentionDays = 0,
                SecondaryRetentionDays = 0,
                GfsArchivalPolicy = GfsArchivalPolicy.Disabled
            };
            foreach (VirtualMachineBase vm in virtualMachines)
            {
                retentionPolicy.VirtualMachineDbIds.Add(vm.ID);
            }

            // The result is the ReturnData flag of SetVirtualMachineRetentionPolicy. A host with
            // no virtual machines sends an update with an empty id list.
            return SetVirtualMachineRetentionPolicy(retentionPolicy).ReturnData;
        }

        /// <summary>
        /// The checks run in a set order and stop at the first failure. When a check throws after
        /// setting failureReason, the outer catch returns a Fail response wrapping
        /// ALTERR_AGENTSERVICE_157, but the specific reason stays in the out parameter.
        /// </summary>
        public ServiceReturn AssignLicenseKeyToHost(HostBase host, string signedLicenseKey,
                                                   out CannotUseLicenseKeyReason failureReason)
        {
            failureReason = CannotUseLicenseKeyReason.InvalidKey;
            LicenseDetails licenseDetails = null;

            try
            {
                try
                {
                    // The key is checked as not deactivated and with no deactivation date. The
                    // provider fills both licenseDetails and failureReason.
                    providerFactory.LicensingProvider.VerifyLicenseKey(signedLicenseKey, false, null, out licenseDetails,
                                                                       out failureReason);
                }
                catch (Exception ex)
                {
                    return ResponseMapper.Map(ServiceReturnResult.Fail,
                                              new Exception(ErrorMessageTextKeys.ALTERR_STUB_CANNOTVERIFYLICENSEKEY_001,
                                                            ex));
                }

                // Verified is nullable, so a null value and false are both treated as an
                // unverified key.
                if (licenseDetails == null || !licenseDetails.Verified.HasValue || !licenseDetails.Verified.Value)
                {
                    return ResponseMapper.Map(ServiceReturnResult.Fail,
                                              new Exception(ErrorMessageTextKeys.ALTERR_STUB_CANNOTVERIFYLICENSEKEY_001));
                }

                // SPLA keys need an extra remote deactivation check. A deactivated key gives
                // ALTERR_AGENTSERVICE_439, while an exception during the check gives
                // ALTERR_AGENTSERVICE_440.
                if (licenseDetails.Spla)
                {
                    try
                    {
                        if (providerFactory.LicensingProvider.IsSplaLicenseDeactivatedCallHome(licenseDetails.LicenseKey))
                        {
                            return ResponseMapper.Map(ServiceReturnResult.Fail,
                                                      new Exception(ErrorMessageTextKeys.ALTERR_AGENTSERVICE_439));
                        }
                    }
                    catch (Exception ex)
                    {
                        return ResponseMapper.Map(ServiceReturnResult.Fail,
                                                  new Exception(ErrorMessageTextKeys.ALTERR_AGENTSERVICE_440, ex));
                    }
                }

                using (var config = providerFactory.Config.GetConfigUow())
                {
                    // Counts only other hosts that already use this key, comparing ids without
                    // case, so assigning the key again to the same host uses no extra activation.
                    // Example: ActivationsAllowed is 2 and the key is on hosts A and B. Assigning
                    // it to A counts 1, which passes; assigning it to C counts 2, which reaches
                    // the limit.
                    var licensed = config.Hosts.GetByLicenseKey(licenseDetails.LicenseKey)
                                         .Count(hostUsingKey => !hostUsingKey.ID.Equals(host.ID,
                                                                                        StringComparison.OrdinalIgnoreCase));
                    if (licensed >= licenseDetails.ActivationsAllowed)
                    {
                        failureReason = CannotUseLicenseKeyReason.MaxActivationsReached;
                        // Caught by the outer catch below, so the caller gets a Fail response with
                        // MaxActivationsReached in failureReason.
                        throw new Exception(ErrorMessageTextKeys.ALTERR_STUB_MaxActivations);
                    }
                }

                using (var config = providerFactory.Config.GetConfigUow())
                {
                    var hostDetails = config.Hosts.GetHostDetailsOnly(host.ID);

                    // For a standalone Hyper-V host, cluster support is needed only when its
                    // cluster id groups more than one host. For any other host type, the cluster
                    // record is loaded and every non-Hci cluster requires AllowClusterSupport; Hci
                    // clusters skip the check.
                    if (hostDetails.HostType == HostType.HyperVStandaloneHost)
                    {
                        var clusteredHosts = config.Hosts.GetByClusterId(hostDetails.ClusterId).ToList();
                        if (clusteredHosts.Count > 1)
                        {
                            if (!licenseDetails.AllowClusterSupport)
                            {
                                failureReason = CannotUseLicenseKeyReason.ClusterSupportRequired;
                                throw new Exception(ErrorMessageTextKeys.ALTERR_STUB_ClusterSupportRequired);
                            }
                        }
                    }
                    else
                    {
                        var cluster = config.Clusters.Get(hostDetails.ClusterId);
                        if (cluster.ClusterType != ClusterType.Hci)
                        {
                            if (!licenseDetails.AllowClusterSupport)
                            {
                                failureReason = CannotUseLicenseKeyReason.ClusterSupportRequired;
                                throw new Exception(ErrorMessageTextKeys.ALTERR_STUB_ClusterSupportRequired);
                            }
                        }
                    }
                }

                // For freeware keys, retention is cleared on all of the host's virtual machines
                // before anything is written. If that fails, the method returns before the license
                // is stored or linked.
                if (licenseDetails.Edition == LicenseKeyEdition.Freeware)
                {
                    if (!RemoveRetentionPolicy(host.ID))
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to set Freeware Retention Policy");
                        return ResponseMapper.Map(ServiceReturnResult.Fail, new Exception(ErrorMessageTextKeys.ALTERR_AGENTSERVICE_157));
                    }
                }

                // Stores the license as a Host license, points the host's virtual machines at the
                // key and sets the host's license. All three changes are persisted by the one
                // SaveChanges call.
                using (var config = providerFactory.Config.GetConfigUow(false))
                {
                    licenseDetails.Type = LicenseType.Host;
                    config.Licenses.Upsert(licenseDetails, true, true, false, protectTrialEndDate: true);
                    config.VirtualMachines.UpdateLicenseKeyIdByHostId(host.ID, licenseDetails.LicenseKey);
                    config.Hosts.SetLicense(host.ID, licenseDetails.LicenseKey);
                    config.SaveChanges();
                }

                // The activation notice is sent only after the store is written. It passes both
                // the agent's hardwareId field and the host's hardware id, using an empty string
                // when the host's id is null or empty.
                providerFactory.LicensingProvider.SafeActivateLicenseKeyAsync(ProductPollingActionType.Updated, downloadId, (int)host.HostType,
                                                                              agentProductVersion, licenseDetails.LicenseKey, hardwareId, string.IsNullOrEmpty(host.HardwareId)? "" : host.HardwareId);

                // Raises the configuration update trigger and then pushes infrastructure to the
                // portal, so both see the newly stored assignment.
                OnConfigurationUpdateTrigger();
                providerFactory.MspProvider.SafePortalSendInfrastructureAsync(false);

                return ResponseMapper.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return ResponseMapper.Map(ServiceReturnResult.Fail, new Exception(ErrorMessageTextKeys.ALTERR_AGENTSERVICE_157, ex));
            }
        }

        /// <summary>
        /// Clears the key from the host's virtual machines and deletes the host's license link in
        /// one SaveChanges. The license record itself is not touched here. It follows the same
        /// trigger and portal steps as assignment.
        /// </summary>
        public ServiceReturn UnassignLicenseKeyFromHost(HostBase host)
        {
            try
            {
                using (var config = providerFactory.Config.GetConfigUow(false))
                {
                    config.VirtualMachines.UpdateLicenseKeyIdByHostId(host.ID, null);
                    config.Hosts.DeleteLicense(host.ID);
                    config.SaveChanges();
                }

                OnConfigurationUpdateTrigger();
                providerFactory.MspProvider.SafePortalSendInfrastructureAsync(false);

                return ResponseMapper.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return ResponseMapper.Map(ServiceReturnResult.Fail, new Exception(ErrorMessageTextKeys.ALTERR_AGENTSERVICE_158, ex));
            }
        }

        /// <summary>
        /// A manual check selects the first entry whose Notify is false, and an automatic check
        /// selects the first whose Notify is true. A null list, or no matching entry, returns
        /// Success with null details.
        /// </summary>
        public ServiceReturn<CheckForUpdateDetails> CheckForUpdate(bool manualCheck)
        {
            CheckForUpdateDetails updateDetails = null;

            try
            {
                var updateDetailsList = HandleCheckForUpdates(manualCheck);
                if (updateDetailsList != null)
                    updateDetails =
                        updateDetailsList.FirstOrDefault(f => f.Notify == !manualCheck);

                return ResponseMapper.MapSuccess(updateDetails);
            }
            catch (Exception ex)
            {
                return ResponseMapper.Map(updateDetails, ServiceReturnResult.Fail,
                                          new Exception(ErrorMessageTextKeys.ALTERR_AGENTSERVICE_412, ex));
            }
        }

        /// <summary>
        /// For each host, an empty hardware id is traced and skipped; every other host gets an
        /// Install activation notice carrying its own LicenseKeyId. An exception stops the loop and
        /// returns Fail, so hosts handled before it have already been notified.
        /// </summary>
        public ServiceReturn NotifyHostPushed(string sessionToken, List<HostBase> hosts)
        {
            try
            {
                foreach (var host in hosts)
                {
                    if (string.IsNullOrEmpty(host.HardwareId))
                        logProvider.Trace(MethodBase.GetCurrentMethod()?.Name, new Exception(ErrorMessageTextKeys.ALTERR_AGENTSERVICE_425));
                    else
                        providerFactory.LicensingProvider.SafeActivateLicenseKeyAsync(ProductPollingActionType.Install,
                            downloadId, (int)host.HostType,
                            agentProductVersion,
                            host.LicenseKeyId,
                            hardwareId,
                            string.IsNullOrEmpty(host.HardwareId)? "" : host.HardwareId);
                }

                return ResponseMapper.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return ResponseMapper.Map(ServiceReturnResult.Fail, new Exception(ErrorMessageTextKeys.ALTERR_AGENTSERVICE_157, ex));
            }
        }

        /// <summary>
        /// Passes the briefs straight to the licensing provider. licenseResult stays null if the
        /// provider throws.
        /// </summary>
        public ServiceReturn SafeSmaExpiryCheck(List<SmaLicenseApBrief> licensing, out SmaLicenseCheckResultApBrief licenseResult)
        {
            licenseResult = null;
            try
            {
                licenseResult = providerFactory.LicensingProvider.SafeSmaExpiryCheck(licensing);
                return ResponseMapper.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return ResponseMapper.Map(ServiceReturnResult.Fail,new Exception(ErrorMessageTextKeys.ALTERR_AGENTSERVICE_554,ex));
            }
        }

        /// <summary>
        /// Builds one entry per stored license. Assignee names are host labels for Host licenses
        /// and virtual machine names for VirtualMachine licenses, each sorted in ascending order.
        /// Any other license type throws ArgumentOutOfRangeException, and the catch rethrows it, so
        /// unlike the other methods this one lets exceptions reach the caller instead of returning
        /// Fail.
        /// </summary>
        public ServiceReturn<List<LicenseAssignments>> GetLicensesAssignments()
        {
            List<LicenseAssignments> licensesAssignments = new List<LicenseAssignments>();

            try
            {
                using (var configUow = providerFactory.Config.GetConfigUow())
                {
                    // The license list is fully read into a list first; the loop then queries
                    // hosts or virtual machines through the same unit of work for each license.
                    foreach (LicenseDetails licenseDetails in configUow.Licenses.Get(false).ToList())
                    {
                        var licenseAssignments = new LicenseAssignments()
                        {
                            LicenseId = licenseDetails.LicenseId,
                            Type      = Lannoto.Services.Agent.Worker.Mappers.LicenseTypeMapper.ToContract(licenseDetails.Type),
                        };

                        switch (licenseDetails.Type)
                        {
                            case LicenseType.Host:
                                licenseAssignments.LicenseAssigneeNames =
                                    configUow.Hosts.GetByLicenseKey(licenseDetails.LicenseKey)
                                             .Select(x => x.HostLabel)
                                             .OrderBy(y => y)
                                             .ToList();
                                // We're not adding host ID's here as it'd expose part of the licensing system to the unlicensed even 
                                // if they just run the community version.
                                break;
                            case LicenseType.VirtualMachine:
                                var vmsUsingLicense =
                                    configUow.VirtualMachines.GetByLicenseKey(licenseDetails.LicenseKey)
                                             .OrderBy(y => y.VirtualMachineName)
                                             .ToList();
                                licenseAssignments.LicenseAssigneeNames =
                                    vmsUsingLicense.Select(x => x.VirtualMachineName).ToList();
                                break;
                            default:
                                throw new ArgumentOutOfRangeException();
                        }

                        licensesAssignments.Add(licenseAssignments);
                    }
                }

                return ResponseMapper.MapSuccess(licensesAssignments);
            }
            catch(Exception )
            {
                throw;
            }
        }

        /// <summary>
        /// Returns Host licenses first, then VirtualMachine licenses; licenses of any other type
        /// are left out. Each Host license gets its ActivationsUsed count. Returns null after
        /// tracing if anything throws.
        /// </summary>
        public List<LicenseDetails> GetLicenses(bool validate)
        {
            List<LicenseDetails> licenseDetails = null;
            List<LicenseDetails> hostLicenseDetails = null;
            List<LicenseDetails> vmLicenseDetails = null;
            Dictionary<string, int> activationsUsed = null;
            try
            {
                using (var configUow = providerFactory.Config.GetConfigUow())
                {
                    licenseDetails = configUow.Licenses.Get(false).ToList();

                    hostLicenseDetails = licenseDetails.Where(x => x.Type == LicenseType.Host).ToList();
                    vmLicenseDetails = licenseDetails.Where(x => x.Type == LicenseType.VirtualMachine).ToList();

                    // Activation counts are taken once from the stored Host licenses' keys, before
                    // any validation, and are matched later by LicenseKey.
                    activationsUsed = configUow.Hosts.GetCountByLicenseKeys(hostLicenseDetails.Select(x => x.LicenseKey).ToList());
                }

                if (validate)
                {
                    var validatedLicenses = new List<LicenseDetails>();
                    foreach (LicenseDetails ld in licenseDetails)
                    {
                        // Freeware licenses and VirtualMachine licenses are passed through without
                        // being verified again.
                        if (ld.Edition == LicenseKeyEdition.Freeware ||
                            ld.Type == LicenseType.VirtualMachine)
                        {
                            validatedLicenses.Add(ld);
                            continue;
                        }
                        // info starts as InvalidKey. If the provider throws, info keeps InvalidKey
                        // or any value the provider assigned before throwing, because an out
                        // argument is written through to the caller's variable.
                        var info = CannotUseLicenseKeyReason.InvalidKey;
                        try
                        {
                            // Unlike assignment, the stored deactivation flag and date are passed,
                            // so the check runs against the license's recorded state.
                            providerFactory.LicensingProvider.VerifyLicenseKey(ld.SignedLicenseKey,
                                                                               ld.Deactivated, ld.DeactivationDate,
                                                                               out LicenseDetails validatedLd,
                                                                               out info);
                            // When no exception occurs, the provider's freshly verified copy
                            // replaces the stored record in the result, whatever its Verified
                            // value.
                            validatedLicenses.Add(validatedLd);
                        }
                        catch (Exception)
                        {
                            // On failure the stored record is kept and marked with the reason, so
                            // a bad key still appears in the list.
                            ld.CannotUseLicenseKeyReason = info;
                            validatedLicenses.Add(ld);
                        }
                    }

                    // The lists are rebuilt from the validated set, so validated copies replace
                    // the stored records in the result.
                    hostLicenseDetails =
                        validatedLicenses.Where(x => x.Type == LicenseType.Host).ToList();
                    vmLicenseDetails =
                        validatedLicenses.Where(x => x.Type == LicenseType.VirtualMachine).ToList();
                }

                foreach (var v in hostLicenseDetails)
                {
                    // Keys with no count default to 0. Example: with counts {K1: 3}, the license
                    // with K1 gets 3 and one with K2 gets 0.
                    v.ActivationsUsed = activationsUsed.ContainsKey(v.LicenseKey) ? activationsUsed[v.LicenseKey] : 0;
                }

                return hostLicenseDetails.Concat(vmLicenseDetails).ToList();
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to Get license information", ex);
            }

            return null;
        }

        /// <summary>
        /// Produces one blacklist check entry per license with a non-empty key, keeping duplicates.
        /// An empty input gives an empty list.
        /// </summary>
        private static List<BlacklistLicenseCheckBrief> BlackListMap(IEnumerable<LicenseDetails> licenseDetails)
        {
            var dto = new List<BlacklistLicenseCheckBrief>();
            foreach (LicenseDetails ld in licenseDetails)
            {
                if (!string.IsNullOrEmpty(ld.LicenseKey))
                {
                    dto.Add(new BlacklistLicenseCheckBrief
                            {
                                LicenseId = ld.LicenseKey
                            });
                }
            }

            return dto;
        }

        /// <summary>
        /// Verifies and stores a Host license without linking it to any host, so it skips the
        /// activation-count, cluster and freeware checks that assignment runs. A verified key of
        /// another type fails with LicenseTypeMismatchHost.
        /// </summary>
        public ServiceReturn AddPerpetualLicense(string signedLicenseKey, out CannotUseLicenseKeyReason failureReason)
        {
            failureReason = CannotUseLicenseKeyReason.InvalidKey;
            LicenseDetails licenseDetails = null;

            try
            {
                try
                {
                    providerFactory.LicensingProvider.VerifyLicenseKey(signedLicenseKey, false, null, out licenseDetails, out failureReason);
                }
                catch (Exception ex)
                {
                    // Exceptions from verification and an unverified result both return
                    // ALTERR_STUB_CANNOTVERIFYLICENSEKEY_001; only the first wraps the cause.
                    return ResponseMapper.Map(ServiceReturnResult.Fail, new Exception(ErrorMessageTextKeys.ALTERR_STUB_CANNOTVERIFYLICENSEKEY_001, ex));
                }

                if (licenseDetails == null || !licenseDetails.Verified.HasValue || !licenseDetails.Verified.Value)
                {
                    return ResponseMapper.Map(ServiceReturnResult.Fail, new Exception(ErrorMessageTextKeys.ALTERR_STUB_CANNOTVERIFYLICENSEKEY_001));
                }

                if (licenseDetails.Type != LicenseType.Host)
                {
                    failureReason = CannotUseLicenseKeyReason.LicenseTypeMismatchHost;
                    return ResponseMapper.Map(ServiceReturnResult.Fail,
                                              new Exception(ErrorMessageTextKeys.ALTERR_AGENTSERVICE_600));
                }

                // The same SPLA deactivation check as assignment, with the same two error keys.
                if (licenseDetails.Spla)
                {
                    try
                    {
                        if (providerFactory.LicensingProvider.IsSplaLicenseDeactivatedCallHome(licenseDetails.LicenseKey))
                        {
                            return ResponseMapper.Map(ServiceReturnResult.Fail,
                                                      new Exception(ErrorMessageTextKeys.ALTERR_AGENTSERVICE_439));
                        }
                    }
                    catch (Exception ex)
                    {
                        return ResponseMapper.Map(ServiceReturnResult.Fail,
                                                  new Exception(ErrorMessageTextKeys.ALTERR_AGENTSERVICE_440, ex));
                    }
                }

                using (var config = providerFactory.Config.GetConfigUow(false))
                {
                    // The type check above already guarantees Host, so this assignment keeps the
                    // stored type explicit without changing it.
                    licenseDetails.Type = LicenseType.Host;
                    config.Licenses.Upsert(licenseDetails, true, false, false, protectTrialEndDate: true);
                    config.SaveChanges();
                }

                OnConfigurationUpdateTrigger();
                providerFactory.MspProvider.SafePortalSendInfrastructureAsync(false);

                return ResponseMapper.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                // Failures in the store write, the trigger or the portal send are reported as
                // ALTERR_AGENTSERVICE_581 wrapping the cause.
                return ResponseMapper.Map(ServiceReturnResult.Fail, new Exception(ErrorMessageTextKeys.ALTERR_AGENTSERVICE_581, ex));
            }
        }
    }
}
