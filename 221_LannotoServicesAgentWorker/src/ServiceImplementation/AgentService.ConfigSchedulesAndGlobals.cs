/*
 * These AgentService methods read and write the agent's configuration store: backup schedules,
 * named globals, notification settings, backup locations, virtual machine templates and per-host
 * concurrency limits. Each method opens a config unit of work from providerFactory.Config in a
 * using block, makes repository calls, and commits with SaveChanges when it writes. Any exception
 * becomes an error ServiceReturn that carries a fixed ALTERR code and wraps the original exception
 * as the inner one. Out parameters get their defaults before the try, so callers always receive a
 * defined value. Writers that call OnConfigurationUpdateTrigger do so only after the unit of work
 * has saved and been disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Mappers.Service;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.Interface;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;
using BackupSchedule = Lannoto.Vmb.SharedContracts.Data.Config.BackupSchedule;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
    public partial class AgentService : IAgentService, IAgentConnectivity, IAgentConfiguration, IAgentInstallers, IAgentCharts, IAgentCallbacks, IAgentLicensing, IAgentVirtualMachineSummary, IAgentHostEnvironment, IAgentErrorHistory, IAgentErrorReport, IAgentHistory, IAgentDriveManagement, IAgentExchangeItemLevelRestore, IAgentReports, IAgentInstantBoot, IAgentNotifications, IAgentMspLink, IAgentJobManagement, IAgentItemLevelRestore, IAgentFileSystem, IAgentActivity, IAgentRestoreOperations, IAgentMaintenance, IAgentCentralMonitoringConsole, IAgentDataVerification, IAgentReplication, IAgentProxySettings, IAgentProfileMigration
    {
        /// <summary>
        /// Loads the schedules that match enabledOnly and jobOperationType. When getSubscriberCount
        /// is true, it also builds a map from each schedule to its subscribed virtual machines and
        /// writes each schedule's SubscriberCount from that map. When getSubscriberCount is false,
        /// subscriptions stays null and SubscriberCount is left as the repository returned it.
        /// </summary>
        public ServiceReturn ConfigGetSchedules(string sessionToken, bool enabledOnly, JobOperationType jobOperationType,
            out IEnumerable<BackupSchedule> backupSchedules,
            out Dictionary<BackupSchedule, List<VirtualMachineBase>> subscriptions, bool getSubscriberCount)
        {
            // Both outputs start as null, so an exception leaves callers with null rather than a
            // partly built result.
            backupSchedules = null;
            subscriptions = null;

            try
            {
                using (var uow = providerFactory.Config.GetConfigUow(true))
                {
                    backupSchedules = uow.BackupSchedules.Get(enabledOnly, jobOperationType).ToList();

                    if (getSubscriberCount)
                    {
                        // backupSchedules was just materialised with ToList, so this cast succeeds
                        // and no second copy is made. The counts set below are therefore visible
                        // through the backupSchedules out parameter.
                        var rawBackupSchedules = backupSchedules as IList<BackupSchedule> ??
                                                 backupSchedules.ToList();

                        // The Value of each returned pair is passed to VirtualMachines.GetBase to
                        // resolve it into VirtualMachineBase objects.
                        var rawSubscriptions = uow.BackupSchedules.GetBackupScheduleSubscriptions(rawBackupSchedules.ToList());
                        // ToDictionary throws if two pairs have equal keys, and that exception
                        // ends up in the catch below as error 056.
                        subscriptions =
                            rawSubscriptions.ToDictionary(rawSubscription => rawSubscription.Key,
                                rawSubscription => uow.VirtualMachines.GetBase(rawSubscription.Value).ToList());

                        // Matching by ID rather than by reference finds a schedule even when the
                        // dictionary key is a different object with the same ID. A schedule with
                        // no entry keeps its current SubscriberCount.
                        foreach (var backupSchedule in rawBackupSchedules)
                        {
                            var match = subscriptions.Keys.FirstOrDefault(x => x.ID == backupSchedule.ID);
                            if (match != null)
                            {
                                // This repeats the ID search to get the whole pair. A schedule
                                // whose ID maps to three virtual machines gets SubscriberCount 3.
                                var test =
                                    subscriptions.First(x => x.Key.ID == backupSchedule.ID);

                                backupSchedule.SubscriberCount = test.Value.Count;
                            }
                        }
                    }
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_056", ex));
            }
        }

        /// <summary>
        /// Creates all given schedules in one unit of work. It returns the IDs produced by the
        /// repository and then signals a configuration update.
        /// </summary>
        public ServiceReturn ConfigCreateBackupSchedules(string sessionToken,
            IEnumerable<BackupSchedule> backupSchedules, out IEnumerable<string> scheduleIds)
        {
            // scheduleIds starts as an empty list, so a failure before Create returns an empty
            // sequence rather than null.
            scheduleIds = new List<string>();

            try
            {
                using (var uow = providerFactory.Config.GetConfigUow())
                {
                    scheduleIds = uow.BackupSchedules.Create(backupSchedules);
                    uow.SaveChanges();
                }

                // Runs only after SaveChanges succeeded. If the save throws, control jumps to the
                // catch and the trigger is skipped.
                OnConfigurationUpdateTrigger();
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_057", ex));
            }
        }

        /// <summary>
        /// Scans the stored schedules for one whose timing and job types match backupSchedule. It
        /// returns the first match's ID, or an empty string when none matches. ID and any other
        /// fields are not compared.
        /// </summary>
        public ServiceReturn ConfigBackupScheduleExists(string sessionToken, BackupSchedule backupSchedule, out string scheduleId)
        {
            scheduleId = string.Empty;

            try
            {
                using (var uow = providerFactory.Config.GetConfigUow(true))
                {
                    foreach (var i in uow.BackupSchedules.Get(false))
                    {
                        // The day lists are sorted before SequenceEqual, so order is ignored but
                        // repeats are not. For example, [Mon, Wed] matches [Wed, Mon], but [Mon,
                        // Mon] does not match [Mon]. A null day list or job type on either side
                        // throws here and returns error 058.
                        if (i.SecondaryMonthly == backupSchedule.SecondaryMonthly &&
                            i.DayOfMonth == backupSchedule.DayOfMonth &&
                            i.PrimaryDays.OrderBy(week => week)
                                .SequenceEqual(backupSchedule.PrimaryDays.OrderBy(week => week)) &&
                            i.SecondaryDays.OrderBy(week => week)
                                .SequenceEqual(backupSchedule.SecondaryDays.OrderBy(week => week)) &&
                            i.PrimaryJobType.Remote == backupSchedule.PrimaryJobType.Remote &&
                            i.PrimaryJobType.OperationType == backupSchedule.PrimaryJobType.OperationType &&
                            i.PrimaryJobType.SubOperationType == backupSchedule.PrimaryJobType.SubOperationType &&
                            i.SecondaryJobType.Remote == backupSchedule.SecondaryJobType.Remote &&
                            i.SecondaryJobType.OperationType == backupSchedule.SecondaryJobType.OperationType &&
                            i.SecondaryJobType.SubOperationType ==
                            backupSchedule.SecondaryJobType.SubOperationType &&
                            i.ScheduleType == backupSchedule.ScheduleType && i.StartTime == backupSchedule.StartTime)
                        {
                            // break keeps the first matching schedule, so later duplicates are
                            // never reported.
                            scheduleId = i.ID;
                            break;
                        }
                    }
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                // Unlike most methods here, this one traces the exception before mapping it. The
                // trace message is empty.
                Tracer.Error(string.Empty, ex, this, nameof(ConfigBackupScheduleExists));
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_058", ex));
            }
        }

        /// <summary>
        /// Saves the edited schedules and collects the virtual machines subscribed to any of them.
        /// It lets the MSP configuration provider adjust those machines' overrides in the same unit
        /// of work, then commits. Afterwards it recalculates the machines' schedule times and,
        /// unless skipConfigSync is set, triggers a configuration sync.
        /// </summary>
        public ServiceReturn ConfigUpdateBackupSchedules(string sessionToken,
            IEnumerable<BackupSchedule> backupSchedules, out bool success, bool skipConfigSync = false)
        {
            // success becomes true once SaveChanges completes. An exception thrown later, in
            // UpdateAllScheduleTimes or the trigger, still returns Error while success stays true.
            success = false;

            try
            {
                // Both variables are declared outside the using block because they are still read
                // after the unit of work is disposed.
                List<VirtualMachineBase> vms;
                Dictionary<BackupSchedule, List<string>> backupScheduleSubscriptions;
                using (var uow = providerFactory.Config.GetConfigUow(false))
                {
                    var scheduleToUpdate = backupSchedules as IList<BackupSchedule> ??
                                           backupSchedules.ToList();
                    uow.BackupSchedules.Update(scheduleToUpdate);

                    // This is called after Update and without a schedule list. The same map is
                    // later passed to UpdateAllScheduleTimes.
                    backupScheduleSubscriptions =
                        uow.BackupSchedules.GetBackupScheduleSubscriptions();

                    // IDs are de-duplicated across schedules. If schedule A has vm1 and vm2 and
                    // schedule B has vm2 and vm3, the list becomes vm1, vm2, vm3.
                    var vmsIdsThatWereOverridden = new List<string>();
                    foreach (var schedule in backupSchedules.ToList())
                    {
                        foreach (var backupSchedSubscription in backupScheduleSubscriptions)
                        {
                            if (backupSchedSubscription.Key.ID == schedule.ID)
                            {
                                foreach (var vmId in backupSchedSubscription.Value)
                                {
                                    if (!vmsIdsThatWereOverridden.Contains(vmId))
                                    {
                                        vmsIdsThatWereOverridden.Add(vmId);
                                    }
                                }

                                // Stops at the first subscription entry whose key ID matches this
                                // schedule.
                                break;
                            }
                        }
                    }

                    //get vms that were overriden
                    vms = uow.VirtualMachines
                        .GetBase(vmsIdsThatWereOverridden)
                        .ToList();

                    //if user updated a backup schedule and some vm's are overriden but the settings that were overriden were reverted, this method will remove the un-needed overrides
                    providerFactory.MspConfigurationProvider.HandleVmsOverridenByUiChanges(uow, vms,
                        out var anyRemoved);

                    // One SaveChanges commits the schedule updates and any override changes made
                    // by HandleVmsOverridenByUiChanges together.
                    uow.SaveChanges();

                    success = true;
                }

                // Schedule times are recalculated only when at least one affected virtual machine
                // was found. This happens outside the disposed unit of work.
                if (vms.Count > 0)
                {
                    providerFactory.VirtualMachineSummaryProvider.UpdateAllScheduleTimes(vms,
                        backupScheduleSubscriptions, true);
                }

                // Callers batching several updates can pass skipConfigSync to suppress the sync
                // signal.
                if (!skipConfigSync) OnConfigurationUpdateTrigger();

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                // The error is traced with its code before the same code is returned to the
                // caller.
                Tracer.Error("ALTERR_AGENTSERVICE_059", ex, this, nameof(ConfigUpdateBackupSchedules));
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_059", ex));
            }
        }

        /// <summary>
        /// Reads one named global. Whatever Globals.Get returns for the name, including for a name
        /// that is not stored, is passed to the caller unchanged.
        /// </summary>
        public ServiceReturn ConfigGetGlobal(string sessionToken, string name, out Global global)
        {
            // On failure the caller receives null.
            global = null;

            try
            {
                using (var uow = providerFactory.Config.GetConfigUow(true))
                {
                    global = uow.Globals.Get(name);
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_061", ex));
            }
        }

        /// <summary>
        /// Performs the same lookup as ConfigGetGlobal but reports errors under code 069. On
        /// failure the caller receives an empty Global instead of null.
        /// </summary>
        public ServiceReturn ConfigGetGlobalValue(string sessionToken, string name, out Global global)
        {
            global = new Global();

            try
            {
                using (var uow = providerFactory.Config.GetConfigUow(true))
                {
                    global = uow.Globals.Get(name);
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_069", ex));
            }
        }

        /// <summary>
        /// Stores the given Global and sets success only after the save has completed.
        /// </summary>
        public ServiceReturn ConfigSetGlobalValue(string sessionToken, Global global, out bool success)
        {
            success = false;

            try
            {
                using (var uow = providerFactory.Config.GetConfigUow())
                {
                    uow.Globals.Set(global);
                    uow.SaveChanges();

                    success = true;
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_070", ex));
            }
        }

        /// <summary>
        /// Reads a named global as a boolean. There is no session token parameter, and state stays
        /// false if the read throws.
        /// </summary>
        public ServiceReturn ConfigGetGlobalState(string name, out bool state)
        {
            state = false;

            try
            {
                using (var uow = providerFactory.Config.GetConfigUow(true))
                {
                    state = uow.Globals.GetState(name);
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_062", ex));
            }
        }

        /// <summary>
        /// Writes a boolean global. success is true only after SaveChanges returns.
        /// </summary>
        public ServiceReturn ConfigSetGlobalState(string sessionToken, string name, bool state, out bool success)
        {
            success = false;

            try
            {
                using (var uow = providerFactory.Config.GetConfigUow())
                {
                    uow.Globals.Set(name, state);
                    uow.SaveChanges();

                    success = true;
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_063", ex));
            }
        }

        /// <summary>
        /// Removes the named global and commits in the same unit of work.
        /// </summary>
        public ServiceReturn ConfigDeleteGlobal(string sessionToken, string name)
        {
            try
            {
                using (var uow = providerFactory.Config.GetConfigUow())
                {
                    uow.Globals.Delete(name);
                    uow.SaveChanges();
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_064", ex));
            }
        }

        /// <summary>
        /// Loads every notification setting and picks the first whose NotificationType, cast to
        /// int, equals notificationType. The filtering happens in memory after Get.
        /// </summary>
        public ServiceReturn ConfigGetNotificationSettings(int notificationType,
            out NotificationSetting notificationSetting)
        {
            notificationSetting = null;

            try
            {
                using (var uow = providerFactory.Config.GetConfigUow(true))
                {
                    var results = uow.NotificationSettings.Get();

                    // FirstOrDefault leaves notificationSetting null when no setting has that
                    // type.
                    notificationSetting =
                        results.FirstOrDefault(x => (int) x.NotificationType == notificationType);
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_065", ex));
            }
        }

        /// <summary>
        /// Creates the email setting and then the event log setting. Both are committed by a single
        /// SaveChanges, and the IDs returned by Create are passed back to the caller.
        /// </summary>
        public ServiceReturn ConfigCreateNotificationSetting(NotificationSetting emailNotificationSetting,
            NotificationSetting eventLogNotificationSetting, out string emailNotificationSettingsId,
            out string eventLogNotificationSettingsId)
        {
            emailNotificationSettingsId = null;
            eventLogNotificationSettingsId = null;

            try
            {
                using (var uow = providerFactory.Config.GetConfigUow())
                {
                    emailNotificationSettingsId = uow.NotificationSettings.Create(emailNotificationSetting);
                    eventLogNotificationSettingsId = uow.NotificationSettings.Create(eventLogNotificationSetting);
                    uow.SaveChanges();
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_066", ex));
            }
        }

        /// <summary>
        /// Updates whichever of the two settings is non-null, commits, and then sends
        /// infrastructure information through the MSP provider.
        /// </summary>
        public ServiceReturn ConfigUpdateNotificationSetting(NotificationSetting emailNotificationSetting,
            NotificationSetting eventLogNotificationSetting, out bool success)
        {
            success = false;

            try
            {
                using (var uow = providerFactory.Config.GetConfigUow())
                {
                    if (emailNotificationSetting != null)
                        uow.NotificationSettings.Update(emailNotificationSetting);
                    if (eventLogNotificationSetting != null)
                        uow.NotificationSettings.Update(eventLogNotificationSetting);

                    // SaveChanges runs even when both arguments are null, in which case nothing
                    // was updated.
                    uow.SaveChanges();
                }

                success = true;
                // Runs after the save and after success is set. If this call throws, the method
                // returns error 067 with success already true.
                providerFactory.MspProvider.PortalSendInfrastructure(false);

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_067", ex));
            }
        }

        /// <summary>
        /// Reads one backup location by ID. Whatever the repository returns is passed straight to
        /// the caller, and backupLocation stays null on error.
        /// </summary>
        public ServiceReturn ConfigGetBackupLocation(string sessionToken, string backupLocationId,
            out BackupLocation backupLocation)
        {
            backupLocation = null;

            try
            {
                using (var uow = providerFactory.Config.GetConfigUow(true))
                {
                    backupLocation = uow.BackupLocations.Get(backupLocationId);
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error,
                    new Exception("ALTERR_AGENTSERVICE_442", ex));
            }
        }

        /// <summary>
        /// Resets the templates of all virtual machines through the repository and commits in one
        /// unit of work.
        /// </summary>
        public ServiceReturn ResetAllVirtualMachineTemplates(string sessionToken)
        {
            try
            {
                using (var uow = providerFactory.Config.GetConfigUow())
                {
                    uow.VirtualMachines.ResetAllVirtualMachineTemplates();
                    uow.SaveChanges();
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error,
                    new Exception("ALTERR_AGENTSERVICE_451", ex));
            }
        }

        /// <summary>
        /// Returns the state of the BackupHealthMonitorEnabled global as the payload of a typed
        /// ServiceReturn. Errors are mapped with Map&lt;bool&gt; under code 051.
        /// </summary>
        public ServiceReturn<bool> ConfigDataGetDataVerificationSettings(string sessionToken)
        {
            try
            {
                bool result;
                using (var uow = providerFactory.Config.GetConfigUow(true))
                {
                    result = uow.Globals.GetState(Globals.BackupHealthMonitorEnabled);
                }

                return Response.MapSuccess(result);
            }
            catch (Exception ex)
            {
                return Response.Map<bool>(ServiceReturnResult.Error,
                    new Exception("ALTERR_AGENTSERVICE_051", ex));
            }
        }

        /// <summary>
        /// Stores a host's maximum concurrency, then signals a configuration update. maxConcurrency
        /// is not range-checked here; it goes to the repository as given.
        /// </summary>
        public ServiceReturn SetHostMaxConcurrency(string sessionToken, string hostId, int maxConcurrency)
        {
            try
            {
                using (var uow = providerFactory.Config.GetConfigUow())
                {
                    uow.Hosts.SetMaxConcurrency(hostId, maxConcurrency);

                    uow.SaveChanges();
                }

                OnConfigurationUpdateTrigger();

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error,
                    new Exception("ALTERR_AGENTSERVICE_CONCURRENCY_453", ex));
            }
        }

        /// <summary>
        /// Stores a host's maximum offsite concurrency the same way as SetHostMaxConcurrency, with
        /// its own error code. The update trigger runs only after the save succeeds.
        /// </summary>
        public ServiceReturn SetHostMaxOffsiteConcurrency(string sessionToken, string hostId,
            int maxConcurrency)
        {
            try
            {
                using (var uow = providerFactory.Config.GetConfigUow())
                {
                    uow.Hosts.SetMaxOffsiteConcurrency(hostId, maxConcurrency);
                    uow.SaveChanges();
                }

                OnConfigurationUpdateTrigger();

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error,
                    new Exception("ALTERR_AGENTSERVICE_CONCURRENCY_455", ex));
            }
        }
    }
}
