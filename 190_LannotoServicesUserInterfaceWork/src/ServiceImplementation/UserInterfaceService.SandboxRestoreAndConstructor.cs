/*
 * Connects the user interface to the agent service for sandbox restore settings and drive
 * unmounting, and builds the service object. Each method opens a connection through the proxy
 * helper, using the connection details and session token held by the Session singleton. Inside the
 * delegate it captures the agent's ServiceReturn and out values, then turns them into a
 * SimpleResponse: MapSuccess with a JSON or text payload, or MapFail with a numbered error code.
 * Any exception is traced and answered with a second, generic error code. The constructor stores
 * the proxy and log provider that every method relies on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Overrides;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Newtonsoft.Json;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    public partial class UserInterfaceService : IUserInterfaceService, IUserInterfaceProduct, IUserInterfaceConnectivity, IUserInterfaceJobHandling, IUserInterfaceDashboard, IUserInterfaceHosts, IUserInterfaceVirtualMachineSummary, IUserInterfaceReporting, IUserInterfaceNotifications, IUserInterfaceBackupScheduling, IUserInterfaceSandboxRestore, IUserInterfaceBackupLocationPools, IUserInterfaceBackupLocations, IUserInterfaceBackupRetention, IUserInterfaceDriveExclusion, IUserInterfaceFileExplorer, IUserInterfaceMasterEncryptionKey, IUserInterfaceRestore, IUserInterfaceFileLevelRestore, IUserInterfaceInstantBoot, IUserInterfaceExchangeItemLevelRestore, IUserInterfaceNotificationSettings, IUserInterfaceOffsiteCopySettings, IUserInterfaceStartFromScratch, IUserInterfaceFreeSpaceWizard, IUserInterfaceRdfShrink, IUserInterfaceLicensing, IUserInterfaceCentralMonitoringConsole, IUserInterfaceLiveChat, IUserInterfaceErrorReporting, IUserInterfaceAdvancedSettings, IUserInterfaceCloudManagementConsole, IUserInterfaceDataVerification, IUserInterfaceMaintenance, IUserInterfaceReplication, IUserInterfaceProxySettings, IUserInterfaceProfileMigration
    {
        /// <summary>
        /// Converts the brief drive list back into full mount statuses and asks the agent to
        /// unmount them in one call. Both success and a non-success result carry the serialized
        /// agent status as payload. Only the response kind differs: success, or code 469 shown as a
        /// warning.
        /// </summary>
        public SimpleResponse UnmountDrives(List<MountedDriveStatusBrief> mountedDriveStatusesBrief)
        {
            try
            {
                ServiceReturn unmountStatus = null;
                // Mapping happens before the connection opens, so a mapping exception reaches the
                // catch block without contacting the agent.
                var mountedDriveStatuses = VirtualDiskRestoreMapper.FromBrief(mountedDriveStatusesBrief);
                // The delegate writes into the captured local. If it never runs, the status stays
                // null and the dereference below throws, which the catch block turns into code
                // 467.
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate (IAgentService serviceProxy)
                {
                    unmountStatus = serviceProxy.UnmountDrives(Session.Instance.SessionToken, mountedDriveStatuses);
                    return;
                });
                if (unmountStatus.ReturnResult != ServiceReturnResult.SUCCESS)
                {
                    return (ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_469",
                        unmountStatus.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Warning,
                        JsonConvert.SerializeObject(unmountStatus),
                        this.logProvider,
                        MethodBase.GetCurrentMethod().Name,
                        unmountStatus));
                }
                return (ResponseMapper.MapSuccess(JsonConvert.SerializeObject(unmountStatus)));
            }
            catch (Exception ex)
            {
                // The exception is traced here, so MapFail gets no log provider, method name or
                // status. The payload is the JSON literal false.
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return (ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_467",
                    ServiceReturnResult.ERROR,
                    ErrorDisplayType.PageAlert, 
                    ErrorMessageSeverity.Error, 
                    JsonConvert.SerializeObject(false),
                    null, null, null));
            }
        }

        /// <summary>
        /// Fetches one sandbox restore setting by id, together with the machines subscribed to each
        /// setting, and maps them into a single brief. The dictionary created below is replaced by
        /// the out argument, so it only gives the variable a value before the call.
        /// </summary>
        public SimpleResponse GetSandboxRestoreSetting(string id)
        {
            try
            {
                SandboxRestoreSetting sandboxRestoreSetting = null;
                Dictionary<SandboxRestoreSetting, List<VirtualMachineBase>> subscriptions = new Dictionary<SandboxRestoreSetting, List<VirtualMachineBase>>();
                SandboxRestoreSettingBrief returnValue = null;
                ServiceReturn schedulesResult = null;
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate (IAgentService serviceProxy)
                {
                    schedulesResult = serviceProxy.GetSandboxRestoreSetting(Session.Instance.SessionToken, id, out sandboxRestoreSetting, out subscriptions);
                    return;
                });
                // Mapping runs only on success. On failure returnValue stays null, but it is never
                // serialized because the next check returns code 155 with an empty payload.
                if (schedulesResult.ReturnResult == ServiceReturnResult.SUCCESS)
                {
                    returnValue = SandboxRestoreSettingMapper.Map(sandboxRestoreSetting, subscriptions, this.logProvider);
                }
                if (schedulesResult.ReturnResult != ServiceReturnResult.SUCCESS)
                {
                    return (ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_155", 
                        schedulesResult.ReturnResult, 
                        ErrorDisplayType.PageAlert, 
                        ErrorMessageSeverity.Error, 
                        string.Empty, 
                        this.logProvider, 
                        MethodBase.GetCurrentMethod().Name, 
                        schedulesResult));
                }
                return (ResponseMapper.MapSuccess(JsonConvert.SerializeObject(returnValue)));
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return (ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_156", 
                    ServiceReturnResult.ERROR, 
                    ErrorDisplayType.PageAlert, 
                    ErrorMessageSeverity.Error, 
                    string.Empty, 
                    null, null, null));
            }
        }

        /// <summary>
        /// Lists all sandbox restore settings and maps each one against the shared subscription
        /// dictionary, then orders the briefs by finalIndex before serializing. As in the
        /// single-item read, the initial list and dictionary are overwritten by the out arguments.
        /// </summary>
        public SimpleResponse GetSandboxRestoreSettings()
        {
            try
            {
                List<SandboxRestoreSetting> sandboxRestoreSettings = new List<SandboxRestoreSetting>();
                Dictionary<SandboxRestoreSetting, List<VirtualMachineBase>> subscriptions = new Dictionary<SandboxRestoreSetting, List<VirtualMachineBase>>();
                List<SandboxRestoreSettingBrief> returnValue = new List<SandboxRestoreSettingBrief>();

                ServiceReturn sandboxRestoreSettingsResult = null;
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate (IAgentService serviceProxy)
                {
                    sandboxRestoreSettingsResult = serviceProxy.GetSandboxRestoreSettings(Session.Instance.SessionToken, out sandboxRestoreSettings, out subscriptions);
                    return;
                });
                if (sandboxRestoreSettingsResult.ReturnResult == ServiceReturnResult.SUCCESS)
                {
                    returnValue.AddRange(sandboxRestoreSettings.Select(sandboxRestoreSetting => SandboxRestoreSettingMapper.Map(sandboxRestoreSetting, subscriptions, this.logProvider)));
                }
                // Sorting runs even on failure, when the list is empty. OrderBy is stable, so
                // briefs with equal finalIndex keep the agent's order. Example: indexes 2, 0, 2
                // come back as 0, 2, 2, with the two 2s in their original order.
                returnValue = returnValue.OrderBy(brief => brief.finalIndex).ToList();
                if (sandboxRestoreSettingsResult.ReturnResult != ServiceReturnResult.SUCCESS)
                {
                    return (ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_157", 
                        sandboxRestoreSettingsResult.ReturnResult, 
                        ErrorDisplayType.PageAlert, 
                        ErrorMessageSeverity.Error,
                        string.Empty,
                        this.logProvider, 
                        MethodBase.GetCurrentMethod().Name, 
                        sandboxRestoreSettingsResult));
                }
                return (ResponseMapper.MapSuccess(JsonConvert.SerializeObject(returnValue)));
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return (ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_158", 
                    ServiceReturnResult.ERROR, 
                    ErrorDisplayType.PageAlert, 
                    ErrorMessageSeverity.Error, 
                    string.Empty, null, null, null));
            }
        }

        /// <summary>
        /// Creates one setting. The agent first checks the friendly name, also receiving the
        /// brief's Id, and only a successful check leads to the upsert in the same connection. The
        /// upsert reports the new setting ids, the matching backup schedule ids, and an existing
        /// schedule id when one clashes.
        /// </summary>
        public SimpleResponse CreateSandboxRestoreSetting(SandboxRestoreSettingBrief sandboxRestoreSettingBrief)
        {
            try
            {
                ExistsResult existsResult = null;
                ServiceReturn result = null;
                string existingScheduleId = string.Empty;
                List<string> sandboxRestoreSettingsId = new List<string>();
                List<string> backupScheduleIds = new List<string>();
                // The brief is converted to the agent's full type and wrapped in a list because
                // the upsert call takes many settings at once.
                List<SandboxRestoreSetting> mappedSanboxRestoreSettings = new List<SandboxRestoreSetting>() { SandboxRestoreSettingMapper.Map(sandboxRestoreSettingBrief) };
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate (IAgentService serviceProxy)
                {
                    existsResult = serviceProxy.SandboxRestoreSettingFriendlyNameFound(Session.Instance.SessionToken, sandboxRestoreSettingBrief.FriendlyName, sandboxRestoreSettingBrief.Id);
                    if (existsResult.ReturnResult == ServiceReturnResult.SUCCESS)
                    {
                        result = serviceProxy.ConfigUpsertSandboxRestoreSettings(Session.Instance.SessionToken, mappedSanboxRestoreSettings, out sandboxRestoreSettingsId, out backupScheduleIds, out existingScheduleId);
                    }
                });
                // When the name check fails, result is still null, so the reported code falls back
                // to the check's own result. When the upsert fails, its result is used instead.
                if (existsResult.ReturnResult != ServiceReturnResult.SUCCESS || (result != null && result.ReturnResult != ServiceReturnResult.SUCCESS))
                {
                    return (ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_159",
                        result != null ? result.ReturnResult : existsResult.ReturnResult, 
                        ErrorDisplayType.PageAlert, 
                        ErrorMessageSeverity.Error, 
                        string.Empty, 
                        this.logProvider, 
                        MethodBase.GetCurrentMethod().Name, 
                        result));
                }
                // A non-empty existingScheduleId means the agent found a clashing schedule. The id
                // itself is returned as the payload of code 160.
                if (!string.IsNullOrEmpty(existingScheduleId))
                {
                    return (ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_160", 
                        ServiceReturnResult.ERROR, 
                        ErrorDisplayType.PageAlert, 
                        ErrorMessageSeverity.Error, 
                        existingScheduleId, 
                        this.logProvider, 
                        MethodBase.GetCurrentMethod().Name, 
                        result));
                }
                // Ids are paired with the mapped settings by position, and backupScheduleIds is
                // read at the same index. The pairing holds only when the agent returns both lists
                // in the order the settings were sent. With one setting sent, index 0 sets both
                // the setting ID and its BackupSchedule ID.
                for (int i = 0; i < sandboxRestoreSettingsId.Count(); i++)
                {
                    mappedSanboxRestoreSettings.ElementAt(i).ID = sandboxRestoreSettingsId.ElementAt(i);
                    mappedSanboxRestoreSettings.ElementAt(i).BackupSchedule.ID = backupScheduleIds.ElementAt(i);
                }
                // The stored setting is mapped back to a brief with no subscription dictionary, so
                // the response carries the ids assigned above rather than the caller's input.
                return (ResponseMapper.MapSuccess(JsonConvert.SerializeObject(SandboxRestoreSettingMapper.Map(mappedSanboxRestoreSettings.First(), null, this.logProvider))));
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return (ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_161", 
                    ServiceReturnResult.ERROR,
                    ErrorDisplayType.PageAlert, 
                    ErrorMessageSeverity.Error, 
                    string.Empty, null, null, null));
            }
        }

        /// <summary>
        /// Updates one setting after the same friendly-name check used on create. The update runs
        /// in the same connection and reports, through out values, whether the setting was updated
        /// and the id of any setting it clashes with. On success the caller's own brief is echoed
        /// back, not a re-read copy.
        /// </summary>
        public SimpleResponse UpdateSandboxRestoreSetting(SandboxRestoreSettingBrief sandboxRestoreSettingBrief)
        {
            try
            {
                ExistsResult existsResult = null;
                ServiceReturn result = null;
                string existingsandboxRestoreSettingId = string.Empty;
                bool updatedSandboxRestoreSetting = false;
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate (IAgentService serviceProxy)
                {
                    existsResult = serviceProxy.SandboxRestoreSettingFriendlyNameFound(Session.Instance.SessionToken, sandboxRestoreSettingBrief.FriendlyName, sandboxRestoreSettingBrief.Id);
                    if (existsResult.ReturnResult == ServiceReturnResult.SUCCESS)
                    {
                        result = serviceProxy.UpdateSandboxRestoreSetting(Session.Instance.SessionToken, Lannoto.Services.UserInterface.Worker.Mappers.SandboxRestoreSettingMapper.Map(sandboxRestoreSettingBrief), out updatedSandboxRestoreSetting, out existingsandboxRestoreSettingId);
                    }
                });
                // The || short-circuits, so result is read only when the name check passed. A
                // failure becomes code 162 only when updatedSandboxRestoreSetting is false. If the
                // agent marks the setting as updated despite a non-success result, the method goes
                // on to the clash check.
                if (existsResult.ReturnResult != ServiceReturnResult.SUCCESS || result.ReturnResult != ServiceReturnResult.SUCCESS)
                {
                    if (!updatedSandboxRestoreSetting)
                    {
                        return (ResponseMapper.MapFail(
                            "ALTERR_USERINTERFACESERVICE_162", 
                            result != null ? result.ReturnResult : existsResult.ReturnResult, 
                            ErrorDisplayType.PageAlert, 
                            ErrorMessageSeverity.Error, 
                            string.Empty, 
                            this.logProvider, 
                            MethodBase.GetCurrentMethod().Name, 
                            result));
                    }
                }
                // A returned id equal to the brief's own Id is the setting being edited, so it is
                // not treated as a clash. Any other non-empty id yields code 163 with that id as
                // payload. Example: editing A and getting back A succeeds, while getting back B
                // fails.
                if (!string.IsNullOrEmpty(existingsandboxRestoreSettingId) && existingsandboxRestoreSettingId != sandboxRestoreSettingBrief.Id)
                {
                    return (ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_163", 
                        ServiceReturnResult.ERROR,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error,
                        existingsandboxRestoreSettingId, 
                        this.logProvider, 
                        MethodBase.GetCurrentMethod().Name, 
                        result));
                }
                return (ResponseMapper.MapSuccess(JsonConvert.SerializeObject(sandboxRestoreSettingBrief)));
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return (ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_164",
                    ServiceReturnResult.ERROR,
                    ErrorDisplayType.PageAlert, 
                    ErrorMessageSeverity.Error,
                    string.Empty, null, null, null));
            }
        }

        /// <summary>
        /// Deletes the setting described by the brief after mapping it to the full type. The
        /// agent's deleted flag is returned as bool.ToString text, True or False, not as a JSON
        /// value.
        /// </summary>
        public SimpleResponse DeleteSandboxRestoreSetting(SandboxRestoreSettingBrief sandboxRestoreSettingBrief)
        {
            try
            {
                ServiceReturn result = null;
                bool deletedSandboxRestoreSettings = false;
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate (IAgentService serviceProxy)
                {
                    result = serviceProxy.DeleteSandboxRestoreSetting(Session.Instance.SessionToken, Lannoto.Services.UserInterface.Worker.Mappers.SandboxRestoreSettingMapper.Map(sandboxRestoreSettingBrief), out deletedSandboxRestoreSettings);
                });
                // A null result, left when the delegate never ran, throws here and ends in code
                // 166.
                if (result.ReturnResult != ServiceReturnResult.SUCCESS)
                {
                    return (ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_165", 
                        result.ReturnResult, 
                        ErrorDisplayType.PageAlert, 
                        ErrorMessageSeverity.Error, 
                        string.Empty, 
                        this.logProvider, 
                        MethodBase.GetCurrentMethod().Name, 
                        result));
                }
                return (ResponseMapper.MapSuccess(deletedSandboxRestoreSettings.ToString()));
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return (ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_166", 
                    ServiceReturnResult.ERROR,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error,
                    string.Empty, null, null, null));
            }
        }

        /// <summary>
        /// Applies a batch of edits in one agent call. Briefs marked for deletion are mapped and
        /// sent for removal, and the rest supply virtual machine assignment changes grouped by
        /// backup schedule id.
        /// </summary>
        public SimpleResponse UpsertSandboxRestoreSettings(List<SandboxRestoreSettingBrief> sandboxRestoreSettingBriefs)
        {
            try
            {
                // Briefs marked for deletion are split off first and add no assignment changes,
                // whatever their machines' items say.
                List<SandboxRestoreSetting> deletedSandboxRestoreSettings = sandboxRestoreSettingBriefs.Where(brief => brief.MarkedForDeletion).Select(Mappers.SandboxRestoreSettingMapper.Map).ToList();
                List<SandboxRestoreSettingBrief> upsertedBriefs = sandboxRestoreSettingBriefs.Where(brief => !brief.MarkedForDeletion).ToList();

                // Both maps are keyed by BackupScheduleId, and every remaining brief gets an entry
                // in each, even with no changes, so the agent receives empty lists for untouched
                // schedules. Briefs that share a BackupScheduleId add into the same lists.
                Dictionary<string, List<string>> assign = new Dictionary<string, List<string>>();
                Dictionary<string, List<string>> unassign = new Dictionary<string, List<string>>();
                foreach (SandboxRestoreSettingBrief sandboxRestoreSettingBrief in upsertedBriefs)
                {
                    // A null BackupScheduleId makes ContainsKey throw ArgumentNullException, which
                    // ends in code 168.
                    if (!assign.ContainsKey(sandboxRestoreSettingBrief.BackupScheduleId))
                    {
                        assign.Add(sandboxRestoreSettingBrief.BackupScheduleId, new List<string>());
                    }
                    if (!unassign.ContainsKey(sandboxRestoreSettingBrief.BackupScheduleId))
                    {
                        unassign.Add(sandboxRestoreSettingBrief.BackupScheduleId, new List<string>());
                    }
                    foreach (SummaryVirtualMachineBrief virtualMachine in sandboxRestoreSettingBrief.VirtualMachines)
                    {
                        foreach (SummaryVirtualMachineBriefScheduleItem schedules in virtualMachine.SandboxRestoreSettings)
                        {
                            // Only items flagged Changed are sent, and Assigned decides which map
                            // receives the machine id. Example: for schedule S1, vm1 with a
                            // changed assigned item and vm2 with a changed unassigned item give
                            // assign {S1: [vm1]} and unassign {S1: [vm2]}. The id is added once
                            // per changed item, so a machine with two changed items appears twice.
                            if (schedules.Changed)
                            {
                                if (schedules.Assigned)
                                {
                                    assign[sandboxRestoreSettingBrief.BackupScheduleId].Add(virtualMachine.VirtualMachineId);
                                }
                                else
                                {
                                    unassign[sandboxRestoreSettingBrief.BackupScheduleId].Add(virtualMachine.VirtualMachineId);
                                }
                            }
                        }
                    }
                }
                ServiceReturn updateResult = null;
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate (IAgentService serviceProxy)
                {
                    // Assignments, unassignments and deletions travel together in this single
                    // call, so the agent receives the whole batch at once.
                    updateResult = serviceProxy.ConfigUpsertVirtualMachinesSandboxRestoreSettings(Session.Instance.SessionToken, assign, unassign, deletedSandboxRestoreSettings);
                });

                if (updateResult.ReturnResult != ServiceReturnResult.SUCCESS)
                {
                    return (ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_167", 
                        updateResult.ReturnResult, 
                        ErrorDisplayType.PageAlert, 
                        ErrorMessageSeverity.Error, 
                        string.Empty, 
                        this.logProvider, 
                        MethodBase.GetCurrentMethod().Name, 
                        updateResult));
                }
                // Success carries no data beyond the text True.
                return (ResponseMapper.MapSuccess(true.ToString()));
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return (ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_168", 
                    ServiceReturnResult.ERROR,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error,
                    string.Empty, null, null, null));
            }
        }

        /// <summary>
        /// Checks each of the six dependencies for null in parameter order, throwing
        /// ArgumentNullException that names the first null one. It then stores them, wires the
        /// error-report upload events and enforces remote certificate validation.
        /// </summary>
        public UserInterfaceService(ILogProvider logProvider, IProxyHelper<IAgentService> agentProxyHelper, IUiProviderFactory providerFactory, IFileProtector fileProtector, IOverrideProvider overrideProvider, ICommunicationSecurityProvider communicationSecurityProvider)
        {
            if (logProvider == null)
            {
                throw new ArgumentNullException(nameof(logProvider));
            }
            if (agentProxyHelper == null)
            {
                throw new ArgumentNullException(nameof(agentProxyHelper));
            }
            else
            {
                // The log provider and proxy are stored as soon as both pass their checks. A later
                // null argument still throws, so no instance is produced.
                this.logProvider = logProvider;
                this.proxy = agentProxyHelper;
            }
            if (providerFactory == null)
            {
                throw new ArgumentNullException(nameof(providerFactory));
            }

            if (fileProtector == null)
            {
                throw new ArgumentNullException(nameof(fileProtector));
            }

            if (overrideProvider == null)
            {
                throw new ArgumentNullException(nameof(overrideProvider));
            }

            if (communicationSecurityProvider == null)
            {
                throw new ArgumentNullException(nameof(communicationSecurityProvider));
            }

            this.providerFactory = providerFactory;
            this.fileProtector = fileProtector;
            this.overrideProvider = overrideProvider;

            // These subscriptions go through the providerFactory field, so they must follow its
            // assignment. Afterwards the ErrorReportProvider's handlers hold references to this
            // service. TransferCompletedHandler is a member of this service routed to
            // ErrorReportTransferCompleted.
            this.providerFactory.ErrorReportProvider.UploadProgressHandler += this.ErrorReportUploadProgress;
            this.providerFactory.ErrorReportProvider.UploadCompletedHandler += this.ErrorReportUploadCompleted;
            this.TransferCompletedHandler += this.ErrorReportTransferCompleted;

            this.communicationSecurityProvider = communicationSecurityProvider;
            // Called last, after all fields are assigned; if it throws, construction fails.
            this.communicationSecurityProvider.EnforceRemoteCertificateValidation();
        }
    }
}
