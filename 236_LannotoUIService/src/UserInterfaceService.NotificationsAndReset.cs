/*
 * These methods pass notification-settings and reset requests from the UI service to the agent
 * service. Each call goes through proxy.OpenConnection with Session.Instance.SessionToken. The
 * delegate stores the agent's return value in a local, and the method checks it after
 * OpenConnection returns. The outcome becomes a SimpleResponse built by ResponseMapper. Every
 * method catches exceptions, traces them, and returns a generic failure whose error code differs
 * from the code used when the agent rejects the call. StartFromScratch uses up entries from the
 * session's reset-job collections. The two reset-flag methods filter the agent's reset flags
 * against VM settings and return them as JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Agent.Interface;
using Lannoto.Agent.Proxy;
using Lannoto.Agent.Interface.Data;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Reset;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Logging;
using Lannoto.UI.Service.Helpers;
using Lannoto.UI.Service.Interface;
using Lannoto.UI.Service.Interface.Dto;
using Lannoto.UI.Service.Mappers;

using Log = Lannoto.Base.Logging.Log;
using Lannoto.Contracts.Data.Jobs;

using System.Reflection;
namespace Lannoto.UI.Service
{
    public partial class UserInterfaceService : IUserInterfaceService

    {
        #region Notification Settings

        /// <summary>
        /// Sends the email and event-log settings to the agent in one create call. On success,
        /// returns the two new setting ids serialized as a single key/value pair.
        /// </summary>
        public SimpleResponse CreateNotificationSettings(NotificationSettingsBrief emailNotificationSettingsBrief,
            NotificationSettingsBrief eventLogNotificationSettingsBrief)
            {
            try
                {
                // Puts both briefs into one anonymous object, so the delegate reads them through a
                // single captured local.
                var id = new 
                    {
                    emailNotificationSettingsBrief,
                    eventLogNotificationSettingsBrief
                    };
                // Both ids stay null unless the agent call runs and sets them through its out
                // parameters.
                string emailNotificationSettingId = null;
                string eventLogNotificationSettingId = null;
                // Stays null if the delegate never runs. The ReturnResult check below would then
                // throw, and the catch block would return the 271 failure.
                AgentServiceReturn result = null;
                proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    delegate(IAgentService serviceProxy)
                        {
                        result = serviceProxy.ConfigCreateVssNotificationSettings(Session.Instance.SessionToken,
                            new NotificationSettingsMapper().Map(id.emailNotificationSettingsBrief),
                            new NotificationSettingsMapper().Map(id.eventLogNotificationSettingsBrief),
                            out emailNotificationSettingId,
                            out eventLogNotificationSettingId);
                        }
                    );
                // In the success payload, Key is the email setting id and Value is the event-log
                // setting id. Callers must read them in that order. A rejection passes the agent's
                // own ReturnResult and the full result object to MapFail for logging.
                return result.ReturnResult == AgentServiceReturnResult.Success
                    ? ResponseMapper.MapSuccess(new JsonSerializer().Serialize(
                        new KeyValuePair<string, string>(emailNotificationSettingId, eventLogNotificationSettingId)))
                    : ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_270", result.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error, "",
                        logProvider,
                        MethodBase.GetCurrentMethod().Name, result);

                }
            catch (Exception ex)
                {
                // Code 271 marks an exception. Code 270 above marks a rejection by the agent, so
                // the two cases stay distinguishable.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);

                return
                    ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_271", AgentServiceReturnResult.Failure,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error);
                }
            }

        /// <summary>
        /// Same flow as the create call, but the agent reports only one out flag, not new ids.
        /// </summary>
        public SimpleResponse UpdateNotificationSettings(NotificationSettingsBrief emailNotificationSettingsBrief, NotificationSettingsBrief eventLogNotificationSettingsBrief)
            {
            try
                {
                var id = new {
                    emailNotificationSettingsBrief,
                    eventLogNotificationSettingsBrief
                };

                AgentServiceReturn result = null;
                bool updatedNotificationSetting = false;
                    // The delegate is the only place that sets result and
                    // updatedNotificationSetting. Both are read only after OpenConnection returns.
                    proxy.OpenConnection(
                       Session.Instance.AgentServiceConnectionDetails,
                       delegate(IAgentService serviceProxy)
                           {
                           result = serviceProxy.ConfigUpdateVssNotificationSettings(Session.Instance.SessionToken,
                               new NotificationSettingsMapper().Map(id.emailNotificationSettingsBrief),
                               new NotificationSettingsMapper().Map(id.eventLogNotificationSettingsBrief),
                               out updatedNotificationSetting);
                           }
                       );
                
                    // Success returns the flag as "True" or "False" text, so a successful call can
                    // still report that nothing was updated.
                    return result.ReturnResult == AgentServiceReturnResult.Success
                        ? ResponseMapper.MapSuccess(updatedNotificationSetting.ToString())
                        : ResponseMapper.MapFail(
                            "ALTERR_USERINTERFACESERVICE_272", result.ReturnResult,
                            ErrorDisplayType.PageAlert,
                            ErrorMessageSeverity.Error, "",
                            logProvider,
                            MethodBase.GetCurrentMethod().Name, result);

                }
            catch (Exception ex)
                {
                // Any exception from mapping, connecting or reading result ends here with code
                // 273.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);

                return
                    ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_273", AgentServiceReturnResult.Failure,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error);
                }
            }

        /// <summary>
        /// Asks the agent to send a test message using the given settings, which need not be saved
        /// yet. Success needs both a Success return and a true out flag.
        /// </summary>
        public SimpleResponse SendTestEmail(NotificationSettingsBrief notificationSettingsBrief)
            {
            try
                {
                AgentServiceReturn result = null;
                bool success = false;
                proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    delegate(IAgentService serviceProxy)
                        {
                        result = serviceProxy.NotificationActionSendEmailTestMessage(
                            Session.Instance.SessionToken,
                            new NotificationSettingsMapper().Map(notificationSettingsBrief),
                            out success);
                        },
                    timeout: AgentServiceClientManager.AgentServiceTimeoutType.Long);

                // Checks two conditions: the agent call itself, and whether the message actually
                // went out.
                if (result.ReturnResult != AgentServiceReturnResult.Success || !success)
                    {
                    return
                        ResponseMapper.MapFail(
                            "ALTERR_USERINTERFACESERVICE_274",
                            result.ReturnResult == AgentServiceReturnResult.Success ? AgentServiceReturnResult.Failure : result.ReturnResult, 
                                ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error,
                            string.Format("Details: {0}", result.ReturnResult.ToString()), logProvider,
                            MethodBase.GetCurrentMethod().Name, result);
                    }

                // Reaching this line means success is true, so the payload is always "True".
                return ResponseMapper.MapSuccess(success.ToString());
                }
            catch (Exception ex)
                {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);

                return
                    ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_275", AgentServiceReturnResult.Failure,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error);
                }
            }

        /// <summary>
        /// Tells the agent to reload its notification configuration. It sends no settings, only the
        /// session token.
        /// </summary>
        public SimpleResponse ReloadNotificationSettings()
            {
            try
                {
                bool success = false;
                AgentServiceReturn result = null;
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                        result = serviceProxy.NotificationActionRefreshConfig(Session.Instance.SessionToken,
                            out success)
                    );

                // Both the return value and the out flag must be true. Here ReturnResult goes to
                // MapFail unchanged, so a call that returned Success with success=false is
                // reported with Success as its result.
                return result.ReturnResult == AgentServiceReturnResult.Success && success
                    ? ResponseMapper.MapSuccess(success.ToString())
                    : ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_276", result.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error, $"Details: {result.ReturnResult}",
                        logProvider,
                        MethodBase.GetCurrentMethod().Name, result);
                }
            catch (Exception ex)
                {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);

                return
                    ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_277", AgentServiceReturnResult.Failure,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error);
                }
            }

        #endregion

        #region Reset
        /// <summary>
        /// Takes the reset choices the user confirmed. For each one it gathers the matching job
        /// kept in session, saves all the reset parameters in one upsert, and then schedules the
        /// jobs as one new job group.
        /// </summary>
        public SimpleResponse StartFromScratch(List<ResetParametersBrief> resetParametersBriefs)
            {
            try
                {
                // Holds the list of parameters to upsert and a new job group. The group has a
                // fresh GUID id, an empty job list and no last process attempt.
                var id = new {
                    resetParameterList = new List<ResetParameters>(),
                    jobGroup = new Contracts.Data.Jobs.JobGroup
                    {
                        ID = Guid.NewGuid().ToString(),
                        JobList = new List<Job>(),
                        LastProcessAttempt = null
                    }
                };

                // Briefs with no job in session add nothing, so the list can end up shorter than
                // the input.
                foreach (var brief in resetParametersBriefs)
                    {
                    var parameterBrief = brief;
                    // When no entry has this ResetId, SingleOrDefault returns a default pair whose
                    // Value is null. The brief is then skipped by the check below.
                    var job = Session.Instance.ResetParameterJobs.SingleOrDefault(kvp => kvp.Key == parameterBrief.ResetId);
                    // The retry job is optional. Its Value is null when the session holds no retry
                    // entry for this ResetId.
                    var retryJob = Session.Instance.ResetParameterRetryJobs.SingleOrDefault(kvp => kvp.Key == parameterBrief.ResetId);
                    if (job.Value != null)
                        {
                        //Clearing these object so that we dont attempt to upsert them with stack traces because they are not serializable
                        job.Value.OperationRetrospective = null;
                        job.Value.OperationParameters = null;
                        job.Value.PreloadedConfig = null;

                        // The mapper gets the brief, the stripped job and the retry job, which may
                        // be null.
                        id.resetParameterList.Add(new ResetParametersMapper().Map(parameterBrief, job.Value, retryJob.Value));
                        // Adds retryJob.Value, or job.Value when no retry job exists for this
                        // ResetId, so the job group carries no null entries.
                        id.jobGroup.JobList.Add(retryJob.Value ?? job.Value);
                        // Removes the used entries from session before any agent call. If the
                        // upsert or scheduling fails later, these entries are already gone and
                        // cannot be submitted again.
                        Session.Instance.ResetParameterJobs.Remove(job.Key);
                        if (retryJob.Value != null)
                            {
                            Session.Instance.ResetParameterRetryJobs.Remove(retryJob.Key);
                            }
                        }
                    }

                AgentServiceReturn configUpsertResult = null;
                AgentServiceReturn addJobGroupResult = null;

                // With no matching jobs, no agent call is made and the method still returns
                // success with an empty payload.
                if (id.resetParameterList.Count > 0)
                    {
                    proxy.OpenConnection(
                        Session.Instance.AgentServiceConnectionDetails,
                        delegate(IAgentService serviceProxy)
                            {
                            // Parameters are upserted first. The job group is scheduled only if
                            // this step succeeds, so scheduled jobs always have their reset
                            // parameters stored.
                            configUpsertResult = serviceProxy.ConfigUpsertResetParameters(Session.Instance.SessionToken,
                                id.resetParameterList);
                            }
                        );

                    if (configUpsertResult.ReturnResult != AgentServiceReturnResult.Success)
                        {
                        return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_278", configUpsertResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error, $"DETAILS: {configUpsertResult.ReturnResult}",
                        logProvider,
                        MethodBase.GetCurrentMethod().Name, configUpsertResult);
                        }

                    // Set by the agent when some requests inside the group failed, even though the
                    // call as a whole returned normally.
                    bool oneOrMoreRequestsFailed = false;
                    proxy.OpenConnection(
                       Session.Instance.AgentServiceConnectionDetails,
                       delegate(IAgentService serviceProxy)
                           {
                           addJobGroupResult = serviceProxy.ScheduleConfigureAddJobGroup(
                               Session.Instance.SessionToken,
                               id.jobGroup,
                               out oneOrMoreRequestsFailed);
                           }
                       );

                    // Fails on either condition. When only oneOrMoreRequestsFailed is true,
                    // MapFail receives a Success ReturnResult along with code 279.
                    if (addJobGroupResult.ReturnResult != AgentServiceReturnResult.Success || oneOrMoreRequestsFailed)
                        {
                        return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_279", addJobGroupResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error, string.Format("Details: {0}", addJobGroupResult.ReturnResult),
                        logProvider,
                        MethodBase.GetCurrentMethod().Name, addJobGroupResult);
                        }
                    return ResponseMapper.MapSuccess(string.Empty);
                    }
                return ResponseMapper.MapSuccess(string.Empty);
                }
            catch (Exception ex)
                {
                // Code 280 also covers failures from the session lookups and the mapper inside the
                // loop above.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);

                return
                    ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_280", AgentServiceReturnResult.Failure,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error);
                }
            }

        /// <summary>
        /// For each VM whose backup settings changed, returns the reset flags that still need the
        /// user's permission, as JSON briefs carrying that VM's host details.
        /// </summary>
        public SimpleResponse GetResetFlagsForChangeInSettings(List<BackupSettingsBrief> backupSettingsBriefs)
            {
            try
                {
                // Replaced by the agent's out parameter. The empty list only gives it a starting
                // value.
                IEnumerable<ResetFlag> resetFlagList = new List<ResetFlag>();

                List<ResetFlagBrief> resetFlagBriefs = new List<ResetFlagBrief>();
                AgentServiceReturn resetFlagsResult = null;
                proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                        resetFlagsResult = serviceProxy.ConfigGetResetFlags(Session.Instance.SessionToken, out resetFlagList)
                    );
                // On failure the loop is skipped, and the check at the end returns code 281.
                if (resetFlagsResult.ReturnResult == AgentServiceReturnResult.Success)
                    {
                    foreach (var settingsBrief in backupSettingsBriefs)
                        {
                        var brief = settingsBrief;
                        // Keeps only flags for the same cluster and VM system id, at the primary
                        // location, where permission is not yet granted and a backup has been
                        // taken. Example: a flag with ResetPermissionGranted true, or with
                        // BackupTaken false, is left out.
                        var resetFlags = resetFlagList.Where(x => x.ClusterId == brief.ClusterId &&
                                                                  x.VirtualMachineSystemId ==
                                                                  brief.VirtualMachineSystemId &&
                                                                  x.IsPrimaryLocation && !x.ResetPermissionGranted &&
                                                                  x.BackupTaken);
                        foreach (var item in resetFlags)
                            {
                            // Clears a FileSystemSettingsChange reason to None for the flag being
                            // returned. Other reasons pass through unchanged.
                            if (item.ResetRequiredReason == ResetBackupReason.FileSystemSettingsChange)
                                {
                                item.ResetRequiredReason = ResetBackupReason.None;
                                }

                            var flag = ResetFlagMapper.Map(item);
                            //clone vm data becuase the call to get the vm data strips out the host info which is needed to active the reset parameters scheme
                            flag.ClusterId = settingsBrief.ClusterId;
                            flag.HostId = settingsBrief.HostId;
                            flag.HostType = settingsBrief.HostType;
                            flag.HostDescription = settingsBrief.HostDescription;
                            flag.HostAddress = settingsBrief.HostAddress;
                            flag.VirtualMachineSystemId = settingsBrief.VirtualMachineSystemId;
                            flag.VirtualMachineId = settingsBrief.VirtualMachineId;
                            flag.VirtualMachineType = settingsBrief.VirtualMachineType;
                            flag.VirtualMachineName = settingsBrief.VirtualMachineName;
                            // One brief is added per matching flag, so a VM with two matching
                            // flags gives two entries. Empty input gives an empty serialized list.
                            resetFlagBriefs.Add(flag);
                            }
                        }
                    }

                // Re-checks the same result as above: a failed flag fetch returns code 281 instead
                // of the JSON list.
                return resetFlagsResult.ReturnResult == AgentServiceReturnResult.Success ?
                    ResponseMapper.MapSuccess(new JsonSerializer().Serialize(resetFlagBriefs))
                     : ResponseMapper.MapFail(
                       "ALTERR_USERINTERFACESERVICE_281", resetFlagsResult.ReturnResult,
                       ErrorDisplayType.PageAlert,
                       ErrorMessageSeverity.Error, $"DETAILS: {resetFlagsResult.ReturnResult}",
                       logProvider,
                       MethodBase.GetCurrentMethod().Name, resetFlagsResult);
                }
            catch (Exception ex)
                {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);

                return
                    ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_282", AgentServiceReturnResult.Failure,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error);
                }
            }

        /// <summary>
        /// Finds the reset flags affected by an encryption-key change. It first loads VM summaries,
        /// then filters the agent's reset flags per VM, using rules different from the
        /// settings-change version.
        /// </summary>
        public SimpleResponse GetResetFlagsForChangeInEncryptionKey()
            {
            try
                {
                IEnumerable<VirtualMachineSummary> virtualMachineSummaries = new List<VirtualMachineSummary>();

                List<BackupSettingsBrief> backupSettingsBriefs = new List<BackupSettingsBrief>();
                // Passes an empty selection list to the summary call. The method has no VM input
                // of its own.
                List<ClusterVmIdentifier> selectedVms = new List<ClusterVmIdentifier>();
                AgentServiceReturn vmResults = null;
                proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                        vmResults = serviceProxy.GetVirtualMachineSummary(Session.Instance.SessionToken, selectedVms, out virtualMachineSummaries)
                    );
                // If the VM summaries fail, the reset flags are never fetched and the method
                // returns code 284 below.
                if (vmResults.ReturnResult == AgentServiceReturnResult.Success)
                    {
                    // Turns each VM summary into a BackupSettingsBrief. These supply the cluster,
                    // VM and host fields that are copied onto the flags later.
                    backupSettingsBriefs.AddRange(virtualMachineSummaries.Select(VirtualMachineSummaryMapper.MapVmBackupSettings));

                    IEnumerable<ResetFlag> resetFlagList = new List<ResetFlag>();

                    List<ResetFlagBrief> resetFlagBriefs = new List<ResetFlagBrief>();
                    AgentServiceReturn resetFlagsResult = null;
                    proxy.OpenConnection(
                        Session.Instance.AgentServiceConnectionDetails,
                        serviceProxy =>
                            resetFlagsResult = serviceProxy.ConfigGetResetFlags(Session.Instance.SessionToken, out resetFlagList)
                        );
                    if (resetFlagsResult.ReturnResult == AgentServiceReturnResult.Success)
                        {
                        foreach (var settingsBrief in backupSettingsBriefs)
                            {
                            var brief = settingsBrief;
                            // Unlike the settings-change filter, this one does not require the
                            // primary location. That test is applied separately below.
                            var resetFlags = resetFlagList.Where(x => x.ClusterId == brief.ClusterId &&
                                                                      x.VirtualMachineSystemId ==
                                                                      brief.VirtualMachineSystemId
                                                                      && !x.ResetPermissionGranted &&
                                                                      x.BackupTaken);
                            foreach (var item in resetFlags)
                                {
                                // Keeps a flag if it is for a non-primary location, or if the VM
                                // uses encryption. Example: a primary-location flag on a VM
                                // without encryption is dropped, while a secondary-location flag
                                // is kept either way.
                                if (!item.IsPrimaryLocation || settingsBrief.UseEncryption)
                                    {
                                    // Here FileSystemSettingsChange is reported as LocationChange,
                                    // not cleared to None as in the settings-change path.
                                    if (item.ResetRequiredReason == ResetBackupReason.FileSystemSettingsChange)
                                        {
                                        item.ResetRequiredReason = ResetBackupReason.LocationChange;
                                        }

                                    var flag = ResetFlagMapper.Map(item);
                                    //clone vm data becuase the call to get the vm data strips out the host info which is needed to active the reset parameters scheme
                                    flag.ClusterId = settingsBrief.ClusterId;
                                    flag.HostId = settingsBrief.HostId;
                                    flag.HostType = settingsBrief.HostType;
                                    flag.HostDescription = settingsBrief.HostDescription;
                                    flag.HostAddress = settingsBrief.HostAddress;
                                    flag.VirtualMachineSystemId = settingsBrief.VirtualMachineSystemId;
                                    flag.VirtualMachineId = settingsBrief.VirtualMachineId;
                                    flag.VirtualMachineType = settingsBrief.VirtualMachineType;
                                    flag.VirtualMachineName = settingsBrief.VirtualMachineName;
                                    // Each kept flag carries the host and VM fields of its own
                                    // settings brief, not those from the flag list.
                                    resetFlagBriefs.Add(flag);
                                    }
                                }
                            }
                        }

                    // Code 283 marks a failed flag fetch after the VM summaries loaded
                    // successfully.
                    return resetFlagsResult.ReturnResult == AgentServiceReturnResult.Success ?
                    ResponseMapper.MapSuccess(new JsonSerializer().Serialize(resetFlagBriefs))
                     : ResponseMapper.MapFail(
                       "ALTERR_USERINTERFACESERVICE_283", resetFlagsResult.ReturnResult,
                       ErrorDisplayType.PageAlert,
                       ErrorMessageSeverity.Error, $"DETAILS: {resetFlagsResult.ReturnResult}",
                       logProvider,
                       MethodBase.GetCurrentMethod().Name, resetFlagsResult);
                    }
                // Reached only when the VM summary call did not succeed. The agent's ReturnResult
                // goes into the details text.
                return
                    ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_284", vmResults.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error, string.Format("Details: {0}", vmResults.ReturnResult), logProvider,
                        MethodBase.GetCurrentMethod().Name, vmResults);
                }
            catch (Exception ex)
                {
                // Code 285 covers exceptions from either agent call and from the mapping steps.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);

                return
                    ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_285", AgentServiceReturnResult.Failure,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error);
                }
            }


        #endregion reset
        }
}
