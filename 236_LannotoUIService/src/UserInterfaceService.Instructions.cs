/*
 * Exposes the instruction, job and host operations of the UI service by forwarding each request to
 * the agent service through proxy.OpenConnection, using the session token and connection details
 * held by Session.Instance. Each public method makes its agent calls inside the connection
 * callback and captures their AgentServiceReturn in local variables. After the connection closes,
 * it turns the outcome into a SimpleResponse through ResponseMapper, serialising payloads as JSON.
 * Agent failures map to numbered alert codes, and most methods also catch exceptions, trace them
 * through logProvider and return a separate OtherError code. Instruction sending splits its input
 * into batches of fifty, and each batch uses its own connection with a long-running timeout.
 */
namespace Lannoto.UI.Service
{
    #region

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using Contracts.Data.Audits;
    using Contracts.Data.Config;
    using Lannoto.UI.Service.Interface;
    using Agent.Interface;
    using Agent.Interface.Data;
    using Lannoto.UI.Service.Interface.Dto;
    using Base.Utilities.InterfaceModelConverters;
    using Contracts.Data.HostManagement;
    using Contracts.Data.Vmware;
    using Lannoto.Resources.Strings;
    using Contracts.Interfaces.Logging;
    using Contracts.Logging;
    using Lannoto.UI.Service.Helpers;
    using Lannoto.UI.Service.Mappers;
    using Agent.Proxy;
    using System.ServiceModel;
    using Base.Utilities.DataSerializers;

    #endregion

    public partial class UserInterfaceService : IUserInterfaceService
    {
        #region Interface

        #region Core

        /// <summary>
        ///     Abort an already running job.
        /// </summary>
        /// <param name="jobId">The id of the job to abort.</param>
        public SimpleResponse AbortJob(string jobId)
        {
            try
            {
                // Captured from the callback so the outcome can be mapped after OpenConnection
                // returns.
                AgentServiceReturn result = null;
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        result = serviceProxy.AbortJob(Session.Instance.SessionToken, jobId);
                    });

