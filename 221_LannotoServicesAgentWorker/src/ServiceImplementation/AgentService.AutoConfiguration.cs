/*
 * Holds part of the agent service: turning auto-configuration off, applying it to newly found
 * virtual machines, and two connection tests. Turning it off clears the default flag on backup
 * schedules and retention policies, then makes 14-day on-site and off-site policies the defaults
 * and toggles the default backup location pools. Applying it reads the auto-configuration
 * settings, stored as JSON in a global value, and pushes them onto the chosen VMs of one host in a
 * fixed order: location pools, schedules, retention policies, and then per-VM backup settings.
 * Both connection tests map their outcome into a ServiceReturn and catch any exception into an
 * Error result.
 */
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Services.Agent.Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Reflection;
using Lannoto.Services.Agent.Worker.Mappers;
using Newtonsoft.Json;
using Lannoto.Services.BackupAgent.Interface;
using Lannoto.Contracts.Data.BackupAgents;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Contracts.Mappers.BackupData;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Common.Tracing.Sources;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation {
    public partial class AgentService : IAgentService, IAgentConnectivity, IAgentConfiguration, IAgentInstallers, IAgentCharts, IAgentCallbacks, IAgentLicensing, IAgentVirtualMachineSummary, IAgentHostEnvironment, IAgentErrorHistory, IAgentErrorReport, IAgentHistory, IAgentDriveManagement, IAgentExchangeItemLevelRestore, IAgentReports, IAgentInstantBoot, IAgentNotifications, IAgentMspLink, IAgentJobManagement, IAgentItemLevelRestore, IAgentFileSystem, IAgentActivity, IAgentRestoreOperations, IAgentMaintenance, IAgentCentralMonitoringConsole, IAgentDataVerification, IAgentReplication, IAgentProxySettings, IAgentProfileMigration {

        /// <summary>
        /// Undoes auto-configuration defaults in three stages: schedules, retention policies, then
        /// default location pools. The returned ServiceReturn carries the outcome, and the out flag
        /// separately reports whether the schedule update succeeded.
        /// </summary>
        public Lannoto.Contracts.Data.Services.ServiceReturn ConfigTurnOffAutoConfiguration(out bool success,
            bool validateCreds = false,
            SecurityChallengeCredentialsBrief securityChallengeCredentialsBrief = null)
        {
            // Starts as Success so that, when no default schedule exists and no update is run, the
            // check further down leaves success true.
            var serviceReturn = new Lannoto.Contracts.Data.Services.ServiceReturn
            {
                ReturnResult = ServiceReturnResult.Success
            };
            success = true;
            try
            {
                // Credentials are checked only when validateCreds is true and a brief is supplied;
                // otherwise the method goes straight to the schedule changes.
                if (validateCreds && securityChallengeCredentialsBrief != null)
                {
                    var validateCredsRes = securityChallengeProvider.ValidateChallenge(
                        Mappers.SecurityChallengeCredentialsMapper.ToSecurityChallengeCredentials(securityChallengeCredentialsBrief), false);
                    if (!validateCredsRes)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Verification of the security challenge failed");
                        // A failed challenge returns before anything is changed, so no schedule or
                        // policy is touched.
                        return Lannoto.Contracts.Mappers.Service.Response.Map(ServiceReturnResult.SecurityChallengeFailed,
                            new Exception("ALTERR_AGENTSERVICE_579"), null);
                    }
                }
                // Loads the backup schedules; only scheduleList is used below.
                ConfigGetSchedules(string.Empty, true,
                            JobOperationType.Backup,
                            out var scheduleList,
                            out var scheduleDictionary, true);
                // Only schedules now marked as default are changed; if there are none, no schedule
                // update is made and serviceReturn stays Success.
                var scheduleUpdateList = scheduleList.Where(x => x.IsDefault).ToList();
                if (scheduleUpdateList.Any())
                {
                    var scheduleUpdates = new List<BackupSchedule>();

                    foreach (var schedule in scheduleUpdateList)
                    {
                        schedule.IsDefault = false;
                        scheduleUpdates.Add(schedule);
                    }
                    // The out flag from the update becomes the method's success value, and the
                    // returned ServiceReturn is checked again after the retention stage.
                    serviceReturn = ConfigUpdateBackupSchedules(string.Empty, scheduleUpdates, out var autoConfigOff, true);
                    success = autoConfigOff;
                }

                var retentions = new List<Contracts.Data.Config.RetentionPolicy>();
                ConfigGetAllAvailableRetentionPolicies(string.Empty, out retentions);
                Contracts.Data.Config.RetentionPolicy onsiteRetention = null;
                Contracts.Data.Config.RetentionPolicy offSiteRetention = null;
                // With no retention policies at all, both 14-day lookups stay null and two new
                // policies are inserted in the next unit of work.
                if (retentions.Count > 0)
                {
                    // Takes the first default policy on each side, primary meaning on-site and
                    // non-primary meaning off-site, so at most two policies are demoted here.
                    var onSite = retentions.FirstOrDefault(x => x.IsPrimary && x.IsDefault);
                    var offSite = retentions.FirstOrDefault(x => !x.IsPrimary && x.IsDefault);
                    var unsetRetPolicyList = new List<Contracts.Data.Config.RetentionPolicy>();
                    if (onSite != null)
                    {
                        unsetRetPolicyList.Add(onSite);
                    }
                    if (offSite != null)
                    {
                        unsetRetPolicyList.Add(offSite);
                    }
                    if (unsetRetPolicyList.Any())
                    {
                        // The demotion is saved in its own unit of work before new defaults are
                        // set. If a demoted policy is also the 14-day match found below, it is the
                        // same object, so it is first set false and then set back to true.
                        using (var uow = providerFactory.Config.GetConfigUow(false))
                        {
                            foreach (var ret in unsetRetPolicyList)
                            {
                                ret.IsDefault = false;
                                uow.RetentionPolicies.UpdateRetentionPolicy(ret);
                            }
                            uow.SaveChanges();
                        }
                    }
                    // The new on-site default must keep 14 days, be primary and have GFS archival
                    // disabled. The off-site one must also be non-immutable, so an immutable
                    // 14-day off-site policy is passed over and a new one is created.
                    onsiteRetention = retentions.FirstOrDefault(x => x.RetentionDays == 14
                        && x.IsPrimary
                        && x.GfsArchivalPolicy == GfsArchivalPolicy.Disabled);
                    offSiteRetention =
                        retentions.FirstOrDefault(x => x.RetentionDays == 14
                            && !x.IsPrimary
                            && x.GfsArchivalPolicy == GfsArchivalPolicy.Disabled && !x.IsImmutable);
                }

                var newRetentionPolicies = new List<Contracts.Data.Config.RetentionPolicy>();
                using (var uow = providerFactory.Config.GetConfigUow(false))
                {
                    if (onsiteRetention != null)
                    {
                        onsiteRetention.IsDefault = true;
                        uow.RetentionPolicies.UpdateRetentionPolicy(onsiteRetention);
                    }
                    else
                    {
                        // The second argument is true for the on-site policy and false for the
                        // off-site one below. For example, if only an on-site match exists, one
                        // new off-site policy is inserted.
                        newRetentionPolicies.Add(Lannoto.Contracts.Mappers.Retention.RetentionPolicyMapper.MapNewPolicy(14, true, true));
                    }

                    if (offSiteRetention != null)
                    {
                        offSiteRetention.IsDefault = true;
                        uow.RetentionPolicies.UpdateRetentionPolicy(offSiteRetention);
                    }
                    else
                    {
                        newRetentionPolicies.Add(Lannoto.Contracts.Mappers.Retention.RetentionPolicyMapper.MapNewPolicy(14, false, true));
                    }

                    // Skips the insert when both defaults came from existing policies, leaving
                    // only updates to save.
                    if (newRetentionPolicies.Count > 0)
                    {
                        uow.RetentionPolicies.InsertRetentionPolicies(newRetentionPolicies);
                    }

                    uow.SaveChanges();
                }
                // Reflects the schedule update result; when no schedule update ran, this stays
                // Success.
                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    success = false;
                }
                BackupLocationPool backupDefaultLocPool;
                BackupLocationPool offsiteDefaultLocPool;
                // Reads both current default pools in one unit of work, with true for the backup
                // pool and false for the off-site pool, before either is toggled.
                using (var uow = configProvider.GetConfigUow(true))
                {
                    backupDefaultLocPool = uow.BackupLocationPools.GetDefault(true);
                    offsiteDefaultLocPool = uow.BackupLocationPools.GetDefault(false);
                }

                // Each pool is toggled only if a default exists, passing the same true/false flag
                // used to look it up.
                if (backupDefaultLocPool != null)
                {
                    serviceReturn = ConfigToggleDefaultBackupLocationPool(backupDefaultLocPool.ID, true, false);
                }

                if (offsiteDefaultLocPool != null)
                {
                    serviceReturn = ConfigToggleDefaultBackupLocationPool(offsiteDefaultLocPool.ID, false, false);
                }
                return Lannoto.Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Success);

            }
            catch (Exception ex)
            {
                // Any failure in any stage is logged and returned as Error. Changes already saved
                // by earlier units of work stay in place.
                Tracer.Error("Exception", ex, this, MethodBase.GetCurrentMethod().Name);
                return Lannoto.Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Error,
                new Exception("ALTERR_AGENTSERVICE_030", ex), null);
            }

        }

        /// <summary>
        /// Applies the stored auto-configuration settings to the VMs of one host whose system IDs
        /// are given. Every later stage needs at least one VM to be found, so an unknown host or
        /// unmatched IDs leave everything unchanged. Only the final stage fires the configuration
        /// update trigger.
        /// </summary>
        public void ConfigApplyAutoConfiguration(List<string> virtualMachinesSystemIds, string hostId)
        {
            var autoConfigSettings = new AutoConfigurationSettingsBrief();
            var virtualMachines = new List<VirtualMachine>();
            var vmIds = new List<string>();
            var retentionPolicies = new List<Contracts.Data.Config.RetentionPolicy>();
            var host = new Host();
            // Host, matching VMs and the settings JSON are read in one unit of work, and the
            // writes happen in later ones.
            using (var uow = providerFactory.Config.GetConfigUow(false))
            {
                host = uow.Hosts.Get(hostId, false);

                // The VMs are looked up by host ID and system IDs, and vmIds holds their internal
                // IDs, which all later stages key on.
                virtualMachines = uow.VirtualMachines.GetVirtualMachinesByHostIdAndSystemIds(hostId, virtualMachinesSystemIds);
                if (virtualMachines != null && virtualMachines.Count > 0)
                {
                    vmIds = virtualMachines.Select(vm => vm.ID).ToList();
                }
                var autoConfigGlobalValue = uow.Globals.Get(Lannoto.Resources.Strings.Globals.AutoConfigurationValues);
                // The settings come from the AutoConfigurationValues global value, deserialized
                // with Newtonsoft.Json.
                autoConfigSettings = JsonConvert.DeserializeObject<AutoConfigurationSettingsBrief>(autoConfigGlobalValue.Value);
            }

            using (var uow = providerFactory.Config.GetConfigUow(false))
            {
                if (autoConfigSettings != null && virtualMachines.Count > 0 && vmIds.Count > 0)
                {
                    // Only the first selected primary pool ID is used. FirstOrDefault gives null
                    // when the list is empty.
                    uow.VirtualMachines.SetVirtualMachinePrimaryDefaultLocationForAutoConfig(
                    autoConfigSettings.SelectedPrimaryDefaultLocationPoolIds.FirstOrDefault(), vmIds);
                    var offsiteVmbSettings = new List<Contracts.Data.Config.VirtualMachineOffsiteLocationPool>();
                    var vmsWithoutSecondary = uow.VirtualMachines.GetVirtualMachinesWithoutSecondaryLocationSet();
                    foreach (var vmId in vmIds)
                    {
                        // Each VM gets an off-site pool link to the first selected off-site pool
                        // ID. The same link objects are then passed to the summary provider.
                        var locPool = new Contracts.Data.Config.VirtualMachineOffsiteLocationPool(vmId,
                            autoConfigSettings.SelectedOffsiteDefaultLocationPoolIds.FirstOrDefault());
                        uow.VirtualMachineOffsiteLocationPools.Insert(locPool, true);
                        offsiteVmbSettings.Add(locPool);
                    }
                    // The same list is passed as the first and last argument, with empty lists in
                    // between.
                    providerFactory.VirtualMachineSummaryProvider.SetVirtualMachinesOffsiteBackupLocationPool(
                            offsiteVmbSettings,
                            new List<string>(),
                            new List<BackupLocationPool>(),
                            offsiteVmbSettings);
                }
            }
            // Every selected default schedule gets every VM. For example, schedules s1 and s2 with
            // VMs v1 and v2 give {s1: [v1, v2], s2: [v1, v2]}.
            if (autoConfigSettings.SelectedDefaultScheduleIds.Count > 0 && virtualMachines.Count > 0 && vmIds.Count > 0)
            {
                var scheduleToVmIdsMap = new Dictionary<string, List<string>>();
                foreach (var scheduleId in autoConfigSettings.SelectedDefaultScheduleIds)
                {
                    // Each entry gets its own copy of vmIds, so the schedules do not share one
                    // list instance.
                    scheduleToVmIdsMap.Add(scheduleId, new List<string>(vmIds));
                }
                ConfigUpsertVirtualMachinesBackupSchedules(string.Empty,
                    scheduleToVmIdsMap,
                    new List<string>(),
                    new Dictionary<string, List<string>>(),
                    false);
            }
            // Reloads the retention policies, so the lookup by selected ID sees the current stored
            // set.
            ConfigGetAllAvailableRetentionPolicies(string.Empty, out retentionPolicies);
            if (vmIds.Count > 0 && retentionPolicies.Count > 0
                && (autoConfigSettings.SelectedOffsiteDefaultRetentionPolicyIds.Count > 0 ||
                autoConfigSettings.SelectedPrimaryDefaultRetentionPolicyIds.Count > 0))
            {
                // The request carries an empty challenge credentials object.
                var updateRetentionPolicyBriefs = new Contracts.Dto.UpdateRetentionPoliciesRequestBrief();
                updateRetentionPolicyBriefs.SecurityChallengeCredentials = new SecurityChallengeCredentialsBrief();
                var retentionPolicyBriefs = new List<RetentionPolicyBrief>();
                var summaryVirtualMachine = new List<SummaryVirtualMachineBrief>();
                // Summaries are limited to the VMs being configured, then mapped to briefs that
                // are attached to each chosen policy.
                var virtualMachineSummaries = GetVirtualMachineSummary().Where(x => vmIds.Contains(x.VirtualMachineId)).ToList();
                if (virtualMachineSummaries != null)
                {
                    foreach (var vmSummary in virtualMachineSummaries)
                    {
                        var summaryVirtualMachineBrief = VirtualMachineSummaryMapper.MapVirtualMachine(vmSummary);
                        summaryVirtualMachine.Add(summaryVirtualMachineBrief);
                    }
                }
                if (autoConfigSettings.SelectedPrimaryDefaultRetentionPolicyIds.Count > 0
                    && vmIds.Count > 0 && summaryVirtualMachine.Count > 0)
                {
                    // Only the first selected primary policy ID is matched. For example, with
                    // selected IDs [a, b], only policy a receives the VMs, and an ID that matches
                    // no stored policy adds nothing.
                    var primaryRetentionOfSelectedId = retentionPolicies.Where(x => x.Id == autoConfigSettings.SelectedPrimaryDefaultRetentionPolicyIds.FirstOrDefault()).FirstOrDefault();
                    if (primaryRetentionOfSelectedId != null)
                    {
                        var primRet = RetentionMapper.Map(primaryRetentionOfSelectedId);
                        if (summaryVirtualMachine.Count > 0)
                        {
                            primRet.VirtualMachines.AddRange(summaryVirtualMachine);
                        }
                        updateRetentionPolicyBriefs.RetentionPolicyBriefs.Add(primRet);

                    }
                }
                if (autoConfigSettings.SelectedOffsiteDefaultRetentionPolicyIds.Count > 0
                    && vmIds.Count > 0 && summaryVirtualMachine.Count > 0)
                {
                    // The same first-ID rule applies to the off-site selection, so at most two
                    // policies, one per side, go into the request.
                    var offSiteRetentionOfSelectedId = retentionPolicies.Where(x => x.Id == autoConfigSettings.SelectedOffsiteDefaultRetentionPolicyIds.FirstOrDefault()).FirstOrDefault();
                    if (offSiteRetentionOfSelectedId != null)
                    {
                        var offsRet = RetentionMapper.Map(offSiteRetentionOfSelectedId);
                        if (summaryVirtualMachine.Count > 0)
                        {
                            offsRet.VirtualMachines.AddRange(summaryVirtualMachine);
                        }
                        updateRetentionPolicyBriefs.RetentionPolicyBriefs.Add(offsRet);
                    }
                }
                // Sends the request only when at least one selected policy was found.
                if (updateRetentionPolicyBriefs.RetentionPolicyBriefs.Count > 0)
                {
                    UpsertRetentionPoliciesAutoConfig(updateRetentionPolicyBriefs, out _, false, true);
                }
            }
            if (vmIds.Count > 0)
            {
                // Fetches the summaries again, this time as backup settings for every VM. Each
                // configured VM is then looked up, and a VM without a summary entry is skipped.
                var brief = GetVirtualMachineSummary().Select(Lannoto.Services.Agent.Worker.Mappers.VirtualMachineSummaryMapper.MapVmBackupSettings).ToList();
                var vmIdWithBackupSettings =
                    new Dictionary<string, Contracts.Data.Config.DatabaseMappings.VirtualMachineBackupSettingsDei>();
                foreach (var uncofiguredVM in vmIds)
                {
                    var vmBackupSettings = brief.Where(x => x.VirtualMachineId == uncofiguredVM).FirstOrDefault();
                    if (vmBackupSettings != null)
                    {
                        // VSS, CDP, ISO and CBT settings are applied only when the host is missing
                        // or not External. Encryption and deduplication below apply to every VM
                        // found.
                        if (host == null || (host != null && host.HostType != HostType.External))
                        {
                            // The settings store VSS as enabled, while the VM settings store it as
                            // skipped, so the value is inverted: VssSettingsEnabled true gives
                            // SkipVss false.
                            vmBackupSettings.SkipVss = !autoConfigSettings.VssSettingsEnabled;
                            vmBackupSettings.CdpEnabled = autoConfigSettings.CdpEnabled;
                            if (vmBackupSettings.CdpEnabled)
                            {
                                // The stored frequency number is cast straight to CdpMaxFrequency.
                                vmBackupSettings.CdpFrequency = (CdpMaxFrequency)autoConfigSettings.MaximumFrequencySelected;
                            }
                            // Application consistency is set only when VSS is in use and CDP is
                            // on. For example, VssSettingsEnabled true and CdpEnabled true set it,
                            // but VssSettingsEnabled false leaves it unchanged.
                            if (!vmBackupSettings.SkipVss && vmBackupSettings.CdpEnabled)
                            {
                                vmBackupSettings.CdpAppConsistency = (CdpAppConsistency)autoConfigSettings.ApplicationConsistentFrequencySelected;
                            }
                            // ExcludeISO is inverted into BackupIsos.
                            vmBackupSettings.BackupIsos = !autoConfigSettings.ExcludeISO;
                            //Here we expect if CBT is used (depends on the global variable)
                            //then the CBT must be enabled by default.
                            vmBackupSettings.AutoEnableCbt = autoConfigSettings.UseCBT;
                            vmBackupSettings.CbtEnabled = autoConfigSettings.UseCBT;
                        }
                        vmBackupSettings.UseEncryption = autoConfigSettings.EncryptionEnabled;
                        vmBackupSettings.DedupEnabled = autoConfigSettings.DeduplicationEnabled;
                        var vmBackupDev = Lannoto.Services.Agent.Worker.Mappers.VirtualMachineMapper.MapBackupSettings(vmBackupSettings);
                        // Newly configured VMs are written with the latest backup version format.
                        vmBackupDev.BackupVersionFormat = BackupVersionFormatMapper.LatestBackupVersionFormat;
                        vmIdWithBackupSettings.Add(uncofiguredVM, vmBackupDev);
                    }
                }
                // Backup settings are written only when at least one VM had a summary entry.
                if (vmIdWithBackupSettings.Any())
                {
                    ConfigUpsertVirtualMachineBackupSettings(vmIdWithBackupSettings, false);
                }
                // Fires whenever any VM was configured, even when no backup settings were written.
                OnConfigurationUpdateTrigger();
            }
        }
        /// <summary>
        /// Asks the remote backup agent to run a two-way connection test. Only a Connected status
        /// gives Success; a missing connection, a failed call, any other status or an exception all
        /// give Error.
        /// </summary>
        public Lannoto.Contracts.Data.Services.ServiceReturn TestBackupAgentConnection(string backupAgentId)
        {
            try
            {
                // The connection is found through the ID of the backup agent that manages it.
                var connection = connectionManager.GetConnectionByManagedByBackupAgentId(backupAgentId);
                if (connection == null)
                {
                    logProvider.Trace(MethodInfo.GetCurrentMethod().Name, "Connection Details for Backup Agent Id " + backupAgentId + " is null.");
                    return Lannoto.Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Error);
                }

                ServiceReturn<BackupAgentTestConnectionResult> response = null;

                // The test runs inside the proxy callback, which stores the agent's reply in the
                // captured response.
                backupAgentProxyHelper.OpenConnection(connection,
                    (proxy) =>
                    {
                        response = proxy.TestConnection2WaySimple(backupAgentId);
                    });

                // response stays null if the proxy never runs the callback, which falls through to
                // Error.
                if (response != null && response.ReturnResult == ServiceReturnResult.Success)
                {
                    // A successful call is not enough: the agent must also report Connected. Any
                    // other status is logged and falls through to Error.
                    if (response.ReturnData.BackupAgentConnectionStatus == BackupAgentConnectionStatus.Connected)
                    {
                        return new Lannoto.Contracts.Data.Services.ServiceReturn(ServiceReturnResult.Success);
                    }

                    logProvider.Trace(MethodInfo.GetCurrentMethod().Name, "TestConnection2WaySimple Failed: " + response.ReturnData.BackupAgentConnectionStatus.ToString());
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and the method falls through to the final Error return.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "An exception occurred while executing Local Sub Agent Restart logic", ex);
            }

            return Lannoto.Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Error);
        }

        /// <summary>
        /// Checks the given credentials against a machine named by address or name. The detailed
        /// result goes back through the out parameter, and the ServiceReturn gives only a coarse
        /// status.
        /// </summary>
        public Lannoto.Contracts.Data.Services.ServiceReturn TestConnectionToMachine(string machineIpAddressOrName, string userName, string password, string domain, out Lannoto.Contracts.Data.HostManagement.HostConnectionResponse hostConnectionResponse)
        {
            // Set before the try, so the caller gets an empty response object even when
            // authentication throws.
            hostConnectionResponse = new Lannoto.Contracts.Data.HostManagement.HostConnectionResponse();
            try
            {
                hostConnectionResponse = providerFactory.WindowsConnectionProvider.AuthenticateConnectionToHost(machineIpAddressOrName, userName, password, domain);

                // Only an AccessDenied reason, after conversion with ToVmb, becomes NetworkError.
                // Any other reason returns Success, so the caller must read the failure details
                // from hostConnectionResponse.
                if (hostConnectionResponse.FailedHostConnectionReason.ToVmb() == FailedHostConnectionReason.AccessDenied)
                {
                    return new Lannoto.Contracts.Data.Services.ServiceReturn(ServiceReturnResult.NetworkError);
                }

                return new Lannoto.Contracts.Data.Services.ServiceReturn(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                // An exception becomes Error, with the original exception wrapped inside a coded
                // one.
                return Lannoto.Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Error,
                new Exception("ALTERR_AGENTSERVICE_068", ex), null);
            }

        }

    }
}
