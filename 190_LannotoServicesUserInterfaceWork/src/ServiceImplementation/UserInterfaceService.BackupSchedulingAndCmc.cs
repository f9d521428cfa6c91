/*
 * Handles the backup-schedule and console-instance requests of the user interface service, and
 * each one returns a SimpleResponse with a JSON payload. Creating or updating one schedule opens a
 * single connection to the agent named by Session.Instance.AgentServiceConnectionDetails, where a
 * label lookup must pass before anything is written. A bulk upsert first walks all the briefs in
 * memory to build VM stubs, unassignment lists and assignment lists. It then sends VM creation,
 * unassignments, a scheduler re-initialization and assignments, in that order, over one
 * long-timeout connection. Previews are computed locally through Utilities, and the console
 * instance list is read from a protected file into Session.Instance.CmcInstances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Activation;
using Lannoto.Common.Tracing;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Proxy;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Newtonsoft.Json;
using Lannoto.Contracts.Interfaces.Security;
using WelleRix.Contracts.Dto;
using Lannoto.Contracts.Interfaces;
using Lannoto.Base.Utilities;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using Lannoto.Base;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    public partial class UserInterfaceService : IUserInterfaceService
    {
        #region Backup Scheduling
        /// <summary>
        /// Creates one schedule from the brief unless its label is already taken, and on success
        /// returns the stored schedule, carrying the ID the agent assigned, as JSON.
        /// </summary>
        public SimpleResponse CreateBackupSchedule(BackupScheduleItemBrief backupScheduleItemBrief)
        {
            try
            {
                // These are declared outside the callback so that values set inside the connection
                // lambda can be read after OpenConnection returns.
                ServiceReturn existsResult = null;
                ServiceReturn result = null;
                string existingScheduleId = string.Empty;
                List<string> scheduleIds = new List<string>();
                // The single mapped schedule is wrapped in a list because the agent's create call
                // takes a list and hands back the new IDs through scheduleIds.
                List<Vmb.SharedContracts.Data.Config.BackupSchedule> mappedBackupSchedules = new List<Vmb.SharedContracts.Data.Config.BackupSchedule>() {
                    BackupScheduleMapper.Map(backupScheduleItemBrief)
                };
                this.proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        // The label lookup runs on the same connection before the create. A
                        // non-empty returned ID means another schedule already uses this label,
                        // and the create is then not sent.
                        existingScheduleId = serviceProxy.DoesBackupScheduleLabelExists(backupScheduleItemBrief.Label, out existsResult);

                        if (existsResult.ReturnResult == ServiceReturnResult.Success && string.IsNullOrEmpty(existingScheduleId))
                        {
                            result = serviceProxy.CreateBackupSchedule(mappedBackupSchedules, out scheduleIds);
                        }
                    });

                // Either the lookup or the create failed; result is still null when the create was
                // skipped, so its clause only tests a create that actually ran.
                if (existsResult.ReturnResult != ServiceReturnResult.Success || (result != null && result.ReturnResult != ServiceReturnResult.Success))
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_142", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, logProvider, MethodBase.GetCurrentMethod().Name, result);
                }
                else if (!string.IsNullOrEmpty(existingScheduleId))
                {
                    // The lookup succeeded but the label belongs to another schedule, and that
                    // schedule's ID goes into the failure response.
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_143", ServiceReturnResult.ActionFailed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, existingScheduleId, logProvider, MethodBase.GetCurrentMethod().Name, result);
                }

                // IDs are paired by position, so the i-th returned ID is stored on the i-th
                // schedule sent; with one schedule, scheduleIds[0] becomes its ID.
                for (int i = 0; i < mappedBackupSchedules.Count(); i++)
                {
                    mappedBackupSchedules.ElementAt(i).ID = scheduleIds.ElementAt(i);
                }

                // The schedules, now carrying their IDs, are mapped back to the brief form and
                // serialized as the success payload.
                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(BackupScheduleMapper.Map(mappedBackupSchedules, null, logProvider)));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_144");
            }
        }

        /// <summary>
        /// Updates an existing schedule, and a lookup hit on the schedule's own Id counts as a free
        /// label. For example, brief Id "A" whose label is held by "A" is sent, while the same
        /// label held by "B" is refused with B's ID in the response.
        /// </summary>
        public SimpleResponse UpdateBackupSchedule(BackupScheduleItemBrief backupScheduleItemBrief)
        {
            try
            {
                ServiceReturn existsResult = null;
                ServiceReturn result = null;
                string existingScheduleId = string.Empty;

                this.proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        // The label lookup and the update share one connection; the update is only
                        // sent when the lookup succeeded and the label is free or already this schedule's.
                        existingScheduleId = serviceProxy.DoesBackupScheduleLabelExists(backupScheduleItemBrief.Label, out existsResult);

                        if (existsResult.ReturnResult == ServiceReturnResult.Success && (string.IsNullOrEmpty(existingScheduleId) || existingScheduleId == backupScheduleItemBrief.Id))
                        {
                            result = serviceProxy.UpdateBackupSchedule(BackupScheduleMapper.Map(backupScheduleItemBrief));
                        }
                    });

                // The lookup failed, or the update ran and failed; a skipped update leaves result
                // null, so only the lookup result decides that case.
                if (existsResult.ReturnResult != ServiceReturnResult.Success || (result != null && result.ReturnResult != ServiceReturnResult.Success))
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_145", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, logProvider, MethodBase.GetCurrentMethod().Name, result);
                }
                else if (!string.IsNullOrEmpty(existingScheduleId) && existingScheduleId != backupScheduleItemBrief.Id)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_146", ServiceReturnResult.ActionFailed, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, existingScheduleId, logProvider, MethodBase.GetCurrentMethod().Name, result);
                }

                // The payload is the incoming brief re-serialized, not anything read back from the
                // agent.
                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(backupScheduleItemBrief));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_147");
            }
        }

        /// <summary>
        /// Builds a preview without contacting the agent: the brief is mapped to a one-element
        /// schedule list and formatted by Utilities.FormatSchedulePreview.
        /// </summary>
        public SimpleResponse CalculateBackupSchedule(BackupScheduleItemBrief backupScheduleItemBrief)
        {
            try
            {
                // Generate what the summary will be.
                SchedulePreviewDayBrief[] schedulePreviewDayBriefs = Utilities.FormatSchedulePreview(
                    new List<Vmb.SharedContracts.Data.Config.BackupSchedule>() {
                        BackupScheduleMapper.Map(backupScheduleItemBrief)
                    },
                    logProvider);

                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(schedulePreviewDayBriefs));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_150");
            }
        }

        /// <summary>
        /// Saves the whole edited set of schedules in two phases. The first phase loops over the
        /// briefs in memory, filling the VM stubs to create, the per-schedule unassignments and the
        /// per-schedule assignments, and it also writes new VM Ids back into the briefs. The second
        /// phase sends those lists to the agent.
        /// </summary>
        public SimpleResponse UpsertBackupSchedules(List<BackupScheduleItemBrief> backupScheduleItemBriefs)
        {
            try
            {
                // Create a list of all Virtual Machines that need to be added to the database
                List<VirtualMachineDei> createVms = new List<VirtualMachineDei>();

                // Create a dictionary to hold the list of virtual machine Ids for each schedule.
                Dictionary<string, List<string>> schedules = new Dictionary<string, List<string>>();

                // Create a list of all schedules that need to be deleted
                List<string> deletedSchedules = new List<string>();

                // Collects briefs marked for edit whose Id was not already recorded for deletion
                // earlier in the loop.
                List<BackupScheduleItemBrief> updateSchedules = new List<BackupScheduleItemBrief>();

                // Create a dictionary to hold, per schedule, the virtual machine Ids that need to be unassigned.
                Dictionary<string, List<string>> unassignScheduleIds = new Dictionary<string, List<string>>();

                #region Loop through all schedules to get all VM info
                // Loop through all schedules.
                foreach (BackupScheduleItemBrief backupScheduleItemBrief in backupScheduleItemBriefs)
                {
                    // Determine if the schedule is marked for deletion.
                    if (backupScheduleItemBrief.MarkedForDeletion && !deletedSchedules.Contains(backupScheduleItemBrief.Id))
                    {
                        // A deletion marker skips the brief's VMs. The edit list is the only place
                        // that checks deletedSchedules afterwards, so a later brief with the same
                        // Id, even one marked for deletion again, still has its VMs processed.
                        deletedSchedules.Add(backupScheduleItemBrief.Id);
                        continue;
                    }
                    else
                    {
                        if (backupScheduleItemBrief.MarkedForEdit && !deletedSchedules.Contains(backupScheduleItemBrief.Id))
                        {
                            updateSchedules.Add(backupScheduleItemBrief);
                        }

                        // Every schedule that reaches this point gets a key, even with an empty
                        // list, so its Id appears in the dictionary sent to
                        // UpdateScheduleAssignment.
                        if (!schedules.ContainsKey(backupScheduleItemBrief.Id))
                        {
                            schedules.Add(backupScheduleItemBrief.Id, new List<string> { });
                        }

                        // Loop through all the found Virtual Machines.
                        foreach (SummaryVirtualMachineBrief virtualMachine in backupScheduleItemBrief.VirtualMachines)
                        {
                            // Only handle VMs that carry an entry for the current schedule.
                            if (virtualMachine.BackupSchedules.Any(x => x.Id == backupScheduleItemBrief.Id))
                            {
                                // Check if the VM has been unchecked for the current schedule.
                                virtualMachine.MarkedForUnassignment = virtualMachine.BackupSchedules.Any(x => x.Id == backupScheduleItemBrief.Id && !x.Checked);

                                // Check if the VM should be removed from schedules.
                                if (virtualMachine.MarkedForUnassignment && !string.IsNullOrEmpty(virtualMachine.VirtualMachineId))
                                {
                                    // The VM's entry for this schedule is unchecked and the VM has
                                    // a stored Id, so it is queued for removal from this schedule.
                                    // An unchecked VM without an Id falls to the else branch,
                                    // where it receives an Id but is neither assigned nor created.
                                    if (!unassignScheduleIds.Any(x => x.Key == backupScheduleItemBrief.Id))
                                    {
                                        unassignScheduleIds.Add(backupScheduleItemBrief.Id, new List<string>());
                                    }

                                    // Single finds the entry ensured just above; dictionary keys
                                    // are unique, so exactly one entry matches.
                                    var schedule = unassignScheduleIds.Single(x => x.Key == backupScheduleItemBrief.Id);

                                    // Keeps a VM Id from being queued twice for the same schedule
                                    // when a brief lists that VM more than once.
                                    if (schedule.Value.All(sid => sid != virtualMachine.VirtualMachineId))
                                    {
                                        schedule.Value.Add(virtualMachine.VirtualMachineId);
                                    }
                                }
                                // It's a new VM or should be added to additional schedules
                                else
                                {
                                    // An empty VirtualMachineId marks a VM that has no database
                                    // record yet.
                                    bool isNewVm = string.IsNullOrEmpty(virtualMachine.VirtualMachineId);

                                    if (isNewVm)
                                    {
                                        // The new VM is given a fresh GUID as its Id.
                                        virtualMachine.VirtualMachineId = Guid.NewGuid().ToString();

                                        // The GUID is copied to every VM with the same VmName in
                                        // every brief, so a VM listed under several schedules ends
                                        // up with one Id. For example, a new "web01" in schedules
                                        // A and B gets Id g during A's pass, B's copy also gets g,
                                        // and in B's pass isNewVm is false, so g is assigned to B
                                        // but not created a second time.
                                        foreach (var backupSchedule in backupScheduleItemBriefs)
                                        {
                                            var dtoVMs = backupSchedule.VirtualMachines
                                                .Where(vm => vm.VmName.Equals(virtualMachine.VmName));

                                            foreach (var dtoVM in dtoVMs)
                                            {
                                                dtoVM.VirtualMachineId = virtualMachine.VirtualMachineId;
                                            }
                                        }
                                    }

                                    // Unchecked VMs that reached this branch, which are new ones,
                                    // are kept out of the assignment list.
                                    if (!virtualMachine.MarkedForUnassignment)
                                    {
                                        schedules[backupScheduleItemBrief.Id].Add(virtualMachine.VirtualMachineId);
                                    }

                                    // Add the new VM to be created in the DB.
                                    if (!virtualMachine.MarkedForUnassignment && isNewVm && !createVms.Any(x => x.VmId == virtualMachine.VirtualMachineId))
                                    {
                                        // The stub for the insert comes from GetStub, and the Any
                                        // check on VmId keeps a second stub with the same Id out
                                        // of the list.
                                        createVms.Add(VirtualMachineMapper.GetStub(virtualMachine));
                                    }
                                }
                            }
                        }
                    }
                }
                #endregion
                // Reset all local variables for holding return results.
                bool createError = false;
                bool updateError = false;
                // Both results stay null if their call throws before assigning, and the error
                // flags then carry the failure.
                ServiceReturn createResult = null;
                ServiceReturn updateResult = null;

                // Create a connection to the Agent and attempt to save the Virtual Machines and Backup Schedules to the database.
                proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        #region Try to create new VMs                        
                        // Each agent step has its own try, so a failure in one only sets a flag
                        // and the later steps still run; the connection is opened with a long
                        // timeout and attemptOptimize set to false.
                        try
                        {
                            // Before we create new VMs, we need to be sure that the VM's host exists and if so assign the Elementid
                            foreach (var newVm in createVms)
                            {
                                //check if the host exists
                                // getting the hosts styll one by one
                                var sqlHostService = serviceProxy.GetHostByName(new List<string>() { (newVm.Host) });
                                // if there is a returend host set the ref id
                                if (sqlHostService.Count > 0 && sqlHostService[0] != null)
                                {
                                    // Host lookups go one VM at a time. When a host with the
                                    // stub's host name is found, its HostId is copied onto the
                                    // stub; otherwise the stub's HostId is left as it was.
                                    newVm.HostId = sqlHostService[0].HostId;
                                }
                            }
                            // All stubs go in one call, even when the list is empty.
                            createResult = serviceProxy.DatabaseCreateVirtualMachines(createVms);
                            createError = createResult.ReturnResult != ServiceReturnResult.Success;
                        }
                        catch (Exception ex)
                        {
                            createError = true;
                        }
                        #endregion

                        #region Try to update existing schedules
                        try
                        {
                            // Update all existing schedules
                            updateResult = serviceProxy.UpdateListOfSchedules(unassignScheduleIds);
                            // Unassignments are sent before the scheduler is re-initialized and
                            // before the assignment update.
                            updateError = updateResult.ReturnResult != ServiceReturnResult.Success;
                        }
                        catch (Exception ex)
                        {
                            updateError = true;
                        }
                        #endregion

                        #region Reinitialize Scheduler Service
                        // This call sits outside any try inside the callback, so if it throws, the
                        // assignment step does not run and the exception leaves the callback.
                        serviceProxy.InitializeSchedulerService();
                        #endregion

                        #region Try to update schedule assignments
                        try
                        {
                            // Update all existing schedules
                            ServiceReturn assignmentResult = serviceProxy.UpdateScheduleAssignment(schedules);
                            // updateResult keeps the first failure. The assignment result replaces
                            // it only when the unassignment result is missing or succeeded, so if
                            // unassignment failed and assignment succeeded, the earlier failure is
                            // the one reported.
                            if (updateResult == null || updateResult.ReturnResult == ServiceReturnResult.Success)
                            {
                                updateResult = assignmentResult;
                            }
                            // The OR keeps an error flag already set by the unassignment step.
                            updateError = updateError || assignmentResult.ReturnResult != ServiceReturnResult.Success;
                        }
                        catch (Exception ex)
                        {
                            updateError = true;
                        }
                        #endregion
                    },
                    null,
                    ServiceTimeoutType.Long,
                    attemptOptimize: false);

                // By this point all steps have run; a create error is reported ahead of an update
                // error.
                if (createError)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_151", createResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, logProvider, MethodBase.GetCurrentMethod().Name, createResult);
                }

                if (updateError)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_152", updateResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, logProvider, MethodBase.GetCurrentMethod().Name, updateResult);
                }

                // true.ToString() yields "True", which is the success payload.
                return ResponseMapper.MapSuccess(true.ToString());
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_153");
            }
        }

        /// <summary>
        /// Produces preview days for one calendar month, starting from its first day. A month
        /// outside 1 to 12 or an invalid year makes the DateTime constructor throw, which the catch
        /// turns into a failure response.
        /// </summary>
        public SimpleResponse GetPreviewDatesForSchedules(List<BackupScheduleItemBrief> backupScheduleItemBriefs, List<SummaryVirtualMachineBrief> vmFilter, int month, int year)
        {
            try
            {
                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(Utilities.GetSchedulePreviewDayBriefsForMonth(
                     backupScheduleItemBriefs,
                     vmFilter,
                     logProvider,
                     new DateTime(year, month, 1))
                 ));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_154");
            }
        }
        #endregion

        #region CMC

        /// <summary>
        /// Reloads the console instance list into the session and returns it as JSON.
        /// </summary>
        public SimpleResponse RetrieveAhbInstances()
        {
            try
            {
                // The session list is emptied first, so a failed or empty load leaves an empty
                // list rather than the previous one.
                Session.Instance.CmcInstances = new List<CmcInstanceBrief>();

                try
                {
                    // Load the instance file and get the instance details
                    List<MinifiedCmcInstanceBrief> minifiedCmcInstanceBriefs = this.fileProtector.UnprotectAndDeserialize<List<MinifiedCmcInstanceBrief>>(providerFactory.ProfileFolderProvider.ConsoleInstanceDetailsStoragePath);

                    if (minifiedCmcInstanceBriefs == null)
                    {
                        // A null result from the file yields a serialized empty string as the
                        // payload, with the session list left empty.
                        return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(string.Empty));
                    }

                    // Unwrap turns the minified stored briefs into full instance briefs.
                    Session.Instance.CmcInstances = CentralMonitoringConsoleMapper.Unwrap(minifiedCmcInstanceBriefs);

                    // Sorting by Label and then by server address gives a stable order for
                    // instances that share a label.
                    Session.Instance.CmcInstances = Session.Instance.CmcInstances.OrderBy(x => x.Label).ThenBy(x => x.ConnectionDetails.ServerAddress).ToList();
                }
                catch (Exception ex)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Error Loading CP Instances. Message: " + ex.Message);
                    // The rethrow sends the exception to the outer catch, so it is traced twice,
                    // once as a message and once in full, before the failure key is returned.
                    throw;
                }

                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(Session.Instance.CmcInstances));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_327");
            }
        }

        /// <summary>
        /// Tests the agent described by the given instance brief rather than the session's agent:
        /// the brief is unwrapped and then mapped to connection details.
        /// </summary>
        public SimpleResponse TestInstanceConnection(MinifiedCmcInstanceBrief minifiedCmcInstanceBrief)
        {
            try
            {
                Lannoto.Services.Agent.Proxy.AgentConnectionDetails connectionDetails = CentralMonitoringConsoleMapper.Map(CentralMonitoringConsoleMapper.Unwrap(minifiedCmcInstanceBrief));
                ServiceReturn agentResult = null;

                this.proxy.OpenConnection(
                    connectionDetails,
                    serviceProxy =>
                    {
                        agentResult = serviceProxy.TestConnection();
                    }
                );

                // agentResult was assigned inside the callback; any non-success result becomes a
                // failure response that carries that result.
                if (agentResult.ReturnResult != ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_328", agentResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, logProvider, MethodBase.GetCurrentMethod().Name, agentResult);
                }

                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(string.Empty));
            }
            catch (System.ServiceModel.Security.MessageSecurityException ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_303");
            }
            catch (System.Security.Authentication.AuthenticationException ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_304");
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_025");
            }
        }
        #endregion
    }
}