                // A non-success agent result maps to code 037, passing the job id as payload and
                // the agent return for logging; on success the job id itself is echoed back as the
                // payload.
                return result.ReturnResult != AgentServiceReturnResult.Success
                    ? ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_037", result.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, jobId, logProvider, MethodBase.GetCurrentMethod().Name,
                        result)
                    : ResponseMapper.MapSuccess(jobId);
            }
            catch (Exception exc)
            {
                // Any exception, including one raised while opening the connection, is traced here
                // and reported as OtherError under code 038 instead of being rethrown.
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, exc);

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_038", AgentServiceReturnResult.OtherError, ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error, jobId);
            }
        }

        /// <summary>
        /// Asks the agent for the backup-key state of each instruction's VM, writes Key and
        /// KeyStatus back onto the same InstructionBrief objects, and returns the whole list as
        /// JSON.
        /// </summary>
        public SimpleResponse VerifyInstructions(List<InstructionBrief> instructions)
        {
            try
            {
                // The integer protection level and descriptor type are cast straight to the agent
                // enums, so their numeric values must line up with VmBackupSettingsType and
                // VmDescriptorType.
                var clusterVmIdentifiers = instructions.Select(x => new ClusterVmIdentifier
                {
                    HostId = x.HostId,
                    Guid = x.Guid,
                    Name = x.Name,
                    BackupMasterHostId = x.BackupMasterHostId,
                    SettingsType = (VmBackupSettingsType)x.ProtectionLevelType,
                    DescriptorType = (VmDescriptorType)x.DescriptorType
                })
                .ToList();

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        VmConfigurationsWithBackupKeyIds vmConfigWithKeys;
                        var result = serviceProxy.LoadVmConfigurationsWithBackupKeyIds(Session.Instance.SessionToken, clusterVmIdentifiers,
                            out vmConfigWithKeys);

                        // On agent failure every instruction is marked Invalid and the method
                        // still returns success below, so the caller sees the failure only through
                        // each KeyStatus.
                        if (result.ReturnResult != AgentServiceReturnResult.Success)
                        {
                            foreach (var instruction in instructions)
                            {
                                instruction.KeyStatus = (InstructionBriefKeyStatus) BackupKeyVerificationResult.Invalid;
                            }

                            logProvider.LogAgentReturn(
                                    EventLogEntryType.Error, MethodBase.GetCurrentMethod().Name, result);
                            // Leaves only the callback; control continues after OpenConnection to
                            // the success mapping.
                            return;
                        }
                        
                        foreach (var instruction in instructions)
                        {
                            // Matching is by instruction Id against VmConfigurationId, and with
                            // duplicates the first entry wins. Example: an instruction with Id 7
                            // and no entry with VmConfigurationId 7 gets a null Key and KeyStatus
                            // Invalid.
                            var matchingVmConfigurationWithBackupKeyIds =
                                vmConfigWithKeys.BackupKeySubsetTable.FirstOrDefault(x => x.VmConfigurationId == instruction.Id);

                            instruction.Key = matchingVmConfigurationWithBackupKeyIds?.AggregatedBackupKey;
                            // The verification result is cast to InstructionBriefKeyStatus, so
                            // both enums must share numeric values.
                            instruction.KeyStatus =
                                (InstructionBriefKeyStatus) (matchingVmConfigurationWithBackupKeyIds?.BackupKeyVerificationResult ??
                                                             BackupKeyVerificationResult.Invalid);
                        }
                    });

                
                // Serialises the mutated list, so the response carries the inputs together with
                // the key fields filled in above.
                return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(instructions));
            }
            catch (Exception exc)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exc);

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_040", AgentServiceReturnResult.OtherError, ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Saves, populates and starts one backup job per instruction. Instructions are grouped
        /// into batches of fifty, and all instructions in a batch share one agent connection.
        /// </summary>
        public SimpleResponse SendInstructions(IEnumerable<InstructionBrief> instructions)
        {
            try
            {
                // Holds the most recent agent return across all batches, and the final response is
                // chosen from this value alone. With no instructions, no connection opens and the
                // outcome rests on this freshly created object.
                var result = new AgentServiceReturn();
                var hasErrors = false;
                bool oneOrMoreRequestsFailed = false;
                var allInstructions = instructions.ToList();

                // Batches are keyed from 1. Example: 120 instructions give batch 1 with 50, batch
                // 2 with 50 and batch 3 with 20, because the counter resets and the key advances
                // on the 51st and 101st items.
                var instructionsByBatch = new Dictionary<int, List<InstructionBrief>>();
                var currentBatchCount = 0;
                var currentBatch = 1;
                foreach (var instruction in allInstructions)
                {
                    // The check runs before adding, so a batch is closed only when a further
                    // instruction arrives, keeping every batch at fifty or fewer.
                    if (currentBatchCount == 50)
                    {
                        currentBatchCount = 0;
                        currentBatch++;
                    }

                    if (!instructionsByBatch.ContainsKey(currentBatch))
                    {
                        instructionsByBatch.Add(currentBatch, new List<InstructionBrief>());
                    }

                    instructionsByBatch[currentBatch].Add(instruction);
                    currentBatchCount++;
                }

                foreach (var batch in instructionsByBatch)
                {
                    // Each batch opens a separate connection with the long-running timeout type,
                    // and batches run one after another.
                    proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                        serviceProxy =>
                        {
                            foreach (var instructionDto in batch.Value)
                            {
                                // A fresh job id is created per instruction and passed to
                                // SaveInstruction inside the instruction and then to
                                // PopulateAgentJobAdv and StartAgentJob, tying all three calls to
                                // the same job.
                                var jobId = Guid.NewGuid().ToString(Constants.JobIdFormat);

                                var instruction = new Instruction
                                {
                                    Id = instructionDto.Id,
                                    HostId = instructionDto.HostId,
                                    InstructionType = (InstructionType)instructionDto.InstructionType,
                                    JobType = Contracts.Data.Jobs.JobType.Backup,
                                    JobId = jobId,
                                    FriendlyName = instructionDto.FriendlyName,
                                    IsEnabled = instructionDto.IsEnabled
                                };

                                // Convert and InformationRequested map the full editor data and
                                // PullDelete uses its own mapping; every other instruction type
                                // falls through to the pull-copy configuration.
                                switch ((InstructionType)instructionDto.InstructionType)
                                {
                                    case InstructionType.Convert:
                                    case InstructionType.InformationRequested:
                                        instruction.VmConfiguration = VmConfigurationMapper.MapEditorData(instructionDto);
                                        break;
                                    case InstructionType.PullDelete:
                                        instruction.VmConfiguration = VmConfigurationMapper.MapPullDeleteConfiguration(instructionDto);
                                        break;
                                    default:
                                        instruction.VmConfiguration = VmConfigurationMapper.MapPullCopyConfiguration(instructionDto);
                                        break;
                                }

                                // The sentinel value means the other backup key should reuse this
                                // instruction's own key; the DTO is changed in place before the
                                // save.
                                if (string.Equals(instructionDto.OtherBackupKey, Constants.SameAsPcVmBackupKeyValue))
                                {
                                    instructionDto.OtherBackupKey = instructionDto.Key;
                                }

                                result = serviceProxy.SaveInstruction(Session.Instance.SessionToken, instruction, instructionDto.Key, instructionDto.OtherBackupKey);

                                // On a failed step, the return code, error code and message are
                                // logged, hasErrors is set, and break leaves only this batch's
                                // loop. Later batches still run and overwrite result.
                                if (result.ReturnResult != AgentServiceReturnResult.Success)
                                {
                                    this.logProvider.Log(EventLogEntryType.Error, MethodBase.GetCurrentMethod().Name,
                                        new object[] { result.ReturnResult, result.ExceptionData.ErrorCode, result.ExceptionData.Message });
                                    hasErrors = true;
                                    break;
                                }

                                // Reached only after the save succeeded, so the job is populated
                                // for an instruction the agent has accepted.
                                result = serviceProxy.PopulateAgentJobAdv(Session.Instance.SessionToken, jobId);

                                if (result.ReturnResult != AgentServiceReturnResult.Success)
                                {
                                    this.logProvider.Log(EventLogEntryType.Error, MethodBase.GetCurrentMethod().Name,
                                        new object[] { result.ReturnResult, result.ExceptionData.ErrorCode, result.ExceptionData.Message });
                                    hasErrors = true;
                                    break;
                                }

                                // The job is started only after the populate step succeeded.
                                result = serviceProxy.StartAgentJob(Session.Instance.SessionToken, jobId);

                                if (result.ReturnResult != AgentServiceReturnResult.Success)
                                {
                                    this.logProvider.Log(EventLogEntryType.Error, MethodBase.GetCurrentMethod().Name,
                                        new object[] { result.ReturnResult, result.ExceptionData.ErrorCode, result.ExceptionData.Message });
                                    hasErrors = true;
                                    break;
                                }
                            }
                        },
                        timeoutType: AgentServiceClientManager.AgentServiceTimeoutType.LongRunningOperation);
                }

                // A failing last result maps to code 041; otherwise the success payload is a JSON
                // boolean that is true when any step in any batch failed.
                return result.ReturnResult != AgentServiceReturnResult.Success
                    ? ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_041", result.ReturnResult, ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, result)
                    : ResponseMapper.MapSuccess(new JsonSerializer().Serialize(hasErrors || oneOrMoreRequestsFailed));
            }
            catch (Exception exc)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exc);

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_042", AgentServiceReturnResult.OtherError, ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Tests a host's connection through the agent and records or clears host issues via
        /// HostIssue.Handle, setting hasIssues when a problem is recorded. If the test call itself
        /// fails, hasIssues stays false and no issue is changed.
        /// </summary>
        private void HandleHostConnectivityIssues(Host host, IAgentService serviceProxy, out bool hasIssues,
            bool testVmWareConnectivity = false)
        {
            hasIssues = false;

            switch (host.HostType)
            {
                case HostType.HypervHost:
                    HostConnectionResponse hcm;
                    var hmResult = serviceProxy.TestMachineConnectionStatus(Session.Instance.SessionToken, host, out hcm);
                    if (hmResult.ReturnResult != AgentServiceReturnResult.Success)
                    {
                        return;
                    }

                    // For Hyper-V, certificate and permission failures leave issues untouched and
                    // hasIssues false. Unresolvable records Cannot_Resolve, a full connection
                    // removes both issue types, and ConnectionFailed records Access_Denied.
                    switch (hcm.FailedHostConnectionReason)
                    {
                        case FailedHostConnectionReason.ConnectionFailedCertificate:
                        case FailedHostConnectionReason.ConnectionFailedPermissions:
                            break;
                        case FailedHostConnectionReason.Unresolvable:
                            HostIssue.Handle(host, HostIssueType.Cannot_Resolve, logProvider, HostIssueFlag.None);
                            hasIssues = true;
                            break;
                        case FailedHostConnectionReason.FullyConnected:
                            HostIssue.Handle(host, HostIssueType.Cannot_Resolve, logProvider, HostIssueFlag.RemoveIfPresent);
                            HostIssue.Handle(host, HostIssueType.Access_Denied, logProvider, HostIssueFlag.RemoveIfPresent);
                            break;
                        case FailedHostConnectionReason.ConnectionFailed:
                            hasIssues = true;
                            HostIssue.Handle(host, HostIssueType.Access_Denied, logProvider, HostIssueFlag.None);
                            break;
                        default:
                            break;
                    }
                    break;
                case HostType.VmWareHost:
                    // VMware hosts are tested only when the caller asks for it; otherwise the
                    // method ends with hasIssues false.
                    if (!testVmWareConnectivity)
                    {
                        break;
                    }

                    FailedHostConnectionReason failureReason = default(FailedHostConnectionReason);
                    bool esxCorrect = false;
                    bool vCenterCorrect = false;
                    string esxThumbPrint = null;
                    // Hosts that use the management server connection test only vCenter; all
                    // others test both connections.
                    var testingType = host.UseManagementServerConnection
                        ? ConnectionsToTest.VCenter
                        : ConnectionsToTest.Both;
                    var esxResult = serviceProxy.TestHostConnection(Session.Instance.SessionToken, host, testingType, ref esxCorrect,
                        ref vCenterCorrect, ref failureReason, ref esxThumbPrint);

                    if (esxResult.ReturnResult != AgentServiceReturnResult.Success)
                    {
                        return;
                    }

                    // Here permission failures and plain connection failures both record
                    // Access_Denied. Cannot_Resolve is only ever removed for VMware hosts, never
                    // added.
                    switch (failureReason)
                    {
                        case FailedHostConnectionReason.ConnectionFailedPermissions:
                        case FailedHostConnectionReason.ConnectionFailed:
                            HostIssue.Handle(host, HostIssueType.Access_Denied, logProvider, HostIssueFlag.None);
                            hasIssues = true;
                            break;
                        case FailedHostConnectionReason.FullyConnected:
                            HostIssue.Handle(host, HostIssueType.Cannot_Resolve, logProvider, HostIssueFlag.RemoveIfPresent);
                            HostIssue.Handle(host, HostIssueType.Access_Denied, logProvider, HostIssueFlag.RemoveIfPresent);
                            break;
                        default:
                            break;
                    }

                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Returns success with true only when the agent call succeeds and none of the given names
        /// already exists. When any exist, the failure payload lists their ids. Exceptions are not
        /// caught here and reach the caller.
        /// </summary>
        public SimpleResponse HostsExist(IEnumerable<string> hostNames)
        {
            AgentServiceReturn existsResult = null;
            Dictionary<int, Host> existingHosts = null;
            proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                serviceProxy =>
                {
                    // The names are materialised into a list for the agent call.
                    existsResult = serviceProxy.ConfigHostExists(Session.Instance.SessionToken, hostNames.ToList(), out existingHosts);
                });

            // On an agent failure, existingHosts may be null; the failure branch then reports an
            // empty list of host ids.
            return (existsResult.ReturnResult == AgentServiceReturnResult.Success) && (existingHosts?.Count == 0)
                ? ResponseMapper.MapSuccess(new JsonSerializer().Serialize(true))
                : ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_043", existsResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, new JsonSerializer().Serialize(existingHosts?.Keys.ToList() ?? new List<int>()), logProvider, MethodBase.GetCurrentMethod().Name, existsResult);
        }

        #endregion

        #region Hosts

        /// <summary>
        /// Builds a host from the brief, saves it, then requests an authentication token for that
        /// host's Id over the same connection, returning the token string on success.
        /// </summary>
        public SimpleResponse GetHostAuthenticationToken(HostBrief hostBrief)
        {
            try
            {
                AuthenticationResult authResult = null;
                var saveResult = new AgentServiceReturn();
                var authToken = string.Empty;
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        var host = HostMapper.Map(hostBrief);

                        saveResult = serviceProxy.SaveHost(Session.Instance.SessionToken, host, false, true);

                        // The token request runs even when the save failed; both results are
                        // checked afterwards.
                        authResult = serviceProxy.GetAuthenticationToken(Session.Instance.SessionToken, host.Id);

                        if (authResult.ReturnResult == AgentServiceReturnResult.Success)
                        {
                            authToken = authResult.AuthenticationToken.Token;
                        }
                    });

                // Either failure maps to code 044, but the reported result code and logged return
                // come from the token request, not the save.
                return (saveResult.ReturnResult != AgentServiceReturnResult.Success) || (authResult.ReturnResult != AgentServiceReturnResult.Success)
                    ? ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_044", authResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "",
                        logProvider, MethodBase.GetCurrentMethod().Name, authResult)
                    : ResponseMapper.MapSuccess(authToken);
            }
            catch (Exception exc)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exc);

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_045", AgentServiceReturnResult.OtherError, ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Loads the configured hosts, filtered by type when checkType is set. It maps them to
        /// briefs and returns them sorted as JSON.
        /// </summary>
        public SimpleResponse GetHosts(bool checkType, int hostType, bool loadClusterDetails, bool checkConnectedLocations)
        {
            try
            {
                var hostList = new List<Host>();
                var hosts = new List<HostBrief>();
                AgentServiceReturn hostsResult = null;
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        if (checkType)
                        {
                            // The integer hostType is read only on this path, cast to HostType for
                            // the filtered query.
                            hostsResult = serviceProxy.GetConfigHostsByType(Session.Instance.SessionToken, (HostType)hostType, out hostList);
                        }
                        else
                        {
                            hostsResult = serviceProxy.GetConfigHosts(Session.Instance.SessionToken, out hostList);
                        }
                    });

                if (hostsResult.ReturnResult == AgentServiceReturnResult.Success)
                {
                    // hostList is mapped only on success, so a failed call never maps whatever the
                    // out parameter holds.
                    hosts.AddRange(hostList.Select(HostMapper.Map));
                }

                return hostsResult.ReturnResult != AgentServiceReturnResult.Success
                    ? ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_046", hostsResult.ReturnResult, ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, hostsResult)
                    : ResponseMapper.MapSuccess(new JsonSerializer().Serialize(HostMapper.Sort(hosts)));
            }
            catch (Exception exc)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, exc);

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_047", AgentServiceReturnResult.OtherError, ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error);
            }
        }

        #endregion

        #endregion
    }
}
