/*
 * Implements the backup-schedule and sandbox-restore operations of the UI service. Each method
 * opens an agent-service connection through proxy.OpenConnection, runs its remote calls inside a
 * delegate that writes results into captured locals, and checks those locals once the call
 * returns. UpsertBackupSchedules walks the edited schedule briefs to sort them into deletions,
 * assignments and unassignments, creates stubs for virtual machines that have no id yet, and sends
 * the schedule upsert only if that create call succeeded. The sandbox-restore methods read one
 * setting or all of them, or create one after a duplicate check, and convert between agent data
 * and briefs with SandboxRestoreSettingMapper. Every method returns a SimpleResponse holding JSON
 * or a true flag on success, or a ResponseMapper failure with its own error code, and logs any
 * caught exception before mapping it to a server error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Agent.Interface;
using Lannoto.Agent.Interface.Data;
using Lannoto.Agent.Proxy;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.UI.Service.Helpers;
using Lannoto.UI.Service.Interface;
using Lannoto.UI.Service.Interface.Data;
using Lannoto.UI.Service.Interface.Dto;
using Lannoto.UI.Service.Mappers;

namespace Lannoto.UI.Service
{
    public partial class UserInterfaceService : IUserInterfaceService
    {
        #region Public Members

        /// <summary>
        /// Turns the UI's list of schedule briefs into three collections for the agent: deleted
        /// schedule ids, VM ids to assign per schedule, and VM ids to unassign per schedule. VMs
        /// without an id are created first. The briefs and their VM entries are changed in place,
        /// since this method writes MarkedForUnassignment and VirtualMachineId.
        /// </summary>
        public SimpleResponse UpsertBackupSchedules(List<BackupScheduleItemBrief> backupScheduleItemBriefs)
        {
            try
            {
                // Stubs for VMs that the agent must create before they can be assigned, with at
                // most one stub per VirtualMachineSystemId and HostId pair.
                var createVms = new List<VirtualMachineDei>();
             
                // Maps each schedule Id to the VM ids to assign to it. Every brief that is not a
                // deletion gets a key here, even when none of its VMs changed, so its list may be
                // empty.
                var schedules = new Dictionary<string, List<string>>();
                // Ids of schedules to delete, each stored once even if several briefs with that Id
                // are marked for deletion.
                var deletedSchedules = new List<string>(); 
                var scheduleDetailsToEdit = new List<BackupScheduleItemBrief>();
                // Maps each schedule Id to the VM ids to remove from it. A schedule appears here
                // only if at least one of its VMs is being unassigned.
                var unassignScheduleIds=new Dictionary<string, List<string>>();

                foreach (var backupScheduleItemBrief in backupScheduleItemBriefs)
                {
                    // A deletion wins over anything else the brief carries: its VMs are not looked
                    // at and it gets no entry in schedules.
                    if (backupScheduleItemBrief.MarkedForDeletion && !deletedSchedules.Contains(backupScheduleItemBrief.Id))
                    {
                        deletedSchedules.Add(backupScheduleItemBrief.Id);
                    }
                    else
                    {
                        //If schedule details are marked for edit - add to scheduleDetailsToEdit
                        if (backupScheduleItemBrief.MarkedForEdit && !deletedSchedules.Contains(backupScheduleItemBrief.Id))
                        {
                            scheduleDetailsToEdit.Add(backupScheduleItemBrief);
                        }
                        // Several briefs can share an Id, so the list is created only the first
                        // time the Id is seen. Later briefs add to the same list.
                        if (!schedules.ContainsKey(backupScheduleItemBrief.Id))
                        {
                            schedules.Add(backupScheduleItemBrief.Id, new List<string>());
                        }
                        foreach (SummaryVirtualMachineBrief virtualMachine in backupScheduleItemBrief.VirtualMachines)
                        {
                            // Only VMs whose BackupSchedules entry for this schedule is flagged
                            // Changed are handled. An unchanged VM lands in neither the assign nor
                            // the unassign set, so the agent leaves its membership as it is.
                            if(virtualMachine.BackupSchedules.Any(item=>item.ScheduleId==backupScheduleItemBrief.Id&&item.Changed))
                            {
                                // A changed entry whose Assigned flag is false means the user took
                                // this VM off the schedule. A changed entry that is still Assigned
                                // means it was added.
                                virtualMachine.MarkedForUnassignment =
                                    virtualMachine.BackupSchedules.Any(
                                        item => item.ScheduleId == backupScheduleItemBrief.Id && !item.Assigned);

                                if (virtualMachine.MarkedForUnassignment)
                                {
                                    // Ensures the schedule has an unassign list before the VM id
                                    // is added to it. The Single lookup below depends on this key
                                    // existing exactly once.
                                    if (!unassignScheduleIds.Any(pair => pair.Key == backupScheduleItemBrief.Id))
                                    {
                                        unassignScheduleIds.Add(backupScheduleItemBrief.Id, new List<string>());
                                    }
                                    KeyValuePair<string, List<string>> pair =
                                        unassignScheduleIds.Single(scheduleId => scheduleId.Key == backupScheduleItemBrief.Id);
                                    List<string> virtualMachineIds = pair.Value;

                                    // Keeps each VM id only once per schedule, even if the same VM
                                    // shows up again in another brief with the same Id.
                                    if (virtualMachineIds.All(x => x != virtualMachine.VirtualMachineId))
                                    {
                                        pair.Value.Add(virtualMachine.VirtualMachineId);
                                    }
                                }
                                else
                                {
                                    // An empty or null VirtualMachineId marks a VM the agent does
                                    // not know yet. Its id is made here, before the agent has seen
                                    // it.
                                    var createVm = string.IsNullOrEmpty(virtualMachine.VirtualMachineId);
                                    if (createVm)
                                    {
                                        // The new GUID becomes the VM's id for the assign lists
                                        // and for the stub sent to ConfigCreateVirtualMachines.
                                        virtualMachine.VirtualMachineId = Guid.NewGuid().ToString();
                                        // Example: a VM with system id S on host H appears without
                                        // an id under schedules A and B. While A is processed it
                                        // gets GUID g, and this loop writes g into B's copy as
                                        // well. When B is processed its id is no longer empty, so
                                        // g goes into B's assign list and no second stub is made.
                                        foreach (BackupScheduleItemBrief item in backupScheduleItemBriefs)
                                        {
                                            //When a VM will be created the id is generated/known only by UserInterfaceService, this part of the code
                                            //will actualize the id on the entire list.
                                            var machine = virtualMachine;
                                            var foundMachines = item.VirtualMachines.Where(brief => brief.VirtualMachineSystemId == machine.VirtualMachineSystemId
                                                                                               && brief.HostId == machine.HostId);
                                            foreach (SummaryVirtualMachineBrief foundMachine in foundMachines)
                                            {
                                                foundMachine.VirtualMachineId = virtualMachine.VirtualMachineId;
                                            }
                                        }
                                    }
                                    if (!virtualMachine.MarkedForUnassignment)
                                    {
                                        // The id added here is the existing one or the GUID just
                                        // made, so new VMs are assigned under the same id the
                                        // create call receives.
                                        schedules[backupScheduleItemBrief.Id].Add(virtualMachine.VirtualMachineId);
                                    }

                                    if (!virtualMachine.MarkedForUnassignment)
                                    {
                                        if (createVm)
                                        {
                                            // A second guard against duplicate stubs, matched on
                                            // system id and host rather than on the generated id.
                                            if (!createVms.Any(x=>x.VirtualMachineSystemId==virtualMachine.VirtualMachineSystemId && x.HostId==virtualMachine.HostId))
                                            {
                                                createVms.Add(VirtualMachineMapper.GetStub(virtualMachine));
                                            }
                                        }
                                    }
                                }
                            }
                        }

                    }
                }

                //If the call to AgentService ConfigCreateVirtualMachines fails don't proceed with upsert or it will break
                var createError = false;
                var updateError = false;
                AgentServiceReturn createResult = null;
                AgentServiceReturn updateResult = null;
                // The delegate runs with the long timeout, because it makes the create call and
                // then the schedule upsert in a row. The flags and results it sets are read only
                // after OpenConnection returns.
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                                     delegate(IAgentService serviceProxy)
                                     {
                                         IEnumerable<KeyValuePair<string, HostVmIdentifier>> idMap;
                                         // Called even when createVms is empty. Its result alone
                                         // decides whether the schedule upsert is sent at all.
                                         createResult = serviceProxy.ConfigCreateVirtualMachines(
                                                                                                 Session.Instance.SessionToken,
                                                                                                 createVms,
                                                                                                 out idMap);

                                         logProvider.Trace("Backup Schedules","Upserting Backup Schedules");
                                         logProvider.Trace("Backup Schedules",
                                                           $"Deleting {deletedSchedules.Count} Schedules; Ids:{string.Join(",", deletedSchedules.ToArray())}");

                                         // The trace lines only log the outcome. The label lookups
                                         // use Single, so they require exactly one brief in the
                                         // input list with each logged Id.
                                         foreach (KeyValuePair<string, List<string>> unassignScheduleid in unassignScheduleIds)
                                         {
                                             string label =
                                                 backupScheduleItemBriefs.Single(brief => brief.Id == unassignScheduleid.Key)
                                                                         .Label;
                                             logProvider.Trace("Backup Schedules",
                                                               $"Unassigning from Schedule: {label}(Id:{unassignScheduleid.Key}); VM Ids:{string.Join(",", unassignScheduleid.Value.ToArray())}");
                                         }

                                         foreach (KeyValuePair<string, List<string>> scheduleId in schedules)
                                         {
                                             string label =
                                                 backupScheduleItemBriefs.Single(brief => brief.Id == scheduleId.Key)
                                                                         .Label;
                                             logProvider.Trace("Backup Schedules",
                                                               $"Assigning to Schedule: {label}(Id:{scheduleId.Key}); VM Ids:{string.Join(",", scheduleId.Value.ToArray())}");
                                         }

                                         // The upsert needs every VM in the assign lists to exist
                                         // on the agent, so it is sent only after the create call
                                         // has succeeded.
                                         if (createResult.ReturnResult == AgentServiceReturnResult.Success)
                                         {
                                             // Sends all three collections in one call. Deletions,
                                             // assignments and unassignments go to the agent
                                             // together rather than schedule by schedule.
                                             updateResult = serviceProxy.ConfigUpsertVirtualMachinesBackupSchedules(
                                                                                                                    Session.Instance.SessionToken,
                                                                                                                    schedules,
                                                                                                                    deletedSchedules,
                                                                                                                    unassignScheduleIds);

                                             if (updateResult.ReturnResult != AgentServiceReturnResult.Success)
                                             {
                                                 updateError = true;
                                             }
                                         }
                                         else
                                         {
                                             createError = true;
                                         }
                                     },
                                     null,
                                     AgentServiceClientManager.AgentServiceTimeoutType.Long);
                // A failed create is reported first under its own code. Because the upsert is then
                // skipped, updateResult is still null and is not read.
                if (createError)
                {
                    return
                        ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_151", createResult.ReturnResult,
                                               ErrorDisplayType.PageAlert,
                                               ErrorMessageSeverity.Error, string.Empty, logProvider,
                                               MethodBase.GetCurrentMethod().Name, createResult);
                }

                else if (updateError)
                {
                    return
                        ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_152", updateResult.ReturnResult,
                                               ErrorDisplayType.PageAlert,
                                               ErrorMessageSeverity.Error, string.Empty, logProvider,
                                               MethodBase.GetCurrentMethod().Name, updateResult);
                }
                else
                {
                    // Success carries no data beyond the text form of true, which is "True".
                    return ResponseMapper.MapSuccess(true.ToString());                  
                }
             
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_153", AgentServiceReturnResult.ServerError,
                                              ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty);
            }
        }

        /// <summary>
        /// Builds the calendar preview for one month from the given schedules and VM filter,
        /// starting at the first day of that month. A month outside 1–12 or an invalid year makes
        /// the DateTime constructor throw ArgumentOutOfRangeException, which the catch below
        /// reports as error 154.
        /// </summary>
        public SimpleResponse GetPreviewDatesForSchedules(List<BackupScheduleItemBrief> backupScheduleItemBriefs,
                                                          List<SummaryVirtualMachineBrief> vmFilter, int month, int year)
        {
            try
            {
                // Get the previewdaybriefs for the given month and year                
                List<SchedulePreviewDayBrief> previewDaysBriefs =
                    Utilities.GetSchedulePreviewDayBriefsForMonth(backupScheduleItemBriefs, vmFilter,
                                                                 logProvider, new DateTime(year, month, 1));
                // The preview day list goes back to the caller as JSON text inside the success
                // response.
                var jsonSerializer = new JsonSerializer();

                return ResponseMapper.MapSuccess(jsonSerializer.Serialize(previewDaysBriefs));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_154", AgentServiceReturnResult.ServerError,
                                              ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty);
            }
        }

        /// <summary>
        /// Fetches one sandbox restore setting by id and returns it as a JSON brief, together with
        /// the containers subscribed to it.
        /// </summary>
        public SimpleResponse GetSandboxRestoreSetting(string id)
        {
            try
            {
                SandboxRestoreSettingBrief result = null;
                SandboxRestoreSetting sandboxRestoreSetting = null;
                // The mapper expects subscriptions keyed by setting, so this dictionary gets one
                // entry: the fetched setting paired with its ContainerSubscribedListDetails.
                Dictionary<SandboxRestoreSetting, List<VirtualMachine>> subscriptions = new Dictionary<SandboxRestoreSetting, List<VirtualMachine>>();
                AgentServiceReturn schedulesResult = null;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                                       delegate (IAgentService serviceProxy)
                                       {
                                           // On success the result is cast to
                                           // ReturnSandboxRestoreSetting to reach the setting and
                                           // its subscription list. The cast is done only when
                                           // ReturnResult is Success.
                                           schedulesResult = serviceProxy.ConfigGetSandboxRestoreSetting(Session.Instance.SessionToken, id);
                                           if (schedulesResult.ReturnResult == AgentServiceReturnResult.Success)
                                           {
                                               sandboxRestoreSetting = ((ReturnSandboxRestoreSetting)schedulesResult).SandboxRestoreSetting;
                                               subscriptions.Add(sandboxRestoreSetting, ((ReturnSandboxRestoreSetting)schedulesResult).ContainerSubscribedListDetails);
                                           }

                                       },
                                       null,
                                       AgentServiceClientManager.AgentServiceTimeoutType.Normal
                                       );
                // Mapping happens after the connection has closed, using the values the delegate
                // captured. On failure result stays null and the check below returns the agent's
                // error under code 155.
                if (schedulesResult.ReturnResult == AgentServiceReturnResult.Success)
                {
                    result = SandboxRestoreSettingMapper.Map(sandboxRestoreSetting, subscriptions, logProvider);
                }

                if (schedulesResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    return
                        ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_155", schedulesResult.ReturnResult,
                                               ErrorDisplayType.PageAlert,
                                               ErrorMessageSeverity.Error, string.Empty, logProvider,
                                               MethodBase.GetCurrentMethod().Name, schedulesResult);
                }

                var jsonSerializer = new JsonSerializer();

                return ResponseMapper.MapSuccess(jsonSerializer.Serialize(result));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_156", AgentServiceReturnResult.ServerError,
                                              ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty);
            }
        }

        /// <summary>
        /// Fetches every sandbox restore setting and returns them as a JSON array of briefs, sorted
        /// by DateCreated.
        /// </summary>
        public SimpleResponse GetSandboxRestoreSettings()
        {
            try
            {
                List<SandboxRestoreSettingBrief> result = new List<SandboxRestoreSettingBrief>();
                List<SandboxRestoreSetting> sandboxRestoreSettings = new List<SandboxRestoreSetting>();
                Dictionary<SandboxRestoreSetting, List<VirtualMachine>> subscriptions = new Dictionary<SandboxRestoreSetting, List<VirtualMachine>>();
                AgentServiceReturn sandboxRestoreSettingsResult = null;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                                       delegate (IAgentService serviceProxy)
                                       {
                                           sandboxRestoreSettingsResult = serviceProxy.ConfigGetSandboxRestoreSettings(Session.Instance.SessionToken);
                                           if (sandboxRestoreSettingsResult.ReturnResult == AgentServiceReturnResult.Success)
                                           {
                                               sandboxRestoreSettings.AddRange(((ReturnSandboxRestoreSettings)sandboxRestoreSettingsResult).SandboxRestoreSettings);
                                           }

                                       },
                                       null,
                                       AgentServiceClientManager.AgentServiceTimeoutType.Normal
                                       );

                if (sandboxRestoreSettingsResult.ReturnResult == AgentServiceReturnResult.Success)
                {
                    // Null is passed for subscriptions, so this list mapping runs without the
                    // subscribed-container details that GetSandboxRestoreSetting supplies.
                    result.AddRange(sandboxRestoreSettings.Select(x => SandboxRestoreSettingMapper.Map(x, null, logProvider)));
                }

                // Sorts oldest first. On the failure path the list is still empty here, so the
                // sort does nothing before the error is returned.
                result = result.OrderBy(x => x.DateCreated).ToList();

                // Failure is checked after the mapping and sort, but the empty result is dropped
                // and the agent's error is returned under code 157.
                if (sandboxRestoreSettingsResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    return
                        ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_157", sandboxRestoreSettingsResult.ReturnResult,
                                               ErrorDisplayType.PageAlert,
                                               ErrorMessageSeverity.Error, string.Empty, logProvider,
                                               MethodBase.GetCurrentMethod().Name, sandboxRestoreSettingsResult);
                }

                var jsonSerializer = new JsonSerializer();

                return ResponseMapper.MapSuccess(jsonSerializer.Serialize(result));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_158", AgentServiceReturnResult.ServerError,
                                              ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty);
            }
        }
        
        /// <summary>
        /// Creates a sandbox restore setting unless the agent already holds one matching the same
        /// criteria. Returns the saved setting with the ids the agent assigned, or a failure that
        /// names the existing schedule.
        /// </summary>
        public SimpleResponse CreateSandboxRestoreSetting(SandboxRestoreSettingBrief sandboxRestoreSettingBrief)
        {
            try
            {
                AgentServiceReturn existsResult = null;
                AgentServiceReturn result = null;
                string existingScheduleId = string.Empty;
                var sandboxRestoreSettingsId = new List<string>();
                var backupScheduleIds = new List<string>();
                // The brief is mapped into a one-element list. The loop, the id copy and the final
                // First call below all index into this list.
                var mappedSanboxRestoreSettings = new List<SandboxRestoreSetting>
                    {
                        SandboxRestoreSettingMapper.Map(sandboxRestoreSettingBrief)
                    };

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                                       delegate (IAgentService serviceProxy)
                                       {
                                           SandboxRestoreSetting sandboxRestoreSetting = mappedSanboxRestoreSettings.First();

                                           for (int i = 0; i < mappedSanboxRestoreSettings.Count; i++)
                                           {
                                               sandboxRestoreSetting = mappedSanboxRestoreSettings.ElementAt(i);
                                               // Asks the agent whether a setting with matching
                                               // criteria already exists. Only an ObjectNotExists
                                               // answer allows the upsert to go ahead.
                                               existsResult = serviceProxy.ConfigGetSandboxRestoreSettingByCriteria(Session.Instance.SessionToken, sandboxRestoreSetting);

                                               // Example: for a new setting the check returns
                                               // ObjectNotExists, the upsert returns Success, and
                                               // its upserted id and backup schedule id are stored
                                               // at index 0 of the two id lists.
                                               if (existsResult.ReturnResult == AgentServiceReturnResult.ObjectNotExists)
                                               {
                                                   result = serviceProxy.ConfigUpsertSandboxRestoreSetting(
                                                 Session.Instance.SessionToken,
                                                 sandboxRestoreSetting);
                                                   if (result.ReturnResult == AgentServiceReturnResult.Success)
                                                   {
                                                       // Both ids come from the same
                                                       // ReturnUpsertedSandboxRestoreSetting. Adding them
                                                       // together keeps the two lists aligned with
                                                       // mappedSanboxRestoreSettings by index.
                                                       sandboxRestoreSettingsId.Add(((ReturnUpsertedSandboxRestoreSetting)result).UpsertedID);
                                                       backupScheduleIds.Add(((ReturnUpsertedSandboxRestoreSetting)result).BackupScheduleID);
                                                   }
                                               }
                                               else
                                               {
                                                   // A successful check whose ReturnBool is true means
                                                   // a match exists. Its Payload holds that match's id,
                                                   // which is kept for the error response.
                                                   if (existsResult.ReturnResult == Agent.Interface.Data.AgentServiceReturnResult.Success &&
                                                      ((Agent.Interface.Data.ReturnBool)(existsResult)).ReturnTrue == true)
                                                   {
                                                       existingScheduleId = ((Agent.Interface.Data.ReturnBool)(existsResult)).Payload;
                                                   }
                                                   // Any answer other than ObjectNotExists ends the
                                                   // loop, so no further settings are checked or saved
                                                   // after a duplicate or a failed check.
                                                   break;
                                               }
                                           }

                                       },
                                       null,
                                       AgentServiceClientManager.AgentServiceTimeoutType.Normal
                                       );
                // An ObjectNotExists check result lands here only when the upsert that followed
                // did not succeed; result is then whatever the upsert returned.
                if ((existsResult.ReturnResult != AgentServiceReturnResult.Success &&
                     existsResult.ReturnResult != AgentServiceReturnResult.ObjectNotExists) ||
                     (result != null && result.ReturnResult != AgentServiceReturnResult.Success))
                {
                    return
                        ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_159", result.ReturnResult,
                                               ErrorDisplayType.PageAlert,
                                               ErrorMessageSeverity.Error, string.Empty, logProvider,
                                               MethodBase.GetCurrentMethod().Name, result);
                }
                else if (!string.IsNullOrEmpty(existingScheduleId))
                {
                    // A duplicate is reported as a server error under code 160. The existing
                    // schedule id is passed in the string argument, which the other failures leave
                    // as string.Empty.
                    return
                        ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_160", AgentServiceReturnResult.ServerError,
                                              ErrorDisplayType.PageAlert,
                                              ErrorMessageSeverity.Error, existingScheduleId, logProvider,
                                              MethodBase.GetCurrentMethod().Name, result);
                }

                // Writes the ids the agent returned back into the mapped settings by position.
                // This relies on the id lists having been filled in the same order the loop walked
                // the settings.
                for (int i = 0; i < sandboxRestoreSettingsId.Count(); i++)
                {
                    mappedSanboxRestoreSettings.ElementAt(i).ID = sandboxRestoreSettingsId.ElementAt(i);
                    mappedSanboxRestoreSettings.ElementAt(i).BackupSchedule.ID = backupScheduleIds.ElementAt(i);
                }

                // For now we show only the first element in the list for single Sandbox Restore
                var jsonSerializer = new JsonSerializer();
                // The saved setting is mapped back to a brief without subscriptions and
                // serialized. Only the first element is returned, as the comment above says.
                return ResponseMapper.MapSuccess(jsonSerializer.Serialize(SandboxRestoreSettingMapper.Map(mappedSanboxRestoreSettings.First(), null, logProvider)));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_161", AgentServiceReturnResult.ServerError,
                                              ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty);
            }
        }
        #endregion
    }
}
