/*
 * Exposes session-checked configuration operations for sandbox restore settings, the master
 * encryption key and backup schedules. Every method first checks the session token, then opens a
 * DbContext from configProvider and a unit of work, reads or writes through its repositories, and
 * maps the outcome to an AgentServiceReturn. A bad token returns BadToken, and any exception
 * returns UnhandledError carrying a coded inner exception. Methods that delete schedules or change
 * subscriptions save first, reload the affected VMs, recompute their next backup, offsite copy and
 * verification times from the full subscription map, and then call
 * jobScheduler.ReloadDetailsFromConfig.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Lannoto.Agent.Interface.Data;
using Lannoto.Agent.Mappers;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Enums;
using Lannoto.Contracts.Exceptions;
using Lannoto.Contracts.Extensions;
using Lannoto.Contracts.Interfaces.Config;

#endregion


namespace Lannoto.Agent.ServiceImplementation
{
    partial class AgentService
    {
        #region Sandbox Restores

        /// <summary>
        /// Deletes the given sandbox restore settings together with their backup schedules, then
        /// refreshes the schedule-derived times of every VM that was subscribed to any of those
        /// schedules.
        /// </summary>
        public AgentServiceReturn ConfigDeleteSandboxRestoreSettings(string sessionToken, IEnumerable<SandboxRestoreSetting> sandboxRestoreSettings, out bool success)
        {
            // Stays false on a bad token or an exception. It becomes true only after the save and
            // the time updates complete, so an exception thrown later by the scheduler reload
            // still returns UnhandledError with success already true.
            success = false;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.BadToken, new Exception("ALTERR_AGENTSERVICE_232"));
                }

                // Materialised once because the sequence is walked by the loop and again by both
                // Select calls below; a lazy query would otherwise be re-run each time.
                sandboxRestoreSettings = sandboxRestoreSettings.ToList();

                using (var ctx = configProvider.DbContext)
                {
                    using (var uow = ctx.CreateUnitOfWork())
                    {
                        // Subscribers must be gathered before the schedules are deleted, since
                        // GetSubscribers cannot find them afterwards. The Contains check keeps the
                        // list free of duplicates: settings A (v1, v2) and B (v2, v3) yield [v1,
                        // v2, v3].
                        List<string> allAffectedVmIds = new List<string>();
                        foreach (SandboxRestoreSetting restoreSetting in sandboxRestoreSettings)
                        {
                            IEnumerable<VirtualMachine> affectedMachines = uow.VirtualMachines.GetSubscribers(restoreSetting.BackupSchedule.ID, false, true);
                            foreach (VirtualMachine virtualMachine in affectedMachines)
                            {
                                if (!allAffectedVmIds.Contains(virtualMachine.ID))
                                {
                                    allAffectedVmIds.Add(virtualMachine.ID);
                                }
                            }
                        }
                        // Both deletes are only staged here; nothing is written until SaveChanges,
                        // so schedules and settings go together.
                        uow.BackupSchedules.Delete(sandboxRestoreSettings.Select(setting => setting.BackupSchedule.ID));
                        uow.SandboxRestoreSettings.Delete(sandboxRestoreSettings.Select(setting => setting.ID));
                        // Saving before the reload and the subscription lookup makes both see the
                        // deleted schedules as gone, so they no longer feed the next-time
                        // calculations.
                        uow.SaveChanges();
                        var vmsToUpdate = uow.VirtualMachines.Get(allAffectedVmIds, false).ToList();
                        // Skipped when none of the deleted schedules had subscribers, including
                        // the case of an empty input list.
                        if (vmsToUpdate.Any())
                        {
                            // The full subscription map is passed to all three updates, so each
                            // VM's times are computed from every schedule it still follows, not
                            // only from the deleted ones.
                            Dictionary<BackupSchedule, List<string>> vmToBackupScheduleSubs = uow.BackupSchedules.GetBackupScheduleSubscriptions();
                            VirtualMachineSummaryProvider.UpdateNextBackupTime(vmsToUpdate, vmToBackupScheduleSubs, true);
                            VirtualMachineSummaryProvider.UpdateNextOffsiteCopyTime(vmsToUpdate, vmToBackupScheduleSubs, true);
                            VirtualMachineSummaryProvider.UpdateNextVerificationTime(vmsToUpdate, vmToBackupScheduleSubs, true);
                        }
                        success = true;
                    }
                }

                // Runs after the unit of work and context have been disposed, and only when the
                // deletion completed without an exception.
                jobScheduler.ReloadDetailsFromConfig();

                return Response.Map(AgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.UnhandledError, new Exception("ALTERR_AGENTSERVICE_048", ex));
            }
        }

        /// <summary>
        /// Searches the stored settings for one equal to the given setting field by field and
        /// returns its ID. The result is Success whether or not a match is found; an empty ID means
        /// no match.
        /// </summary>
        public AgentServiceReturn ConfigSandboxRestoreSettingExists(string sessionToken, SandboxRestoreSetting sandboxRestoreSetting, out string sandboxRestoreSettingId)
        {
            sandboxRestoreSettingId = string.Empty;
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.BadToken, new Exception("ALTERR_AGENTSERVICE_233"));
                }
                using (var ctx = configProvider.DbContext)
                {
                    using (var uow = ctx.CreateUnitOfWork())
                    {
                        // Every stored setting is loaded and compared in memory, so the cost grows
                        // linearly with the number of settings.
                        IEnumerable<SandboxRestoreSetting> restoreSettings = uow.SandboxRestoreSettings.Get();
                        foreach (SandboxRestoreSetting restoreSetting in restoreSettings)
                        {
                            // IDs are not part of the comparison, so a stored setting matches a
                            // copy of itself. The day lists are sorted before SequenceEqual, which
                            // makes order irrelevant but keeps duplicates significant: [Mon, Tue]
                            // equals [Tue, Mon], but [Mon, Mon] does not equal [Mon]. A null
                            // BackupSchedule or day list on either side throws and ends as
                            // UnhandledError.
                            if (restoreSetting.BackupSchedule.SecondaryMonthly == sandboxRestoreSetting.BackupSchedule.SecondaryMonthly &&
                                restoreSetting.BackupSchedule.DayOfMonth == sandboxRestoreSetting.BackupSchedule.DayOfMonth && 
                                restoreSetting.BackupSchedule.PrimaryDays.OrderBy(week => week).SequenceEqual(sandboxRestoreSetting.BackupSchedule.PrimaryDays.OrderBy(week => week)) &&
                                restoreSetting.BackupSchedule.SecondaryDays.OrderBy(week => week).SequenceEqual(sandboxRestoreSetting.BackupSchedule.SecondaryDays.OrderBy(week => week)) &&
                                restoreSetting.BackupSchedule.PrimaryJobType.Remote == sandboxRestoreSetting.BackupSchedule.PrimaryJobType.Remote &&
                                restoreSetting.BackupSchedule.PrimaryJobType.OperationType == sandboxRestoreSetting.BackupSchedule.PrimaryJobType.OperationType &&
                                restoreSetting.BackupSchedule.PrimaryJobType.SubOperationType == sandboxRestoreSetting.BackupSchedule.PrimaryJobType.SubOperationType &&
                                restoreSetting.BackupSchedule.SecondaryJobType.Remote == sandboxRestoreSetting.BackupSchedule.SecondaryJobType.Remote &&
                                restoreSetting.BackupSchedule.SecondaryJobType.OperationType == sandboxRestoreSetting.BackupSchedule.SecondaryJobType.OperationType &&
                                restoreSetting.BackupSchedule.SecondaryJobType.SubOperationType == sandboxRestoreSetting.BackupSchedule.SecondaryJobType.SubOperationType &&
                                restoreSetting.BackupSchedule.ScheduleType == sandboxRestoreSetting.BackupSchedule.ScheduleType &&
                                restoreSetting.BackupSchedule.StartTime == sandboxRestoreSetting.BackupSchedule.StartTime &&
                                restoreSetting.AutoDelayDays == sandboxRestoreSetting.AutoDelayDays &&
                                restoreSetting.RestoreToHostId == sandboxRestoreSetting.RestoreToHostId &&
                                restoreSetting.SandboxRestoreType == sandboxRestoreSetting.SandboxRestoreType &&
                                restoreSetting.RestoreToLocation == sandboxRestoreSetting.RestoreToLocation &&
                                restoreSetting.RestoreToUnconfiguredHostAddress == sandboxRestoreSetting.RestoreToUnconfiguredHostAddress &&
                                restoreSetting.RestoreToUnconfiguredHostName == sandboxRestoreSetting.RestoreToUnconfiguredHostName)
                            {
                                // The first match wins; later equal settings are not reported.
                                sandboxRestoreSettingId = restoreSetting.ID;
                                break;
                            }
                        }
                    }
                }

                return Response.Map(AgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.UnhandledError, new Exception("ALTERR_AGENTSERVICE_049", ex));
            }
        }

        /// <summary>
        /// In one unit of work, deletes the listed sandbox restore settings and their schedules,
        /// applies every assign entry and then every unassign entry, and saves once. Each
        /// dictionary value is a list of VM IDs, passed to Subscribe or Unsubscribe with the
        /// entry's key. There is no success flag; only the returned result reports the outcome.
        /// </summary>
        public AgentServiceReturn ConfigUpsertVirtualMachinesSandboxRestoreSettings(
            string sessionToken,
            Dictionary<string, List<string>> assign, 
            Dictionary<string, List<string>> unassign,
            List<SandboxRestoreSetting> deletedSandboxRestoreSettings)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.BadToken, new Exception("ALTERR_AGENTSERVICE_234"));
                }

                using (var ctx = configProvider.DbContext)
                {
                    using (var uow = ctx.CreateUnitOfWork())
                    {
                        // Holds the distinct IDs of every VM whose times must be recomputed:
                        // subscribers of the deleted schedules plus every ID named in assign or
                        // unassign.
                        List<string> allAffectedVmIds = new List<string>();
                        // The deleted list must not be null, because Any and the Select calls
                        // below both enumerate it.
                        if (deletedSandboxRestoreSettings.Any())
                        {
                            foreach (SandboxRestoreSetting restoreSetting in deletedSandboxRestoreSettings)
                            {
                                // Collected before the deletes are staged, for the same reason as
                                // in ConfigDeleteSandboxRestoreSettings.
                                List<string> affectedMachines = uow.VirtualMachines.GetSubscribers(restoreSetting.BackupSchedule.ID, false, true)
                                    .Select(x => x.ID).ToList();
                                foreach (string affectedId in affectedMachines)
                                {
                                    if (!allAffectedVmIds.Contains(affectedId))
                                    {
                                        allAffectedVmIds.Add(affectedId);
                                    }
                                }
                            }
                        }
                        // Called even when the list is empty, in which case both deletes receive
                        // empty ID sequences.
                        uow.BackupSchedules.Delete(deletedSandboxRestoreSettings.Select(setting => setting.BackupSchedule.ID));
                        uow.SandboxRestoreSettings.Delete(deletedSandboxRestoreSettings.Select(setting => setting.ID));
                        // Assignments are staged before unassignments, so an ID that appears under
                        // the same key in both dictionaries has its unsubscribe applied last.
                        foreach (KeyValuePair<string, List<string>> subscriptions in assign)
                        {
                            uow.VirtualMachines.Subscribe(subscriptions.Value, subscriptions.Key);

                            foreach (string subToId in subscriptions.Value)
                            {
                                if (!allAffectedVmIds.Contains(subToId))
                                {
                                    allAffectedVmIds.Add(subToId);
                                }
                            }
                        }

                        foreach (KeyValuePair<string, List<string>> subscriptions in unassign)
                        {
                            uow.VirtualMachines.Unsubscribe(subscriptions.Value, subscriptions.Key);
                            foreach (string subFromId in subscriptions.Value)
                            {
                                if (!allAffectedVmIds.Contains(subFromId))
                                {
                                    allAffectedVmIds.Add(subFromId);
                                }
                            }
                        }

                        // One save commits deletions, subscriptions and unsubscriptions together,
                        // so a failure leaves none of them written.
                        uow.SaveChanges();
                        // VMs are reloaded after the save so the recalculation sees their new
                        // subscriptions.
                        var vmsToUpdate = uow.VirtualMachines.Get(allAffectedVmIds, false).ToList();
                        if (vmsToUpdate.Any())
                        {
                            Dictionary<BackupSchedule, List<string>> vmToBackupScheduleSubs = uow.BackupSchedules.GetBackupScheduleSubscriptions();
                            VirtualMachineSummaryProvider.UpdateNextBackupTime(vmsToUpdate, vmToBackupScheduleSubs, true);
                            VirtualMachineSummaryProvider.UpdateNextOffsiteCopyTime(vmsToUpdate, vmToBackupScheduleSubs, true);
                            VirtualMachineSummaryProvider.UpdateNextVerificationTime(vmsToUpdate, vmToBackupScheduleSubs, true);
                        }
                    }
                }

                // Runs only after the context is disposed, and only if no earlier step threw.
                jobScheduler.ReloadDetailsFromConfig();

                return Response.Map(AgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.UnhandledError, new Exception("ALTERR_AGENTSERVICE_050", ex));
            }
        }
        #endregion

        #region Master Encryption Key

        /// <summary>
        /// Reads the stored master encryption key record through a unit of work opened with true,
        /// as the other read-only methods here do. Nothing is written.
        /// </summary>
        public AgentServiceReturn ConfigGetMasterEncryptionKey(string sessionToken, out MasterEncryptionKey masterEncryptionKey)
        {
            masterEncryptionKey = null;
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.BadToken, new Exception("ALTERR_AGENTSERVICE_235"));
                }

                using (var ctx = configProvider.DbContext)
                {
                    using (IConfigUow uow = ctx.CreateUnitOfWork(true))
                    {
                        masterEncryptionKey = uow.MasterEncryptionKeys.Get();
                    }
                }

                return Response.Map(AgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.UnhandledError, new Exception("ALTERR_AGENTSERVICE_051", ex));
            }
        }

        /// <summary>
        /// Overwrites the Key value of the existing master encryption key record and saves it. It
        /// relies on a stored record existing; if Get returns null, setting Key throws and the
        /// result is UnhandledError.
        /// </summary>
        public AgentServiceReturn ConfigSetMasterEncryptionKey(string sessionToken, string masterEncryptionKey, out bool success)
        {
            success = false;
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.BadToken, new Exception("ALTERR_AGENTSERVICE_236"));
                }

                using (var ctx = configProvider.DbContext)
                {
                    using (IConfigUow uow = ctx.CreateUnitOfWork())
                    {
                        // The record is loaded and updated, not created, so any other fields it
                        // holds keep their stored values.
                        var key = uow.MasterEncryptionKeys.Get();
                        key.Key = masterEncryptionKey;
                        uow.MasterEncryptionKeys.Set(key);
                        // success is set before SaveChanges, so a failing save still leaves it
                        // true while the result is UnhandledError; the return code is the reliable
                        // signal.
                        success = true;
                        uow.SaveChanges();
                    }
                }

                return Response.Map(AgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.UnhandledError, new Exception("ALTERR_AGENTSERVICE_052", ex));
            }
        }

        /// <summary>
        /// Deletes the master encryption key record with the given ID. As with the setter, success
        /// is assigned before SaveChanges runs.
        /// </summary>
        public AgentServiceReturn ConfigDeleteMasterEncryptionKey(string sessionToken, string masterEncryptionKeyId, out bool success)
        {
            success = false;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.BadToken, new Exception("ALTERR_AGENTSERVICE_237"));
                }

                using (var ctx = configProvider.DbContext)
                {
                    using (IConfigUow uow = ctx.CreateUnitOfWork())
                    {
                        uow.MasterEncryptionKeys.Delete(masterEncryptionKeyId);
                        success = true;
                        uow.SaveChanges();
                    }
                }

                return Response.Map(AgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.UnhandledError, new Exception("ALTERR_AGENTSERVICE_053", ex));
            }
        }

        #endregion

        #region BackupSchedule

        /// <summary>
        /// Pulls a single backup schedule from configuration and optionally loads the VMs following it
        /// </summary>
        /// <param name="sessionToken">Session token</param>
        /// <param name="id">ID of the schedule to fetch</param>
        /// <param name="backupSchedule">BackupSchedule pulled from configuration</param>
        /// <param name="subscriptions">Optionally: If not null, a dictionary of backupschedules+their subscribers</param>
        /// <param name="getSubscriberCount">if True, the backup schedule 'SubscriberCount' will be filled</param>
        public AgentServiceReturn ConfigGetBackupSchedule(string sessionToken, string id, out BackupSchedule backupSchedule, out Dictionary<BackupSchedule, List<VirtualMachine>> subscriptions, bool getSubscriberCount)
        {
            // Both outputs start as null. subscriptions stays null unless getSubscriberCount is
            // true and the schedule exists.
            backupSchedule = null;
            subscriptions = null;
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.BadToken, new Exception("ALTERR_AGENTSERVICE_238"));
                }

                using (var ctx = configProvider.DbContext)
                {
                    // Declared outside the unit of work but captures uow when assigned.
                    // ToDictionary runs it straight away, while the unit of work is still open.
                    Func<KeyValuePair<BackupSchedule, List<string>>, List<VirtualMachine>> selectSubscribers = null;
                    using (var uow = ctx.CreateUnitOfWork(true))
                    {
                        // Unknown IDs leave backupSchedule null, and the result is still Success.
                        backupSchedule = uow.BackupSchedules.Get(id);

                        if (getSubscriberCount && backupSchedule != null)
                        {
                            // The subscription map is limited to this one schedule, so at most one
                            // entry is expected.
                            Dictionary<BackupSchedule, List<string>> rawSubscriberData = uow.BackupSchedules.GetBackupScheduleSubscriptions(new List<BackupSchedule>() { backupSchedule });

                            // Each entry's list of VM IDs is resolved into VirtualMachine objects.
                            // The ?? assignment builds the selector lambda only on first use.
                            subscriptions = rawSubscriberData.ToDictionary(
                                rawSubscription => rawSubscription.Key,
                                selectSubscribers ?? (selectSubscribers = (rawSubscription) => uow.VirtualMachines.Get(rawSubscription.Value).ToList()));

                            // Matches by ID rather than by reference, because the dictionary keys
                            // come from a separate query. When the schedule has no entry,
                            // SubscriberCount is left as it was loaded.
                            var backupScheduleToUpdate = subscriptions.Keys.FirstOrDefault(x => x.ID == id);
                            if (backupScheduleToUpdate != null)
                            {
                                var sub = subscriptions.First(x => x.Key.ID == id);
                                // The count is taken from the resolved VM list. For example, a
                                // schedule whose subscribers resolve to three machines gets
                                // SubscriberCount = 3.
                                backupSchedule.SubscriberCount = sub.Value.Count();
                            }
                        }
                    }
                }

                return Response.Map(AgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.UnhandledError, new Exception("ALTERR_AGENTSERVICE_054", ex));
            }
        }

        /// <summary>
        /// Gets the Virtual Machines subscribed to a specific backup schedule id
        /// </summary>
        /// <param name="sessionToken">Session token</param>
        /// <param name="id">Backup schedule ID</param>
        public AgentServiceReturn ConfigGetSubscribers(string sessionToken, string id, out IEnumerable<VirtualMachine> virtualMachines)
        {
            // Stays null on a bad token or an exception; otherwise it holds what GetSubscribers
            // returns for the given schedule ID.
            virtualMachines = null;
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.BadToken, new Exception("ALTERR_AGENTSERVICE_239"));
                }

                using (var ctx = configProvider.DbContext)
                {
                    using (var uow = ctx.CreateUnitOfWork(true))
                    {
                        // Uses the same arguments as the subscriber lookups in the sandbox restore
                        // methods, so it returns the same set those methods treat as affected.
                        virtualMachines = uow.VirtualMachines.GetSubscribers(id, false, true);
                    }
                }

                return Response.Map(AgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.UnhandledError, new Exception("ALTERR_AGENTSERVICE_055", ex));
            }
        }

        #endregion


    }
}
