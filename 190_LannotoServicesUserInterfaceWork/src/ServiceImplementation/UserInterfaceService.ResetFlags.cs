/*
 * Backs three user interface operations on reset flags and reset parameters. Each operation talks
 * to the agent service through proxy.OpenConnection, using the connection details and session
 * token held in Session.Instance. StartFromScratch takes jobs parked in the session's
 * ResetParameterJobs and ResetParameterRetryJobs collections, turns them into reset parameters,
 * upserts those to the agent and then re-adds the jobs, in that order. The two GetResetFlags
 * methods fetch the agent's reset flags, match them to virtual machines by VirtualMachineSystemId,
 * copy host and machine details onto each mapped brief and return the result as JSON. Every method
 * reports failure through ResponseMapper.MapFail with its own error code, and turns any thrown
 * exception into an InternalError response.
 */
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Proxy;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Reset;
using WelleRix.Contracts.Dto;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Reflection;
using System.ServiceModel;

using SimpleResponse = Lannoto.Services.UserInterface.Interface.Dto.SimpleResponse;
using ErrorDisplayType = Lannoto.Services.UserInterface.Worker.Helpers.ErrorDisplayType;
using ErrorMessageSeverity = Lannoto.Services.UserInterface.Worker.Helpers.ErrorMessageSeverity;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    public partial class UserInterfaceService : IUserInterfaceService,
                                        IUserInterfaceProduct,
		                                 IUserInterfaceConnectivity,
                                        IUserInterfaceJobHandling,
                                        IUserInterfaceDashboard,
                                        IUserInterfaceHosts,
                                        IUserInterfaceVirtualMachineSummary,
                                        IUserInterfaceReporting,
                                        IUserInterfaceNotifications,
                                        IUserInterfaceBackupScheduling,
                                        IUserInterfaceSandboxRestore,
                                        IUserInterfaceBackupLocationPools,
                                        IUserInterfaceBackupLocations,
                                        IUserInterfaceBackupRetention,
                                        IUserInterfaceDriveExclusion,
                                        IUserInterfaceFileExplorer,
                                        IUserInterfaceMasterEncryptionKey,
                                        IUserInterfaceRestore,
                                        IUserInterfaceFileLevelRestore,
                                        IUserInterfaceInstantBoot,
                                        IUserInterfaceExchangeItemLevelRestore,
                                        IUserInterfaceNotificationSettings,
                                        IUserInterfaceOffsiteCopySettings,
                                        IUserInterfaceStartFromScratch,
                                        IUserInterfaceFreeSpaceWizard,
                                        IUserInterfaceRdfShrink,
                                        IUserInterfaceLicensing,
                                        IUserInterfaceCentralMonitoringConsole,                                        
                                        IUserInterfaceLiveChat,
                                        IUserInterfaceErrorReporting,
                                        IUserInterfaceAdvancedSettings,
                                        IUserInterfaceCloudManagementConsole,
                                        IUserInterfaceDataVerification,
                                        IUserInterfaceMaintenance,
                                        IUserInterfaceReplication,
                                        IUserInterfaceProxySettings,
                                        IUserInterfaceProfileMigration
    {
        // Only briefs whose JobId has a parked reset job are used; the rest are skipped silently.
        // For each match it builds ResetParameters from the brief, that job and any retry job with
        // the same key, then removes both from the session. It then sends the parameters and the
        // jobs to the agent in two calls. If nothing matches, it returns success without
        // contacting the agent. Example: briefs for jobs 7 and 9, where only 7 is parked, give one
        // parameter set and one job.
        public SimpleResponse StartFromScratch(List<ResetParametersBrief> resetParametersBriefs)
        {
            try
            {
                // Both lists gain one entry per matched brief, so they stay the same length and in
                // the same order.
                List<ResetParameters> resetParameterList = new List<ResetParameters>();
                List<Job> jobList = new List<Job>();

                foreach (var parameterBrief in resetParametersBriefs)
                {
                    // SingleOrDefault over the key/value pairs returns a default pair, whose Value
                    // is null, when no entry has this JobId. The retry lookup is made whether or
                    // not a reset job exists.
                    var jobWithParametersDictionaryEntry = Session.Instance.ResetParameterJobs.SingleOrDefault(x => x.Key == parameterBrief.JobId);
                    var retryJobWithParametersDictionaryEntry = Session.Instance.ResetParameterRetryJobs.SingleOrDefault(x => x.Key == parameterBrief.JobId);

                    // Only a parked reset job lets a brief through; a retry job on its own, with
                    // no reset job, is neither used nor removed.
                    if (jobWithParametersDictionaryEntry.Value != null)
                    {
                        // These three properties are cleared on the parked job object before it
                        // goes to the mapper and possibly into jobList, so neither sees the old
                        // values.
                        jobWithParametersDictionaryEntry.Value.OperationRetrospective = null;
                        jobWithParametersDictionaryEntry.Value.OperationParameters = null;
                        jobWithParametersDictionaryEntry.Value.PreloadedConfig = null;

                        // The retry job's Value may be null here and is passed to the mapper as
                        // is.
                        resetParameterList.Add(new ResetParametersMapper().Map(parameterBrief, jobWithParametersDictionaryEntry.Value, retryJobWithParametersDictionaryEntry.Value));
                        // The retry job is added back, or the reset job when there is none, so
                        // jobList holds no null entries.
                        jobList.Add(retryJobWithParametersDictionaryEntry.Value ?? jobWithParametersDictionaryEntry.Value);
                        // Entries leave the session here, before either remote call, so a later
                        // call for the same JobId finds no parked job whatever the remote outcome.
                        Session.Instance.ResetParameterJobs.Remove(jobWithParametersDictionaryEntry.Key);

                        if (retryJobWithParametersDictionaryEntry.Value != null)
                        {
                            Session.Instance.ResetParameterRetryJobs.Remove(retryJobWithParametersDictionaryEntry.Key);
                        }
                    }
                }

                // Both results are assigned inside the proxy callbacks. If a callback does not
                // assign its result, reading ReturnResult below throws and the catch returns error
                // 280.
                ServiceReturn configUpsertResult = null;
                ServiceReturn addJobGroupResult = null;

                if (resetParameterList.Count > 0)
                {
                    // The upsert passes true as its third argument and must succeed before any job
                    // is re-added; on failure the method returns at once and the jobs are not
                    // sent.
                    proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                    {
                        configUpsertResult = serviceProxy.ConfigUpsertResetParameters(Session.Instance.SessionToken, resetParameterList, true);
                    }, null, ServiceTimeoutType.ShortRunning);

                    if (configUpsertResult.ReturnResult != ServiceReturnResult.Success)
                    {
                        return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_278",
                                                      configUpsertResult.ReturnResult,
                                                      ErrorDisplayType.PageAlert,
                                                      ErrorMessageSeverity.Error,
                                                      string.Empty,
                                                      logProvider,
                                                      MethodBase.GetCurrentMethod().Name, configUpsertResult);
                    }

                    // A second connection is opened for adding the jobs, so the upserted
                    // parameters may already be stored when this step fails.
                    proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                    {
                        // add the job back in...
                        addJobGroupResult = serviceProxy.AddJobList(Session.Instance.SessionToken, jobList);

                    }, null, ServiceTimeoutType.ShortRunning);

                    // Any result other than Success returns error 279 carrying the agent's
                    // ServiceReturn.
                    if (addJobGroupResult.ReturnResult != ServiceReturnResult.Success ||
                            addJobGroupResult.ReturnResult == ServiceReturnResult.DuplicateRecord) // NOTE: What follows is a temporary workaround for the more general issue: We don't use any granular error reporting in either the persistence, backup or UI/worker service what so ever. It would make sense, since we don't have a common exception management, at least to analyse the data CommitCheck provides us with: Return a 0xff in the bitmask, if we went more granular. For now, a ServiceReturnResult.DuplicateRecord will do
                    {
                        return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_279",
                                                      addJobGroupResult.ReturnResult,
                                                      ErrorDisplayType.PageAlert,
                                                      ErrorMessageSeverity.Error,
                                                      string.Empty,
                                                      logProvider,
                                                      MethodBase.GetCurrentMethod().Name, addJobGroupResult);
                    }

                    // Both branches return an empty success message, so the caller learns only the
                    // outcome and gets no data.
                    return ResponseMapper.MapSuccess(string.Empty);
                }
                else
                {
                    return ResponseMapper.MapSuccess(string.Empty);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the session lookups, the mapper or the proxy calls all end here.
                // They are reported as InternalError with code 280, without the ServiceReturn
                // details the other failures include.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_280",
                                              ServiceReturnResult.InternalError,
                                              ErrorDisplayType.PageAlert,
                                              ErrorMessageSeverity.Error,
                                              string.Empty);
            }
        }

        // Returns, as JSON, a pair whose Key is the mapped reset flags for the given machines and
        // whose Value is the subset of given briefs that have a running Check activity. Newtonsoft
        // writes the pair as an object with Key and Value properties.
        public SimpleResponse GetResetFlagsForChangeInSettings(List<BackupSettingsBrief> backupSettingsBriefs)
        {
            /*
                If the user settings are different than current virtual machine settings, get a list of reset flags
                for these virtual machines. This will generate warnings for the user that they running a full backup
                which will occur based on the settings they are changing
            */

            try
            {
                // resetFlagList is replaced by the out argument of GetResetFlags, so this initial
                // empty list is only kept if that call is never made.
                List<ResetFlag> resetFlagList = new List<ResetFlag>();
                List<ResetFlagBrief> resetFlagBriefList = new List<ResetFlagBrief>();
                List<BackupSettingsBrief> backupSettingsToUpdateList = new List<BackupSettingsBrief>();

                // Both results are set inside one callback on one connection. If either stays
                // null, reading its ReturnResult throws and the catch returns error 282.
                ServiceReturn resetFlagsResult = null;
                ServiceReturn activityResult = null;

                // get reset flags and activities
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (serviceProxy) =>
                {
                    resetFlagsResult = serviceProxy.GetResetFlags(Session.Instance.SessionToken, out resetFlagList);
                    activityResult = serviceProxy.GetActivities(Session.Instance.SessionToken, 1, true); //1 - get only running activities

                }, null, ServiceTimeoutType.ShortRunning);

                // A failed activity query is not reported; it just leaves the second list empty
                // while the flags are still returned.
                if (activityResult.ReturnResult == ServiceReturnResult.Success)
                {
                    // Only Check operations count; running activities of any other type never add
                    // a brief.
                    var activeCheckEventList = activityResult.ReturnData.Where(a => a.OperationType == OperationType.Check).ToList();

                    foreach (var progress in activeCheckEventList)
                    {
                        // A brief matches an activity only when both its store location display
                        // name equals the activity's VMName and its system id is the same. The
                        // first such brief is taken.
                        var brief = backupSettingsBriefs.FirstOrDefault(x => x.VmStoreLocationDisplayName == progress.VMName &&
                                                                                x.VirtualMachineSystemId == progress.VirtualMachineSystemId);

                        // Several running checks for one machine resolve to the same brief, and
                        // this test keeps it in the list once. Example: two check activities for
                        // one machine give one entry.
                        if (brief != null && !backupSettingsToUpdateList.Any(x => x == brief))
                        {
                            backupSettingsToUpdateList.Add(brief);
                        }
                    }
                }

                // Flags are collected per brief, so a brief with no flags adds nothing. If two
                // briefs share a VirtualMachineSystemId, that machine's flags appear once for each
                // brief.
                if (resetFlagsResult.ReturnResult == ServiceReturnResult.Success)
                {
                    foreach (var brief in backupSettingsBriefs)
                    {
                        var resetFlags = resetFlagList.Where(x => x.VirtualMachineSystemId == brief.VirtualMachineSystemId).ToList();
                        foreach (var resetFlag in resetFlags)
                        {
                            /*
                                ArgumentOutOfRange error was being thrown due to the ResetFlagMapper.Map method not defining behaviour
                                for the secondary store location in Check RDF (Also defined simplied behaviour for Instant Boot and Restore)
                                If IsPrimaryLocation is false, then StoreId will be of type StoreLocationName.XStoreLocationName and not StoreLocationName.ProductionStoreName 
                                which is the default store location enum. This has been implemented and has been tested for regressions. In the event Recovery Checkpoints
                                fail, please check the ResetFlagMapper.Map command to confirm functionality.
                            */
                            ResetFlagBrief resetFlagBrief = ResetFlagMapper.Map(resetFlag, brief);
                            // The mapper here also receives the brief, unlike the encryption key
                            // path. Cluster, host and machine fields are then assigned from the
                            // brief, so in the output they always carry the brief's values.
                            resetFlagBrief.ClusterId = brief.ClusterId;
                            resetFlagBrief.HostId = brief.HostId;
                            resetFlagBrief.HostType = brief.HostType;
                            resetFlagBrief.HostDescription = brief.HostDescription;
                            resetFlagBrief.HostAddress = brief.HostAddress;
                            resetFlagBrief.VirtualMachineSystemId = brief.VirtualMachineSystemId;
                            resetFlagBrief.VirtualMachineId = brief.VirtualMachineId;
                            resetFlagBrief.VirtualMachineType = brief.VirtualMachineType;
                            resetFlagBrief.VirtualMachineName = brief.VirtualMachineName;
                            resetFlagBriefList.Add(resetFlagBrief);
                        }
                    }
                }

                // The pair is built before the flags result is checked, but it only reaches the
                // caller on success.
                KeyValuePair<List<ResetFlagBrief>, List<BackupSettingsBrief>> body = new KeyValuePair<List<ResetFlagBrief>, List<BackupSettingsBrief>>(resetFlagBriefList, backupSettingsToUpdateList);

                // Only a failed flags query is an error here (code 281); a failed activity query
                // alone still returns success.
                if (resetFlagsResult.ReturnResult != ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_281",
                                                  resetFlagsResult.ReturnResult,
                                                  ErrorDisplayType.PageAlert,
                                                  ErrorMessageSeverity.Error,
                                                  string.Empty,
                                                  logProvider,
                                                  MethodBase.GetCurrentMethod().Name, resetFlagsResult);
                }
                else
                {
                    return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(body));
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_282", ServiceReturnResult.InternalError,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error,
                    string.Empty);
            }
        }

        // Lists every virtual machine and maps each to backup settings. It then returns, as JSON,
        // a list of reset flag briefs for those machines. Unlike the settings variant it takes no
        // input and returns only the flag list, not a pair.
        public SimpleResponse GetResetFlagsForChangeInEncryptionKey()
        {
            /*
                GetResetFlagsForChangeInEncryptionKey
                Gets the reset flags required for a full backup to occur on the system if the master encryption key is changed
                and backup settings were not enabled as encryption against the backup.
            */

            try
            {
                // virtualMachineSummaries and the resetFlagList below are replaced by out
                // arguments of the agent calls.
                List<VirtualMachineSummary> virtualMachineSummaries = new List<VirtualMachineSummary>();
                List<BackupSettingsBrief> backupSettingsToUpdateList = new List<BackupSettingsBrief>();
                List<ClusterVmIdentifier> selectedVms = new List<ClusterVmIdentifier>();
                ServiceReturn vmResults = null;

                // get all virtual machines in the system
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (serviceProxy) =>
                {
                    // The Basic result type is requested, and the summaries are used only through
                    // VirtualMachineSummaryMapper.MapVmBackupSettings.
                    vmResults = serviceProxy.GetVirtualMachineSummaries(Session.Instance.SessionToken, new VirtualMachineSummaryQuery() { VirtualMachineSummaryResultType = VirtualMachineSummaryResultType.Basic }, out virtualMachineSummaries);

                }, null, ServiceTimeoutType.ShortRunning);

                // A failed machine query skips the flag query entirely and returns error 284.
                if (vmResults.ReturnResult == ServiceReturnResult.Success)
                {
                    // One brief is created per summary, in summary order, and output flags are
                    // grouped in that same order.
                    backupSettingsToUpdateList.AddRange(virtualMachineSummaries.Select(VirtualMachineSummaryMapper.MapVmBackupSettings));
                    List<ResetFlag> resetFlagList = new List<ResetFlag>();
                    List<ResetFlagBrief> resetFlagBriefList = new List<ResetFlagBrief>();
                    ServiceReturn resetFlagsResult = null;

                    // for each virtual machine, find the reset flags
                    proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (serviceProxy) =>
                    {
                        // Flags are fetched on a second connection, after the machine list, for
                        // all machines at once, and are filtered per machine below.
                        resetFlagsResult = serviceProxy.GetResetFlags(Session.Instance.SessionToken, out resetFlagList);

                    }, null, ServiceTimeoutType.ShortRunning);

                    if (resetFlagsResult.ReturnResult == ServiceReturnResult.Success)
                    {
                        foreach (var brief in backupSettingsToUpdateList)
                        {
                            // Flags for non-primary locations are always kept; flags for the
                            // primary location are kept only when the machine's UseEncryption is
                            // true. Example: a machine with UseEncryption false and flags for its
                            // primary and one other location yields one brief, for the other
                            // location.
                            var resetFlags = resetFlagList.Where(x => x.VirtualMachineSystemId == brief.VirtualMachineSystemId).ToList();
                            // for each reset flag, ONLY if the primary location is set to encrypt, get the RF and present the user with the full backup message
                            foreach (var resetFlag in resetFlags.Where(x => x.IsPrimaryLocation == false || brief.UseEncryption == true))
                            {
                                // A kept flag with reason None is given
                                // SettingsChangesRequiringFreshBackup, so every returned brief
                                // states a reason. The change is made on the flag object itself
                                // before mapping.
                                if (resetFlag.ResetRequiredReason == ResetBackupReason.None)
                                {
                                    resetFlag.ResetRequiredReason = ResetBackupReason.SettingsChangesRequiringFreshBackup;
                                }

                                // The flag is mapped without the brief. The same cluster, host and
                                // machine fields as in the settings variant are then copied from
                                // the brief.
                                ResetFlagBrief resetFlagBrief = ResetFlagMapper.Map(resetFlag);
                                resetFlagBrief.ClusterId = brief.ClusterId;
                                resetFlagBrief.HostId = brief.HostId;
                                resetFlagBrief.HostType = brief.HostType;
                                resetFlagBrief.HostDescription = brief.HostDescription;
                                resetFlagBrief.HostAddress = brief.HostAddress;
                                resetFlagBrief.VirtualMachineSystemId = brief.VirtualMachineSystemId;
                                resetFlagBrief.VirtualMachineId = brief.VirtualMachineId;
                                resetFlagBrief.VirtualMachineType = brief.VirtualMachineType;
                                resetFlagBrief.VirtualMachineName = brief.VirtualMachineName;
                                resetFlagBriefList.Add(resetFlagBrief);
                            }
                        }
                    }

                    // Code 283 reports a failed flag query, carrying its ServiceReturn.
                    if (resetFlagsResult.ReturnResult != ServiceReturnResult.Success)
                    {
                        return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_283", resetFlagsResult.ReturnResult,
                                                      ErrorDisplayType.PageAlert,
                                                      ErrorMessageSeverity.Error,
                                                      string.Empty,
                                                      logProvider,
                                                      MethodBase.GetCurrentMethod().Name, resetFlagsResult);
                    }
                    else
                    {
                        // The JSON body is a plain array of flag briefs. It is empty when no
                        // machine has a kept flag.
                        return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(resetFlagBriefList));
                    }
                }
                else
                {
                    // This is the failure path for the machine query, and no flags were requested
                    // on it.
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_284", vmResults.ReturnResult,
                                                     ErrorDisplayType.PageAlert,
                                                     ErrorMessageSeverity.Error,
                                                     string.Empty,
                                                     logProvider,
                                                     MethodBase.GetCurrentMethod().Name, vmResults);
                }

            }
            catch (Exception ex)
            {
                // Unlike the other two methods, the exception is logged with this instance, the
                // method and the same code 285 that the response carries.
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "ALTERR_USERINTERFACESERVICE_285", ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_285", ServiceReturnResult.InternalError,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error,
                    string.Empty);
            }
        }
    }
}
