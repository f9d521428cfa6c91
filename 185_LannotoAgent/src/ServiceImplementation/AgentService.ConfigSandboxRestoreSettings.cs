/*
 * These AgentService methods manage backup schedule assignment for virtual machines and the
 * sandbox restore settings that each own a backup schedule. Every method checks the session token
 * first, then opens a config DbContext and a unit of work. The getters pass true to
 * CreateUnitOfWork; the writers pass false and call SaveChanges. Any exception is caught and
 * mapped to UnHandledError, with the original exception wrapped inside a coded one. After changing
 * schedules, the writers recompute next backup, offsite copy and verification times for the
 * affected machines. Create and update then call jobScheduler.ReloadDetailsFromConfig once the
 * unit of work is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.Config;
using Lannoto.Agent.Mappers;
using Lannoto.Agent.Interface;
using Lannoto.Agent.Interface.Data;

namespace Lannoto.Agent.ServiceImplementation
{
    public partial class AgentService : IAgentService, IAgentBackupOperations, IAgentConfiguration, IAgentConnectionManagement, IAgentDriveManagement,
        IAgentErrorHistory, IAgentFileSystem, IAgentHistory, IAgentHostEnvironment, IAgentInstantBoot, IAgentItemLevelRestore, IAgentJobManagement,
        IAgentJobScheduling, IAgentLicensing, IAgentMaintenance, IAgentMigrate, IAgentNotifications, IAgentOffsiteCopyOperations, IAgentProgress,
        IAgentQueries, IAgentRestoreOperations, IAgentVirtualMachineSummary, IAgentReports, IAgentCallbacks, IAgentInstallers,
        IAgentExchangeItemLevelRestore, IAgentCharts, IAgentCentralMonitoringConsole, IAgentErrorReport, IAgentMspLink
    {
        /// <summary>
        /// Both dictionaries are keyed by schedule ID and hold lists of VM IDs: schedules lists
        /// machines to subscribe, and unassignScheduleIds lists machines to unsubscribe. Every
        /// machine touched by a deletion, subscription or unsubscription is gathered into vms, so
        /// its next-run times can be recomputed against the final subscription state. Null
        /// collections throw inside the try and come back as UnHandledError.
        /// </summary>
        public AgentServiceReturn ConfigUpsertVirtualMachinesBackupSchedules(string sessionToken, System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> schedules, System.Collections.Generic.List<string> deletedSchedules, System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> unassignScheduleIds)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(AgentServiceReturnResult.AuthenticationFailed, new Exception("ALTERR_AGENTSERVICE_002"));

                using (var context = configProvider.DbContext)
                using (var uow = context.CreateUnitOfWork(false))
                {
                    var vms = new System.Collections.Generic.List<Contracts.Data.Config.VirtualMachine>();
                    if (deletedSchedules.Any())
                    {
                        foreach (var scheduleId in deletedSchedules)
                        {
                            // Subscribers are read before Delete runs on the same IDs, so the
                            // schedule's machines are still found and get their times recomputed
                            // afterwards.
                            var virtualMachinesTemp = uow.VirtualMachines.GetSubscribers(scheduleId).ToList();
                            vms.AddRange(virtualMachinesTemp);
                        }
                        uow.BackupSchedules.Delete(deletedSchedules);
                    }

                    foreach (var schedule in schedules)
                    {
                        uow.VirtualMachines.Subscribe(schedule.Value, schedule.Key);
                        // The ID filter keeps a machine that is already collected from being
                        // fetched again. For example, if VM "a" lost a deleted schedule and also
                        // gains a new one, it appears once from this loop.
                        foreach (var virtualMachine in schedule.Value.Where(virtualMachine => vms.All(x => x.ID != virtualMachine)))
                        {
                            vms.Add(uow.VirtualMachines.Get(virtualMachine));
                        }
                    }

                    if (unassignScheduleIds.Any())
                    {
                        foreach (var unassignedSchedule in unassignScheduleIds)
                        {
                            uow.VirtualMachines.Unsubscribe(unassignedSchedule.Value, unassignedSchedule.Key);
                            // The same ID filter is used here, so a machine both subscribed to one
                            // schedule and unsubscribed from another is loaded only once.
                            foreach (var virtualMachine in unassignedSchedule.Value.Where(virtualMachine => vms.All(x => x.ID != virtualMachine)))
                            {
                                vms.Add(uow.VirtualMachines.Get(virtualMachine));
                            }
                        }
                    }

                    // Subscriptions are read after all subscribe and unsubscribe calls in this
                    // unit of work, so the recomputed times reflect the new assignments. When
                    // nothing was affected, the lookup is skipped entirely.
                    if (vms.Any())
                    {
                        var schedulesBySubscriptions = uow.BackupSchedules.GetBackupScheduleSubscriptions();
                        VirtualMachineSummaryProvider.UpdateNextBackupTime(vms, schedulesBySubscriptions);
                        VirtualMachineSummaryProvider.UpdateNextOffsiteCopyTime(vms, schedulesBySubscriptions);
                        VirtualMachineSummaryProvider.UpdateNextVerificationTime(vms, schedulesBySubscriptions);
                    }

                    // This is reached only if every step above succeeded; an earlier exception
                    // jumps to the catch block without saving.
                    uow.SaveChanges();
                    // The handler is invoked directly with null sender and arguments, after the
                    // save and while the unit of work is still open.
                    VirtualMachineSummaryProviderUpdateMspEventHandler(null, null);
                }
                return Response.Map(AgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(
                    AgentServiceReturnResult.UnHandledError,
                    new Exception("ALTERR_AGENTSERVICE_043", ex));
            }
        }

        /// <summary>
        /// The out values are set to null up front, so callers see null on authentication failure
        /// or error. subscriptions is filled only when getSubscriberCount is true. In that case
        /// each setting's BackupSchedule.SubscriberCount is also set to the number of machines
        /// subscribed to it.
        /// </summary>
        public AgentServiceReturn ConfigGetSandboxRestoreSettings(string sessionToken,
            out IEnumerable<SandboxRestoreSetting> sandboxRestoreSettings,
            out Dictionary<SandboxRestoreSetting, List<VirtualMachine>> subscriptions, bool getSubscriberCount)
        {
            sandboxRestoreSettings = null;
            subscriptions = null;
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(AgentServiceReturnResult.AuthenticationFailed, new Exception("ALTERR_AGENTSERVICE_228"));

                using (var context = configProvider.DbContext)
                using (var uow = context.CreateUnitOfWork(true))
                {
                    sandboxRestoreSettings = uow.SandboxRestoreSettings.Get();
                    if (getSubscriberCount)
                    {
                        // If Get returns a sequence that is not an IList, the cast yields null.
                        // Then subscriptions stays null and no counts are set, even with
                        // getSubscriberCount true.
                        var sandboxRestoreSettingsList = sandboxRestoreSettings as IList<SandboxRestoreSetting>;
                        if (sandboxRestoreSettingsList != null)
                        {
                            var rawSubscriptions = uow.SandboxRestoreSettings.GetSandboxRestoreScheduleSubscriptions(sandboxRestoreSettingsList.ToList());
                            // Each raw entry maps a setting to VM IDs, which are resolved here to
                            // full VirtualMachine objects. ToDictionary throws on duplicate keys,
                            // and that ends in UnHandledError.
                            subscriptions = rawSubscriptions.ToDictionary(
                                rawSubscription => rawSubscription.Key,
                                rawSubscription => uow.VirtualMachines.Get(rawSubscription.Value).ToList());

                            foreach (var setting in sandboxRestoreSettingsList)
                            {
                                // Keys are matched by ID rather than by reference, so counting
                                // works whether or not the dictionary keys are the same instances
                                // as the list items.
                                var settingInSubscriptions = subscriptions.Keys.FirstOrDefault(x => x.ID == setting.ID);
                                if (settingInSubscriptions != null)
                                {
                                    var subscription = subscriptions.First(x => x.Key.ID == setting.ID);
                                    // For example, a setting whose schedule has three subscribed
                                    // machines gets SubscriberCount = 3. Settings with no entry in
                                    // subscriptions keep their existing count.
                                    setting.BackupSchedule.SubscriberCount = subscription.Value.Count();
                                }
                            }
                        }
                    }
                }
                return Response.Map(AgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(
                    AgentServiceReturnResult.UnHandledError,
                    new Exception("ALTERR_AGENTSERVICE_044", ex));
            }
        }

        /// <summary>
        /// This is the single-setting form of the getter. If no setting has the given ID,
        /// sandboxRestoreSetting is null and subscriptions stays null whatever getSubscriberCount
        /// is.
        /// </summary>
        public AgentServiceReturn ConfigGetSandboxRestoreSettingSchedule(string sessionToken, string sandboxRestoreSettingId,
            out SandboxRestoreSetting sandboxRestoreSetting, out Dictionary<SandboxRestoreSetting, List<VirtualMachine>> subscriptions, bool getSubscriberCount)
        {
            sandboxRestoreSetting = null;
            subscriptions = null;
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(AgentServiceReturnResult.AuthenticationFailed, new Exception("ALTERR_AGENTSERVICE_229"));

                using (var context = configProvider.DbContext)
                using (var uow = context.CreateUnitOfWork(true))
                {
                    sandboxRestoreSetting = uow.SandboxRestoreSettings.Get(sandboxRestoreSettingId);
                    if (getSubscriberCount && sandboxRestoreSetting != null)
                    {
                        var rawSubscriptions =
                            uow.SandboxRestoreSettings.GetSandboxRestoreScheduleSubscriptions(new List<SandboxRestoreSetting>() { sandboxRestoreSetting });
                        subscriptions = rawSubscriptions.ToDictionary(
                                rawSubscription => rawSubscription.Key,
                                rawSubscription => uow.VirtualMachines.Get(rawSubscription.Value).ToList());
                    }
                }
                return Response.Map(AgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(
                    AgentServiceReturnResult.UnHandledError,
                    new Exception("ALTERR_AGENTSERVICE_045", ex));
            }
        }

        /// <summary>
        /// Both out lists start empty, so they are non-null even on failure. Schedules are created
        /// first because each setting must carry its schedule's ID before the settings themselves
        /// are created.
        /// </summary>
        public AgentServiceReturn ConfigCreateSandboxRestoreSettings(string sessionToken, IEnumerable<SandboxRestoreSetting> sandboxRestoreSettings,
            out IEnumerable<string> sandboxRestoreSettingIds, out IEnumerable<string> backupScheduleIds)
        {
            sandboxRestoreSettingIds = new List<string>();
            backupScheduleIds = new List<string>();
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(AgentServiceReturnResult.AuthenticationFailed, new Exception("ALTERR_AGENTSERVICE_230"));

                using (var context = configProvider.DbContext)
                using (var uow = context.CreateUnitOfWork(false))
                {
                    backupScheduleIds =
                        uow.BackupSchedules.Create(sandboxRestoreSettings.Select(setting => setting.BackupSchedule).ToList());
                    // IDs are copied back by position, which relies on Create returning one ID per
                    // schedule in input order. For example, the second setting receives the second
                    // returned ID.
                    for (int i = 0; i < sandboxRestoreSettings.Count(); i++)
                    {
                        sandboxRestoreSettings.ElementAt(i).BackupSchedule.ID = backupScheduleIds.ElementAt(i);
                    }

                    sandboxRestoreSettingIds = uow.SandboxRestoreSettings.Create(sandboxRestoreSettings);
                    uow.SaveChanges();
                }
                // The reload happens after the unit of work is saved and disposed, so the
                // scheduler reads the committed configuration.
                jobScheduler.ReloadDetailsFromConfig();
                return Response.Map(AgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(
                    AgentServiceReturnResult.UnHandledError,
                    new Exception("ALTERR_AGENTSERVICE_046", ex));
            }
        }

        /// <summary>
        /// success becomes true only after everything inside the unit of work has completed. It
        /// stays false on authentication failure or on any exception.
        /// </summary>
        public AgentServiceReturn ConfigUpdateSandboxRestoreSettings(string sessionToken, IEnumerable<SandboxRestoreSetting> sandboxRestoreSettings,
            out bool success)
        {
            success = false;
            try
            {
                // The input is materialized once, before the token check, so the Select, Update
                // and foreach below all enumerate the same setting objects.
                sandboxRestoreSettings = sandboxRestoreSettings.ToList();
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(AgentServiceReturnResult.AuthenticationFailed, new Exception("ALTERR_AGENTSERVICE_231"));

                using (var context = configProvider.DbContext)
                using (var uow = context.CreateUnitOfWork(false))
                {
                    uow.BackupSchedules.Update(sandboxRestoreSettings.Select(setting => setting.BackupSchedule));
                    uow.SandboxRestoreSettings.Update(sandboxRestoreSettings);

                    // Subscribers of every updated schedule are merged into one distinct ID list.
                    // A machine subscribed to two updated schedules is recomputed once.
                    var vmIds = new List<string>();
                    foreach (var setting in sandboxRestoreSettings)
                    {
                        var vms = uow.VirtualMachines.GetSubscribers(setting.BackupSchedule.ID);
                        foreach (var vm in vms)
                        {
                            if (!vmIds.Contains(vm.ID))
                            {
                                vmIds.Add(vm.ID);
                            }
                        }
                    }
                    
                    // Changes are saved before the affected machines are loaded and their times
                    // recomputed against GetBackupScheduleSubscriptions.
                    uow.SaveChanges();
                    var virtualMachines = uow.VirtualMachines.Get(vmIds).ToList();
                    if (virtualMachines.Any())
                    {
                        var schedulesBySubscriptions = uow.BackupSchedules.GetBackupScheduleSubscriptions();
                        VirtualMachineSummaryProvider.UpdateNextBackupTime(virtualMachines, schedulesBySubscriptions);
                        VirtualMachineSummaryProvider.UpdateNextOffsiteCopyTime(virtualMachines, schedulesBySubscriptions);
                        VirtualMachineSummaryProvider.UpdateNextVerificationTime(virtualMachines, schedulesBySubscriptions);
                    }

                    success = true;
                }
                // This runs only on the success path, after the unit of work is disposed, so
                // schedule changes reach the job scheduler.
                jobScheduler.ReloadDetailsFromConfig();
                return Response.Map(AgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(
                    AgentServiceReturnResult.UnHandledError,
                    new Exception("ALTERR_AGENTSERVICE_047", ex));
            }
        }
    }
}
