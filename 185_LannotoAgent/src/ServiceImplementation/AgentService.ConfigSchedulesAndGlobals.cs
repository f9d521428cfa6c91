/*
 * Exposes config-store operations on the agent service: reading, creating, matching and updating
 * backup schedules, reading, writing and deleting named global settings, and looking up one
 * notification setting. Each method first sets its out parameters to defaults and verifies the
 * session token. It then opens a config context and a unit of work (read-only for pure queries),
 * calls the matching repository and maps the outcome into an AgentServiceReturn. Writes call
 * SaveChanges before the unit of work is disposed, and a caught exception becomes an Error return
 * wrapping a coded exception. Schedule create and update then make the job scheduler reload from
 * config, and update also recomputes next-run times for VMs subscribed to the changed schedules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Permissions;
using System.Reflection.Emit;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using Lannoto.Agent.Interface;
using Lannoto.Base.Security;
using Lannoto.Contracts.Data.Base;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Providers;
using Lannoto.Contracts.Interfaces.Compatibility;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.ConnectionManagement;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Contracts.Interfaces.Exceptions;
using Lannoto.Contracts.Interfaces.FileSystem;
using Lannoto.Contracts.Interfaces.HyperV.AdapterProvider;
using Lannoto.Contracts.Interfaces.HyperV.AdapterProvider.HostManagement;
using Lannoto.Contracts.Interfaces.HyperV.AdapterProvider.Validation;
using Lannoto.Contracts.Interfaces.HyperV.VmManagement;
using Lannoto.Contracts.Interfaces.InstantRecovery;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Migrations;
using Lannoto.Contracts.Interfaces.Notifications;
using Lannoto.Contracts.Interfaces.OffsiteCopy;
using Lannoto.Contracts.Interfaces.OnlineVM;
using Lannoto.Contracts.Interfaces.ProgressTracking;
using Lannoto.Contracts.Interfaces.RecoveryPoints;
using Lannoto.Contracts.Interfaces.Scheduling;
using Lannoto.Contracts.Interfaces.Service;
using Lannoto.Contracts.Interfaces.SubAgentFramework;
using Lannoto.Contracts.Interfaces.VmBackups;
using Lannoto.Agent.Mappers;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Interfaces.DataTransfer.Targets;
using Lannoto.Contracts.Interfaces.VirtualDisk.Reading;
using Lannoto.Providers.BackupData;
using Lannoto.Contracts.Data.CrashConsistency;
using Lannoto.Contracts.Interfaces.CrashConsistency;
using Untyped = System.Object;
using System.Data;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using Lannoto.Contracts;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.BackupServer;
using Lannoto.Contracts.Interfaces.Chunking;
using Lannoto.Contracts.Interfaces.Guest.OperatingSystem;
using Lannoto.Contracts.Interfaces.HyperV.AdapterProvider.VmManagement;
using Lannoto.Contracts.Interfaces.OnlineDownload;
using Lannoto.Contracts.Interfaces.PreAndPostScripts;
using Lannoto.Resources;
using Lannoto.Contracts.Data.Exceptions;

namespace Lannoto.Agent.ServiceImplementation
{
    using Agent = Lannoto.Agent.Interface.Data;

    /// <summary>
    /// Implmentation of the Windows Backup service
    /// </summary>
    public partial class AgentService : IAgentService, IAgentBackupOperations, IAgentConfiguration, IAgentConnectionManagement, IAgentDriveManagement,
        IAgentErrorHistory, IAgentFileSystem, IAgentHistory, IAgentHostEnvironment, IAgentInstantBoot, IAgentItemLevelRestore,
        IAgentJobManagement, IAgentJobScheduling, IAgentLicensing, IAgentMaintenance, IAgentMigrate, IAgentNotifications,
        IAgentOffsiteCopyOperations, IAgentProgress, IAgentQueries, IAgentRestoreOperations, IAgentVirtualMachineSummary,
        IAgentReports, IAgentCallbacks, IAgentInstallers, IAgentExchangeItemLevelRestore, IAgentCharts, IAgentCentralMonitoringConsole,
        IAgentErrorReport, IAgentMspLink
    {
        /// <summary>
        /// Gets a list of backup schedules from config
        /// </summary>
        /// <param name="sessionToken">Token to access service</param>
        /// <returns>Returns a list of backup schedules</returns>
        public Agent.AgentServiceReturn ConfigGetSchedules(string sessionToken, bool enabledOnly, JobOperationType jobOperationType, out IEnumerable<BackupSchedule> backupSchedules, out Dictionary<BackupSchedule, List<VirtualMachine>> subscriptions, bool getSubscriberCount)
        {
            // Both out values are cleared before the token check, so a rejected token or an early
            // exception leaves the caller with null. subscriptions stays null whenever
            // getSubscriberCount is false, even on success.
            backupSchedules = null;
            subscriptions = null;

            try
            {
                // A rejected token returns an Exception result without opening any config context.
                // This is distinct from the Error result used when a thrown exception is caught at
                // the end.
                if(!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(Agent.AgentServiceReturnResult.Exception, new Exception("ALTERR_AGENTSERVICE_240"));
                }

                using(IConfigContext context = this.configProvider.DbContext)
                {
                    // The read-only unit of work is disposed at the end of this block, so
                    // everything handed back through the out parameters is materialized inside it.
                    using(IConfigUow uow = context.CreateUnitOfWork(readOnly: true))
                    {
                        // ToList runs the query while the unit of work is open and makes
                        // backupSchedules a List, which the IList cast below depends on.
                        backupSchedules = uow.BackupSchedules.Get(enabledOnly, jobOperationType).ToList();
                        if(getSubscriberCount)
                        {
                            // The cast succeeds because backupSchedules was just assigned from
                            // ToList. These are the same schedule objects the caller receives, so
                            // setting SubscriberCount on them is visible through the out
                            // parameter.
                            var backupSchedulesList = backupSchedules as IList<BackupSchedule>;
                            // Only the schedules just fetched are passed in; each raw entry pairs
                            // a schedule key with a collection of VM id strings.
                            var rawSubscriptions = uow.BackupSchedules.GetBackupScheduleSubscriptions(backupSchedulesList.ToList());
                            // Each id collection is turned into a list of VirtualMachine objects
                            // while the unit of work is still open, with false as the second
                            // argument. ToDictionary throws on a repeated key, and that exception
                            // is caught below as an Error result.
                            subscriptions = rawSubscriptions.ToDictionary(rawSubscription => rawSubscription.Key, rawSubscription => uow.VirtualMachines.Get((IEnumerable<String>)rawSubscription.Value, false).ToList());
                            foreach(var backupSchedule in backupSchedulesList)
                            {
                                // Keys are matched by ID, so a match does not depend on the key
                                // being the same object instance as the schedule in the list.
                                // Schedules with no entry keep whatever SubscriberCount they
                                // already had.
                                var subscription = subscriptions.Keys.FirstOrDefault(x => (x.ID == backupSchedule.ID));
                                if(subscription != null)
                                {
                                    // The count is of the VMs resolved above, not of the raw id
                                    // list. Example: if schedule "A" has an entry whose ids
                                    // resolve to 3 VMs, its SubscriberCount becomes 3.
                                    var subscriptionCount = subscriptions.First(x => (x.Key.ID == backupSchedule.ID)).Value.Count();
                                    backupSchedule.SubscriberCount = subscriptionCount;
                                }
                            }
                        }
                    }
                }
                // Success carries no payload; results travel only through the out parameters.
                return Response.Map(returns: Agent.AgentServiceReturnResult.Success);
            }
            catch(Exception ex)
            {
                // The caught exception becomes the inner exception of the coded one. Out values
                // may be partly filled: backupSchedules can already be set while subscriptions is
                // still null if the failure happened while building subscriptions.
                return Response.Map(returns: Agent.AgentServiceReturnResult.Error, exception: new Exception("ALTERR_AGENTSERVICE_056", ex));
            }
        }

        /// <summary>
        /// Create a set of schedules in config
        /// </summary>
        /// <param name="sessionToken">Token to access service</param>
        /// <param name="backupSchedules">Schedules to create</param>
        /// <param name="scheduleIds">IDs of created schedules</param>
        /// <returns>True on success, False on failure.</returns>
        public Agent.AgentServiceReturn ConfigCreateBackupSchedules(string sessionToken, IEnumerable<BackupSchedule> backupSchedules, out IEnumerable<string> scheduleIds)
        {
            // scheduleIds starts as an empty list, not null, so callers get an empty sequence when
            // the token is rejected or a failure happens before Create returns.
            scheduleIds = new List<string>();

            try
            {
                if(!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(Agent.AgentServiceReturnResult.Exception, new Exception("ALTERR_AGENTSERVICE_241"));
                }

                using(IConfigContext context = this.configProvider.DbContext)
                {
                    // This unit of work is writable because Create and SaveChanges modify the
                    // config store.
                    using(IConfigUow uow = context.CreateUnitOfWork())
                    {
                        // Create supplies the new ids and SaveChanges commits them. If SaveChanges
                        // throws, scheduleIds may already hold the ids from Create even though the
                        // call returns Error.
                        scheduleIds = uow.BackupSchedules.Create(backupSchedules);
                        uow.SaveChanges();
                    }
                }

                // The reload runs only after the save succeeded and the context was disposed. If
                // the reload itself throws, the call returns Error although the save already ran.
                this.jobScheduler.ReloadDetailsFromConfig();

                return Response.Map(returns: Agent.AgentServiceReturnResult.Success);
            }
            catch(Exception ex)
            {
                return Response.Map(returns: Agent.AgentServiceReturnResult.Error, exception: new Exception("ALTERR_AGENTSERVICE_057", ex));
            }
        }

        /// <summary>
        /// Check whether a backup schedule already exists in config
        /// </summary>
        /// <param name="sessionToken">Token to access service</param>
        /// <param name="backupSchedule">Schedule to check for</param>
        /// <param name="scheduleId">ID of schedule if it already exists</param>
        /// <returns>True on success, False on failure.</returns>
        public Agent.AgentServiceReturn ConfigBackupScheduleExists(string sessionToken, BackupSchedule backupSchedule, out string scheduleId)
        {
            // scheduleId stays String.Empty when nothing matches, so both "found" and "not found"
            // return Success and callers tell them apart by this value.
            scheduleId = String.Empty;
            try
            {
                if(!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(Agent.AgentServiceReturnResult.Exception, new Exception("ALTERR_AGENTSERVICE_242"));
                }

                using(IConfigContext context = this.configProvider.DbContext)
                {
                    using(IConfigUow uow = context.CreateUnitOfWork())
                    {
                        // The candidates come from the one-argument Get called with false; each
                        // returned schedule is compared in turn below.
                        IEnumerable<BackupSchedule> existingSchedules = uow.BackupSchedules.Get(false);
                        foreach(BackupSchedule existingSchedule in existingSchedules)
                        {
                            // A schedule counts as matching only when every compared field is
                            // equal: SecondaryMonthly, DayOfMonth, primary and secondary day sets,
                            // primary and secondary job types, ScheduleType and StartTime. Fields
                            // not compared here, such as ID, play no part in the match.
                            if(existingSchedule.SecondaryMonthly == backupSchedule.SecondaryMonthly)
                            {
                                if(existingSchedule.DayOfMonth == backupSchedule.DayOfMonth)
                                {
                                    // Both day lists are sorted before SequenceEqual, so order is
                                    // ignored but repeats are not: {Mon, Wed} matches {Wed, Mon}
                                    // but not {Mon, Mon, Wed}. A null day list on either side
                                    // throws and becomes an Error result.
                                    if(existingSchedule.PrimaryDays.OrderBy(week => week).SequenceEqual(backupSchedule.PrimaryDays.OrderBy(week => week)))
                                    {
                                        if(existingSchedule.SecondaryDays.OrderBy(week => week).SequenceEqual(backupSchedule.SecondaryDays.OrderBy(week => week)))
                                        {
                                            // Job types are compared field by field on Remote,
                                            // OperationType and SubOperationType rather than by
                                            // reference. A null PrimaryJobType on either side
                                            // throws.
                                            if(existingSchedule.PrimaryJobType.Remote == backupSchedule.PrimaryJobType.Remote &&
                                                existingSchedule.PrimaryJobType.OperationType == backupSchedule.PrimaryJobType.OperationType &&
                                                existingSchedule.PrimaryJobType.SubOperationType == backupSchedule.PrimaryJobType.SubOperationType)
                                            {
                                                // Secondary job types get the same three-field
                                                // comparison as the primary ones.
                                                if(existingSchedule.SecondaryJobType.Remote == backupSchedule.SecondaryJobType.Remote &&
                                                    existingSchedule.SecondaryJobType.OperationType == backupSchedule.SecondaryJobType.OperationType &&
                                                    existingSchedule.SecondaryJobType.SubOperationType == backupSchedule.SecondaryJobType.SubOperationType)
                                                {
                                                    if(existingSchedule.ScheduleType == backupSchedule.ScheduleType)
                                                    {
                                                        if(existingSchedule.StartTime == backupSchedule.StartTime)
                                                        {
                                                            // The break stops at the first match, so if several
                                                            // stored schedules are identical, the ID of the
                                                            // first one in enumeration order is returned.
                                                            scheduleId = existingSchedule.ID;
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                return Response.Map(returns: Agent.AgentServiceReturnResult.Success);
            }
            catch(Exception ex)
            {
                return Response.Map(returns: Agent.AgentServiceReturnResult.Error, exception: new Exception("ALTERR_AGENTSERVICE_058", ex));
            }
        }

        /// <summary>
        /// Commit changes to access in config
        /// </summary>
        /// <param name="sessionToken">Token to access service</param>
        /// <param name="backupSchedules">Schedules containing changes</param>
        /// <returns>True on success, False on failure.</returns>
        public Agent.AgentServiceReturn ConfigUpdateBackupSchedules(string sessionToken, IEnumerable<BackupSchedule> backupSchedules, out bool success)
        {
            // success becomes true right after SaveChanges. It can therefore be true even when the
            // later next-time recalculation or scheduler reload throws and the call returns Error.
            success = false;

            try
            {
                if(!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(Agent.AgentServiceReturnResult.Exception, new Exception("ALTERR_AGENTSERVICE_243"));
                }

                using(IConfigContext context = this.configProvider.DbContext)
                {
                    using(IConfigUow uow = context.CreateUnitOfWork())
                    {
                        // An input that is already an IList is reused as is; any other sequence is
                        // materialized once so Update receives a list.
                        var backupSchedulesList = backupSchedules as IList<BackupSchedule> ?? backupSchedules.ToList();
                        uow.BackupSchedules.Update(backupSchedulesList);
                        uow.SaveChanges();
                        // From here on the schedule changes are committed, and later steps only
                        // derive data from them.
                        success = true;

                        // The parameterless overload returns subscriptions for all schedules, read
                        // after the save. The whole set is also handed to the next-time updates
                        // below.
                        var rawSubscriptions = uow.BackupSchedules.GetBackupScheduleSubscriptions();

                        // This collects the distinct VM ids subscribed to any updated schedule.
                        // Example: updated schedules A (vm1, vm2) and B (vm2, vm3) give [vm1, vm2,
                        // vm3].
                        var subscriptionVmIds = new List<string>();
                        foreach(var backupSchedule in backupSchedules.ToList())
                        {
                            foreach(var rawSubscription in rawSubscriptions)
                            {
                                // Raw entries are matched to the updated schedules by ID, not by
                                // object identity.
                                if(rawSubscription.Key.ID == backupSchedule.ID)
                                {
                                    foreach(var vmId in rawSubscription.Value)
                                    {
                                        // The Contains check keeps each VM id once even when it
                                        // subscribes to several updated schedules.
                                        if(!subscriptionVmIds.Contains(vmId))
                                        {
                                            subscriptionVmIds.Add(vmId);
                                        }
                                    }
                                    // Only the first raw entry with a matching schedule ID is used
                                    // for each updated schedule.
                                    break;
                                }
                            }
                        }

                        // Only the collected ids are loaded, with withSubscription false; an empty
                        // id list leads to no recalculation.
                        var affectedVms = uow.VirtualMachines.Get(vmIds: subscriptionVmIds, withSubscription: false).ToList();
                        // Recalculation is skipped entirely when no VM subscribes to any updated
                        // schedule.
                        if(affectedVms.Any())
                        {
                            // Next backup, offsite copy and verification times are recomputed for
                            // the affected VMs from the full subscription set. The first two calls
                            // pass overrideOff and the third passes overwriteStatus, each set to
                            // true.
                            VirtualMachineSummaryProvider.UpdateNextBackupTime(virtualMachines: affectedVms, rawBackupScheduleSubscriptions: rawSubscriptions, overrideOff: true);
                            VirtualMachineSummaryProvider.UpdateNextOffsiteCopyTime(virtualMachines: affectedVms, rawBackupScheduleSubscriptions: rawSubscriptions, overrideOff: true);
                            VirtualMachineSummaryProvider.UpdateNextVerificationTime(virtualMachines: affectedVms, rawBackupScheduleSubscriptions: rawSubscriptions, overwriteStatus: true);
                        }
                    }
                }

                // The scheduler reloads after the commit and recalculation, once the unit of work
                // and context are disposed.
                this.jobScheduler.ReloadDetailsFromConfig();

                return Response.Map(returns: Agent.AgentServiceReturnResult.Success);
            }
            catch(Exception ex)
            {
                return Response.Map(returns: Agent.AgentServiceReturnResult.Error, exception: new Exception("ALTERR_AGENTSERVICE_059", ex));
            }
        }

        /// <summary>
        /// Get a named config option from the Globals config table.
        /// </summary>
        /// <param name="sessionToken">Token to access service</param>
        /// <param name="name">Name of the global variable to return</param>
        /// <returns>True on success, False on failure.</returns>
        public Agent.AgentServiceReturn ConfigGetGlobal(string sessionToken, string name, out Global global)
        {
            // global stays null on a rejected token or a caught exception.
            global = null;

            try
            {
                if(!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(Agent.AgentServiceReturnResult.Exception, new Exception("ALTERR_AGENTSERVICE_245"));
                }

                using(IConfigContext context = this.configProvider.DbContext)
                {
                    using(IConfigUow uow = context.CreateUnitOfWork(readOnly: true))
                    {
                        // Whatever Globals.Get returns for the name is passed out with a Success
                        // result, so callers must handle that value themselves.
                        global = uow.Globals.Get(name);
                    }
                }

                return Response.Map(returns: Agent.AgentServiceReturnResult.Success);
            }
            catch(Exception ex)
            {
                return Response.Map(returns: Agent.AgentServiceReturnResult.Error, exception: new Exception("ALTERR_AGENTSERVICE_061", ex));
            }
        }

        /// <summary>
        /// Get a named config option from the Globals config table.
        /// </summary>
        /// <param name="sessionToken">Token to access service</param>
        /// <param name="name">Name of the global variable to return</param>
        /// <returns>True on success, False on failure.</returns>
        public Agent.AgentServiceReturn ConfigGetGlobalValue(string sessionToken, string name, out Global global)
        {
            // Unlike ConfigGetGlobal, this starts with a new Global, so a rejected token or an
            // exception gives the caller an empty object instead of null. On success it is
            // replaced by the repository result.
            global = new Global();

            try
            {
                if(!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(Agent.AgentServiceReturnResult.Exception, new Exception("ALTERR_AGENTSERVICE_246"));
                }

                using(IConfigContext context = this.configProvider.DbContext)
                {
                    using(IConfigUow uow = context.CreateUnitOfWork(readOnly: true))
                    {
                        global = uow.Globals.Get(name);
                    }
                }

                return Response.Map(returns: Agent.AgentServiceReturnResult.Success);
            }
            catch(Exception ex)
            {
                return Response.Map(returns: Agent.AgentServiceReturnResult.Error, exception: new Exception("ALTERR_AGENTSERVICE_069", ex));
            }
        }

        /// <summary>
        /// Sets a new Global value.
        /// </summary>
        /// <param name="sessionToken">Token to access service</param>
        /// <param name="global">New global value.</param>
        /// <returns>True on success, False on failure.</returns>
        public Agent.AgentServiceReturn ConfigSetGlobalValue(string sessionToken, Global global, out bool success)
        {
            // success stays false unless SaveChanges completes.
            success = false;

            try
            {
                if(!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(Agent.AgentServiceReturnResult.Exception, new Exception("ALTERR_AGENTSERVICE_247"));
                }

                using(IConfigContext context = this.configProvider.DbContext)
                {
                    using(IConfigUow uow = context.CreateUnitOfWork())
                    {
                        // The whole Global object is handed to Set, so its name and value come
                        // from the caller.
                        uow.Globals.Set(global);
                        uow.SaveChanges();
                        success = true;
                    }
                }

                return Response.Map(returns: Agent.AgentServiceReturnResult.Success);
            }
            catch(Exception ex)
            {
                return Response.Map(returns: Agent.AgentServiceReturnResult.Error, exception: new Exception("ALTERR_AGENTSERVICE_070", ex));
            }
        }

        /// <summary>
        /// Get a named config option from the Globals config table.
        /// </summary>
        /// <param name="sessionToken">Token to access service</param>
        /// <param name="name">Name of the global variable to return</param>
        /// <returns>True on success, False on failure.</returns>
        public Agent.AgentServiceReturn ConfigGetGlobalState(string sessionToken, string name, out Boolean state)
        {
            // false is both the default and a valid stored state, so callers must check the result
            // code to tell a failure from a real false.
            state = false;

            try
            {
                if(!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(Agent.AgentServiceReturnResult.Exception, new Exception("ALTERR_AGENTSERVICE_246"));
                }

                using(IConfigContext context = this.configProvider.DbContext)
                {
                    using(IConfigUow uow = context.CreateUnitOfWork(readOnly: true))
                    {
                        // GetState turns the named global into a Boolean inside the repository;
                        // this method passes that value straight through.
                        state = uow.Globals.GetState(name);
                    }
                }

                return Response.Map(returns: Agent.AgentServiceReturnResult.Success);
            }
            catch(Exception ex)
            {
                return Response.Map(returns: Agent.AgentServiceReturnResult.Error, exception: new Exception("ALTERR_AGENTSERVICE_062", ex));
            }
        }

        /// <summary>
        /// Set a named config option from the Globals config table.
        /// </summary>
        /// <param name="sessionToken">Token to access service</param>
        /// <param name="name">Name of the global variable to set</param>
        /// <param name="state">State of the global variable to set</param>
        /// <returns>True on success, False on failure.</returns>
        public Agent.AgentServiceReturn ConfigSetGlobalState(string sessionToken, string name, Boolean state, out bool success)
        {
            // success is set only after SaveChanges returns.
            success = false;

            try
            {
                if(!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(Agent.AgentServiceReturnResult.Exception, new Exception("ALTERR_AGENTSERVICE_247"));
                }

                using(IConfigContext context = this.configProvider.DbContext)
                {
                    using(IConfigUow uow = context.CreateUnitOfWork())
                    {
                        // The name and Boolean overload of Set is used here, unlike
                        // ConfigSetGlobalValue, which passes a whole Global object.
                        uow.Globals.Set(name, state);
                        uow.SaveChanges();
                        success = true;
                    }
                }

                return Response.Map(returns: Agent.AgentServiceReturnResult.Success);
            }
            catch(Exception ex)
            {
                return Response.Map(returns: Agent.AgentServiceReturnResult.Error, exception: new Exception("ALTERR_AGENTSERVICE_063", ex));
            }
        }

        /// <summary>
        /// Delete a named global config option from the Globals config table if it exists.
        /// </summary>
        /// <param name="sessionToken">Token to access service</param>
        /// <param name="name">Name of the global variable to delete</param>
        /// <returns>True on success, False on failure.</returns>
        public Agent.AgentServiceReturn ConfigDeleteGlobal(string sessionToken, string name)
        {
            // There is no out parameter, so the result code is the only signal of whether the
            // delete ran.
            try
            {
                if(!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(Agent.AgentServiceReturnResult.Exception, new Exception("ALTERR_AGENTSERVICE_248"));
                }

                using(IConfigContext context = this.configProvider.DbContext)
                {
                    using(IConfigUow uow = context.CreateUnitOfWork())
                    {
                        // Delete is committed by SaveChanges in the same unit of work. The method
                        // summary says the global is deleted if it exists.
                        uow.Globals.Delete(name);
                        uow.SaveChanges();
                    }
                }

                return Response.Map(returns: Agent.AgentServiceReturnResult.Success);
            }
            catch(Exception ex)
            {
                return Response.Map(returns: Agent.AgentServiceReturnResult.Error, exception: new Exception("ALTERR_AGENTSERVICE_064", ex));
            }
        }

        /// <summary>
        /// Gets a list of notification settings that match a specific NotificationType from config
        /// </summary>
        /// <param name="sessionToken">Token to access service</param>
        /// <param name="notificationType">Notification type of the setting to return</param>
        /// <returns>Returns a notification setting matching the specified notification type</returns>
        public Agent.AgentServiceReturn ConfigGetNotificationSettings(string sessionToken, int notificationType, out NotificationSetting notificationSetting)
        {
            // notificationSetting stays null on failure and also when no setting matches, so a
            // null value with Success means no setting of that type was found.
            notificationSetting = null;

            try
            {
                if(!this.VerifySessionToken(sessionToken))
                {
                    return Response.Map(Agent.AgentServiceReturnResult.Exception, new Exception("ALTERR_AGENTSERVICE_249"));
                }

                using(IConfigContext context = this.configProvider.DbContext)
                {
                    using(IConfigUow uow = context.CreateUnitOfWork(readOnly: true))
                    {
                        // All notification settings are loaded and then filtered in memory.
                        IEnumerable<NotificationSetting> notificationSettings = uow.NotificationSettings.Get();
                        // The integer is cast to NotificationType without a range check, so a
                        // value outside the enum only finds a setting stored with that same
                        // number. Otherwise FirstOrDefault returns null, and only the first match
                        // is used if several share the type.
                        notificationSetting = notificationSettings.FirstOrDefault(x => (x.NotificationType == (NotificationType)(notificationType)));
                    }
                }

                return Response.Map(returns: Agent.AgentServiceReturnResult.Success);
            }
            catch(Exception ex)
            {
                // As in the other methods, the caught exception is kept as the inner exception of
                // the coded one, and the out value remains whatever had been assigned before the
                // failure.
                return Response.Map(returns: Agent.AgentServiceReturnResult.Error, exception: new Exception("ALTERR_AGENTSERVICE_065", ex));
            }
        }

    }
}
