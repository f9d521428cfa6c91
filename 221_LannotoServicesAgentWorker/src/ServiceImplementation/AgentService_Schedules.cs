/*
 * Manages backup schedule assignments for virtual machines and sandbox restore settings in the
 * agent's configuration store. Each public method opens a config unit of work from
 * providerFactory, reads or changes schedules, settings and subscriptions, and maps the outcome to
 * a ServiceReturn. Any exception is caught and wrapped with a fixed error code. The upsert and
 * update paths save the unit of work and recompute schedule times for the affected machines
 * through the summary provider. The upsert, create and update paths call
 * OnConfigurationUpdateTrigger after the unit of work is disposed. FilterOutAutoConfigVms is a
 * separate filter that narrows a summary list by name rules from auto-configuration settings.
 */
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Mappers.Service;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Dto;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
    public partial class AgentService
    {
        /// <summary>
        /// Applies three kinds of change in one unit of work: it deletes schedules, subscribes
        /// machines to schedules, and unsubscribes machines from schedules. In both dictionaries
        /// the key is a schedule id and the value is a list of virtual machine ids. Every machine
        /// touched along the way is gathered so that its schedule data can be recomputed before the
        /// single SaveChanges.
        /// </summary>
        public ServiceReturn ConfigUpsertVirtualMachinesBackupSchedules(string sessionToken, Dictionary<string, List<string>> schedules, List<string> deletedSchedules, 
            Dictionary<string, List<string>> unassignScheduleIds, bool skipSyncConfig = false)
        {
            try
            {
                // This list is filled by all three phases. Only the unassign phase checks for a
                // machine that is already listed, so the deletion and subscribe phases can add the
                // same machine more than once.
                var virtualMachinesToSync = new List<VirtualMachineBase>();

                using (var uow = providerFactory.Config.GetConfigUow())
                {
                    // if a user deletes a schedule make sure setting back up to default occurs 
                    if (deletedSchedules.Any())
                    {
                        foreach (var deletedSchedule in deletedSchedules)
                        {
                            // Subscribers are read before the Delete call below, so machines that
                            // lose a deleted schedule still end up in the sync list.
                            var virtualMachines = uow.VirtualMachines.GetSubscribers(deletedSchedule, false).ToList();
                            virtualMachinesToSync.AddRange(virtualMachines);
                        }
                        uow.BackupSchedules.Delete(deletedSchedules);
                    }

                    foreach (var kvp in schedules)
                    {
                        // Key is the schedule id and Value holds the machine ids to attach. The
                        // machines are then loaded back as base records and added for resync.
                        uow.VirtualMachines.Subscribe(kvp.Value, kvp.Key);
                        virtualMachinesToSync.AddRange(uow.VirtualMachines.GetBase(kvp.Value, false, true));
                    }

                    if (unassignScheduleIds.Any())
                    {
                        foreach (var unassignment in unassignScheduleIds)
                        {
                            uow.VirtualMachines.Unsubscribe(unassignment.Value, unassignment.Key);

                            // make sure to make the machines be re-synced because of the update
                            foreach (var virtualMachineDbId in unassignment.Value)
                            {
                                // make sure to not unnecessarily pull the same virtual machines multiple times
                                if (virtualMachinesToSync.All(x => x.ID != virtualMachineDbId))
                                {
                                    virtualMachinesToSync.Add(uow.VirtualMachines.GetVirtualMachine(virtualMachineDbId));
                                }
                            }

                            // cmc setting no longer in use - delete it from backupschedule table
                            if (uow.BackupSchedules.IsCmcWithNoSubscriptions(unassignment.Key))
                            {
                                uow.BackupSchedules.Delete(unassignment.Key);
                            }
                        }
                    }

                    // Runs inside the still-open unit of work and before SaveChanges. Any changes
                    // that HandleVmsOverridenByUiChanges makes through uow are therefore saved
                    // together with the schedule edits.
                    SetVmsToBackupSchedule(uow, virtualMachinesToSync);
                    uow.SaveChanges();
                }
                // Called with null sender and arguments, after the using block has disposed the
                // unit of work.
                VirtualMachineSummaryProviderUpdateMspEventHandler(null, null);
                // A caller that batches several edits can pass skipSyncConfig to hold back the
                // configuration trigger.
                if (!skipSyncConfig)
                {
                    OnConfigurationUpdateTrigger();
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                // Among the methods shown here, only this one also traces the error before
                // returning it wrapped under the same code.
                Tracer.Error("ALTERR_AGENTSERVICE_043", ex, this, "ConfigUpsertVirtualMachinesBackupSchedules");
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_043", ex));
            }
        }

        /// <summary>
        /// Does nothing when the list is empty. The schedule subscriptions are loaded once and
        /// passed to both summary-provider calls. The out result of the override handler is
        /// discarded.
        /// </summary>
        private void SetVmsToBackupSchedule(IConfigUow uow, List<VirtualMachineBase> virtualMachinesToSync)
        {
            // update configuration for impacted vms and updated schedules
            if (virtualMachinesToSync.Any())
            {
                var schedulesWithSubscriptions = uow.BackupSchedules.GetBackupScheduleSubscriptions();                
                providerFactory.VirtualMachineSummaryProvider.UpdateAllScheduleTimes(virtualMachinesToSync, schedulesWithSubscriptions);
                providerFactory.VirtualMachineSummaryProvider.UpdateSchedulePromise(schedulesWithSubscriptions);

                providerFactory.MspConfigurationProvider.HandleVmsOverridenByUiChanges(uow, virtualMachinesToSync, out _);
            }
        }

        /// <summary>
        /// Filters in a fixed order: the instant-boot tag first, then the optional comma-separated
        /// name exclusions, then the optional sandbox-restore name pattern. Each step reassigns the
        /// list, and the later steps are skipped once it is empty.
        /// </summary>
        private List<VirtualMachineSummary> FilterOutAutoConfigVms(List<VirtualMachineSummary> virtualMachineSummaries, AutoConfigurationSettingsBrief autoConfigSettings)
        {
            // The brackets are escaped, so the pattern matches the literal tag "[Instant Boot]"
            // anywhere in the name. The match is case-sensitive, and this removal happens whatever
            // the settings say.
            var instantBootPattern = @"\[Instant Boot\]";

            virtualMachineSummaries = virtualMachineSummaries.Where(o => !Regex.IsMatch(o.VirtualMachineName, instantBootPattern)).ToList();
            if (autoConfigSettings.ExcludeSpecificNamesEnabled && !string.IsNullOrEmpty(autoConfigSettings.ExcludeNames) && virtualMachineSummaries.Count > 0)
            {
                // For example, " a, b ,,c" becomes ["a", "b", "c"].
                var excludeNames = autoConfigSettings.ExcludeNames.Split(',').Select(name => name.Trim()).Where(name => name.Length > 0).ToList();
                // Matching is a case-insensitive substring test, so an exclusion "web" also drops
                // "Webserver01". An entry that is empty after trimming (for example from "a,,b" or
                // a trailing comma) is ignored.
                virtualMachineSummaries = virtualMachineSummaries.Where(vm => !excludeNames.Any(exclusion =>
                    vm.VirtualMachineName.IndexOf(exclusion, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            }

            if(autoConfigSettings.ExcludeSandboxRestoreEnabled && virtualMachineSummaries.Count > 0)
            {
                // Matched anywhere in the name and ignoring case, so "Web-SANDBOX-1234-56-78" is
                // dropped while "sandbox-12-34-56" is kept.
                var sandboxRestoreNamePattern = @"sandbox-\d{4}-\d{2}-\d{2}";
                virtualMachineSummaries = virtualMachineSummaries.Where(vm =>
                    !Regex.IsMatch(vm.VirtualMachineName, sandboxRestoreNamePattern, RegexOptions.IgnoreCase)).ToList();
            }

            return virtualMachineSummaries;
        }

        /// <summary>
        /// Both outs are set to null first, so they have a value even when the try block fails.
        /// Subscriber counts are only computed when getSubscriberCount is set and Get returns an
        /// IList. In every other case subscriptions stays null.
        /// </summary>
        public ServiceReturn ConfigGetSandboxRestoreSettings(string sessionToken, out IEnumerable<SandboxRestoreSetting> sandboxRestoreSettings, out Dictionary<SandboxRestoreSetting, List<VirtualMachineBase>> subscriptions, bool getSubscriberCount)
        {
            sandboxRestoreSettings = null;
            subscriptions = null;
            try
            {
                using (var uow = providerFactory.Config.GetConfigUow(true))
                {
                    sandboxRestoreSettings = uow.SandboxRestoreSettings.Get();
                    if (getSubscriberCount)
                    {
                        if (sandboxRestoreSettings is IList<SandboxRestoreSetting> sandboxRestoreSettingList)
                        {
                            var rawSubscriptions = uow.SandboxRestoreSettings.GetSandboxRestoreScheduleSubscriptions(sandboxRestoreSettingList.ToList());

                            // map subscription keys from backup schedule to the setting object
                            subscriptions = rawSubscriptions.ToDictionary(rawSubscription => rawSubscription.Key, rawSubscription => uow.VirtualMachines.GetBase(rawSubscription.Value, false, false).ToList());
                            foreach (var setting in sandboxRestoreSettingList)
                            {
                                // Settings are matched to dictionary keys by ID, not by reference.
                                // A setting with no subscription entry keeps whatever
                                // SubscriberCount it already had.
                                if (subscriptions.Keys.FirstOrDefault(x => x.ID == setting.ID) != null)
                                {
                                    var scheduleSubscriptions = subscriptions.First(x => x.Key.ID == setting.ID);
                                    setting.BackupSchedule.SubscriberCount = scheduleSubscriptions.Value.Count();
                                }
                            }
                        }
                    }
                }
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_044", ex));
            }
        }

        /// <summary>
        /// Single-setting counterpart of the method above. When the id is not found, it still
        /// returns Success, and both outs are null.
        /// </summary>
        public ServiceReturn ConfigGetSandboxRestoreSettingSchedule(string sessionToken, string sandboxRestoreSettingId, out SandboxRestoreSetting sandboxRestoreSetting, out Dictionary<SandboxRestoreSetting, List<VirtualMachineBase>> subscriptions, bool getSubscriberCount)
        {
            sandboxRestoreSetting = null;
            subscriptions = null;
            try
            {
                using (var uow = providerFactory.Config.GetConfigUow(true))
                {
                    sandboxRestoreSetting = uow.SandboxRestoreSettings.Get(sandboxRestoreSettingId);
                    if (getSubscriberCount && sandboxRestoreSetting != null)
                    {
                        var rawSubscriptions = uow.SandboxRestoreSettings.GetSandboxRestoreScheduleSubscriptions(new List<SandboxRestoreSetting>(){ sandboxRestoreSetting });

                        // map subscription keys from backup schedule to the setting object
                        subscriptions = rawSubscriptions.ToDictionary(rawSubscription => rawSubscription.Key, rawSubscription => uow.VirtualMachines.GetBase(rawSubscription.Value, false, false).ToList());
                    }
                }
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_045", ex));
            }
        }

        /// <summary>
        /// Both outs start as empty lists, so a failure returns empty collections rather than null.
        /// </summary>
        public ServiceReturn ConfigCreateSandboxRestoreSettings(string sessionToken, IEnumerable<SandboxRestoreSetting> sandboxRestoreSettings, out IEnumerable<string> sandboxRestoreSettingIds, out IEnumerable<string> backupScheduleIds)
        {
            sandboxRestoreSettingIds = new List<string>();
            backupScheduleIds = new List<string>();
            try
            {
                using (var uow = providerFactory.Config.GetConfigUow())
                {
                    // Schedules are created first. The returned ids are paired with settings by
                    // position: the i-th id goes to the i-th setting's BackupSchedule. This
                    // pairing requires Create to return ids in input order.
                    backupScheduleIds = uow.BackupSchedules.Create(sandboxRestoreSettings.Select(setting => setting.BackupSchedule).ToList());
                    // create the setting after the schedule so that we have a schedule id to use
                    for (var i = 0; i < sandboxRestoreSettings.Count(); i++)
                    {
                        sandboxRestoreSettings.ElementAt(i).BackupSchedule.ID = backupScheduleIds.ElementAt(i);
                    }

                    // Settings are created after their schedule ids have been filled in, and both
                    // creates are saved together by one SaveChanges.
                    sandboxRestoreSettingIds = uow.SandboxRestoreSettings.Create(sandboxRestoreSettings);
                    uow.SaveChanges();
                }
                OnConfigurationUpdateTrigger();
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_046", ex));
            }
        }

        /// <summary>
        /// success becomes true only after the updates, the save and the schedule-time
        /// recalculation have all finished. On any exception it stays false.
        /// </summary>
        public ServiceReturn ConfigUpdateSandboxRestoreSettings(string sessionToken, IEnumerable<SandboxRestoreSetting> sandboxRestoreSettings, out bool success)
        {
            success = false;
            try
            {
                // Materialising the input means the Select, the Update call and the foreach loop
                // all work on the same setting objects.
                sandboxRestoreSettings = sandboxRestoreSettings.ToList();
                using (var uow = providerFactory.Config.GetConfigUow())
                {
                    uow.BackupSchedules.Update(sandboxRestoreSettings.Select(setting => setting.BackupSchedule));
                    uow.SandboxRestoreSettings.Update(sandboxRestoreSettings);

                    // redo virtual machine backup schedule period start times
                    var virtualMachineIds = new List<string>();
                    foreach (var setting in sandboxRestoreSettings)
                    {
                        var virtualMachines = uow.VirtualMachines.GetSubscribers(setting.BackupSchedule.ID, false);
                        foreach (var vm in virtualMachines)
                        {
                            // Collects distinct machine ids across all updated settings, so a
                            // machine subscribed to several of them is reloaded only once.
                            if (!virtualMachineIds.Contains(vm.ID))
                            {
                                virtualMachineIds.Add(vm.ID);
                            }
                        }
                    }
                    uow.SaveChanges();
                    
                    // The machines are loaded and their schedule times recomputed after
                    // SaveChanges. Unlike the upsert path, no UpdateSchedulePromise or override
                    // handling runs here.
                    var virtualMachinesToSync = uow.VirtualMachines.GetBase(virtualMachineIds, false, true).ToList();
                    if (virtualMachinesToSync.Any())
                    {
                        var backupSchedules = uow.BackupSchedules.GetBackupScheduleSubscriptions();
                        providerFactory.VirtualMachineSummaryProvider.UpdateAllScheduleTimes(virtualMachinesToSync, backupSchedules);
                    }
                    success = true;
                }
                OnConfigurationUpdateTrigger();
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_047", ex));
            }
        }
    }
}
