/*
 * Serves the user interface's requests for hosts, backup settings, archive actions, encryption
 * keys and file-level restore by forwarding each one to the agent and turning the reply into UI
 * brief types or an OperationResult. Most public methods hand a lambda to
 * Task.UsingDataAccessManger or Task.UsingProxyManager. Their proxy calls pass
 * Session.Instance.SessionToken, and they check the returned AgentServiceReturn against Success. A
 * failure shows up as null, as a flag on the result object, or as an OperationResult built from
 * the agent return; some later steps are only traced through logProvider. Every file-level restore
 * method addresses Session.Instance.FlrConnectedToHost, and the directory and file listings follow
 * a fixed sequence: start, end operation, get results.
 */
using System.Reflection;
using System.Text.RegularExpressions;

using Lannoto.Contracts.Data.Config;
using Lannoto.UI.Service.DataAccess;
using Lannoto.UI.Service.Mappers;
using Newtonsoft.Json;
using Lannoto.Contracts.Data.EventLog;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.SmtpManagement;
using Lannoto.UI.Service.Helpers;
using Lannoto.UI.Service.Interface.Dto;
using Lannoto.UI.Service.Interface;
using Lannoto.Agent.Interface.Data;
using Lannoto.Agent.Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.DriveManagement;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Data.BackupData;


namespace Lannoto.UI.Service
{
    using System.ServiceModel;
    using Lannoto.Contracts.Data.DriveManagement.Rest;

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, MaxItemsInObjectGraph = 656360)]

    public partial class UserInterfaceService : IUserInterfaceService
    {
        /// <summary>
        /// Returns null, not an empty sequence, when the agent call does not succeed. On success
        /// the Select is deferred, so HostMapper.MapHost runs when the caller enumerates the
        /// result, not inside this call.
        /// </summary>
        public IEnumerable<HostBrief> GetHosts()
        {

            return Task.UsingDataAccessManger<IEnumerable<HostBrief>>("GetHosts", serviceProxy =>
            {

                IEnumerable<Host> hosts;

                var returnHosts = serviceProxy.ConfigGetHosts(Session.Instance.SessionToken, out hosts);

                if (returnHosts.ReturnResult != AgentServiceReturnResult.Success)
                {
                    return null;
                }

                return hosts.Select(HostMapper.MapHost);
            });
        }

        /// <summary>
        /// Finds the entry host through Task.GetEntryHost before asking the VirtualMachine proxy;
        /// the errorMessage it yields is not used. There are three outcomes. With no entry host,
        /// the result is a bare Success = false summary. A nonzero ReturnResult gives a new Success
        /// = false summary that keeps VirtualMachineConfigVersion from the agent's summary. A zero
        /// ReturnResult returns the agent's summary unchanged.
        /// </summary>
        public VirtualMachineAvailabilitySummary GetVirtualMachineAvailability(string virtualMachineDisplayedId)
        {
            return Task.UsingProxyManager<VirtualMachineAvailabilitySummary>("GetVirtualMachineAvailability", proxyManager =>
            {
                string errorMessage;
                var hostEntry = Task.GetEntryHost(out errorMessage);

                if (hostEntry != null)
                {
                    VirtualMachineAvailabilitySummary availabilitySummary;
                    var availabilityResult = proxyManager.VirtualMachine.GetAvailabilityInformation(Session.Instance.SessionToken, virtualMachineDisplayedId, hostEntry, false, out availabilitySummary);

                    // The nonzero branch reads availabilitySummary, so it relies on the agent
                    // filling the out value even when the call reports a failure.
                    return availabilityResult.ReturnResult != 0 ? new VirtualMachineAvailabilitySummary()
                    {
                        Success = false,
                        VirtualMachineConfigVersion = availabilitySummary.VirtualMachineConfigVersion
                    } : availabilitySummary;
                }

                return new VirtualMachineAvailabilitySummary { Success = false };
            });
        }

        /// <summary>
        /// Follows the same pattern as GetHosts. Any non-Success result gives null; otherwise the
        /// result is a deferred projection of each directory forest through
        /// VirtualSwitchMapper.MapDirectoryForest.
        /// </summary>
        public IEnumerable<HostAccessDirectoryForestBrief> GetIntegrationServiceAccessGroups()
        {

            return Task.UsingDataAccessManger<IEnumerable<HostAccessDirectoryForestBrief>>("GetIntegrationServiceAccessGroups", serviceProxy =>
            {
                                
                IEnumerable<HostAccessDirectoryForest> directoryForests;

                var returnHosts = serviceProxy.ConfigGetIntegrationServiceAccessGroups(Session.Instance.SessionToken, out directoryForests);

                if (returnHosts.ReturnResult != AgentServiceReturnResult.Success)
                {
                    return null;
                }

                return directoryForests.Select(VirtualSwitchMapper.MapDirectoryForest);
            });
        }

        public HostBrief GetHost(string id)
        {
            return Task.UsingDataAccessManger<HostBrief>($"GetHost(id:{id})", serviceProxy =>
            {
                Host host = null;
                // Passes false to ConfigGetHost, as GetBackupSettings does; GetDirectories and
                // GetDrives pass true to the same call.
                var hostResult = serviceProxy.ConfigGetHost(Session.Instance.SessionToken, id, false, out host);

                if (hostResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    return null;
                }
               
                return HostMapper.MapHost(host);
            });
        }
        
        /// <summary>
        /// Runs three agent calls in a fixed order because each one needs the output of the one
        /// before. The host supplies its Id, the host environment supplies ClusterId, and the
        /// virtual machine summary is then requested for a stub built from both. The first failing
        /// call stops the method and returns Success = false with an OperationResult built from
        /// that call's return. Only a full run reaches BackupSettingsMapper.
        /// </summary>
        public BackupSettingsBrief GetBackupSettings(VirtualMachineBrief backupSettingsBrief)
        {
            return Task.UsingDataAccessManger<BackupSettingsBrief>("GetBackupSettings", serviceProxy =>
            {
                var hostId = backupSettingsBrief.HostId;
                var virtualMachineSystemId = backupSettingsBrief.VirtualMachineSystemId;

                Host host = null;
                HostEnvironment hostEnvironment = null;
                VirtualMachineSummary virtualMachineSummary = null;


                var getHostResult = serviceProxy.ConfigGetHost(Session.Instance.SessionToken, hostId, false, out host);

                if (getHostResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    return new BackupSettingsBrief()
                    {
                        OperationResult = OperationResult.Failed(getHostResult),
                        Success = false
                    };
                }

                var hostEnvironmentResult = serviceProxy.GetHostEnvironment(Session.Instance.SessionToken, host, out hostEnvironment);

                if (hostEnvironmentResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    return new BackupSettingsBrief()
                    {
                        OperationResult = OperationResult.Failed(hostEnvironmentResult),
                        Success = false
                    };
                }

                // The stub uses host.Id as the agent returned it, not the incoming HostId,
                // together with the environment's ClusterId and the requested
                // VirtualMachineSystemId.
                var virtualMachine = VirtualMachineMapper.GetVirtualMachineStub(host.Id, hostEnvironment.ClusterId,
                    virtualMachineSystemId);

                AgentServiceReturn result = serviceProxy.GetVirtualMachineSummary(Session.Instance.SessionToken, 
                           virtualMachine, out virtualMachineSummary);

                if (result.ReturnResult != AgentServiceReturnResult.Success)
                {
                    return new BackupSettingsBrief()
                    {
                        OperationResult = OperationResult.Failed(result),
                        Success = false
                    };
                }

                var backupSettingBrief = BackupSettingsMapper.MapBackupSettings(virtualMachineSummary);

                return backupSettingBrief;
            });
        }
        
        /// <summary>
        /// Maps every brief to a ClusterVmIdentifier and removes them all in one agent call. The
        /// result wraps that single return, so it gives no per-machine breakdown.
        /// </summary>
        public OperationResult RemoveBackupSettings(IList<ClusterVmIdentifierBrief> removeBackupSettings)
        {
            return Task.UsingDataAccessManger<OperationResult>("RemoveBackupSettings", serviceProxy =>
            {
                IEnumerable<ClusterVmIdentifier> clusterVmIdentifiers = removeBackupSettings.Select(BackupSettingsMapper.MapClusterVmIdentifierBrief);

                var backupSetingsResult = serviceProxy.ConfigRemoveBackupSettings(Session.Instance.SessionToken, clusterVmIdentifiers.ToArray());

                return OperationResult.Failed(backupSetingsResult);
            });
        }
        
        /// <summary>
        /// Saves the edited archive actions, then removes the ones flagged DeleteAction for a
        /// single virtual machine. The upsert is skipped when the mapped list is empty, which
        /// leaves the initial Success return in place. Whenever ConfigGetArchiveActions succeeds,
        /// archiveActionResult is replaced by the removal outcome, so the upsert's own return
        /// reaches the caller only when that lookup fails.
        /// </summary>
        public OperationResult ArchiveCopyActions(IEnumerable<ArchiveAction> archiveActions)
        {
            return Task.UsingDataAccessManger<OperationResult>("ArchiveCopyActions", serviceProxy =>
            {
                // add the modifed archiveActions that make it through the page validation. 
                
                var archiveActionResult = new AgentServiceReturn {ReturnResult = AgentServiceReturnResult.Success};
                             
                var archiveActionMap = archiveActions.Select(DashboardMapper.MapArchiveAction).ToList();

                if (archiveActionMap.Any())
                {
                    // The upsert sends every mapped action, including those flagged DeleteAction,
                    // before the removal step below.
                    archiveActionResult = serviceProxy.ConfigUpsertArchiveAction(Session.Instance.SessionToken, archiveActionMap);
                }
                // remove the archive actions that are marked to be deleted.

                var clusterVmId = new ClusterVmIdentifier
                {
                    ClusterId = archiveActions.First().ClusterId,
                    VirtualMachineSystemId = archiveActions.First().VirtualMachineSystemId
                };


                // All actions are treated as belonging to one virtual machine, whose identifier
                // comes from the first element. First throws InvalidOperationException when
                // archiveActions is empty.
                var archiveActionsResult = serviceProxy.ConfigGetArchiveActions(Session.Instance.SessionToken, clusterVmId, out var archiveActionSettings);

                if (archiveActionsResult.ReturnResult == AgentServiceReturnResult.Success)
                { 
                    var archiveActionIds = archiveActions.Where(x => x.DeleteAction).Select(x => x.ActionRuleId).ToList();

                    // Retention setting ids are found by matching the flagged ActionRuleIds
                    // against the settings stored on the agent, so a flagged action the agent does
                    // not hold contributes no id. Example: flagged ids {3, 7} with stored settings
                    // for rules 3 and 5 yield only the retention id stored for rule 3.
                    var archiveActionSettingIds =  archiveActionSettings.Where(x => archiveActionIds.Contains(x.ActionRuleId)).Select(x=> x.ArchiveRetentionSettingId).ToList();
                    var removeRetentionSettings = new AgentServiceReturn { ReturnResult = AgentServiceReturnResult.Success };
                    var removeArchiveActions = new AgentServiceReturn { ReturnResult = AgentServiceReturnResult.Success };

                    // When nothing matched, the retention removal is skipped and keeps its Success
                    // default, so the action removal below still runs.
                    if (archiveActionSettingIds.Any())
                    {
                        removeRetentionSettings = serviceProxy.ConfigRemoveArchiveRetentionSetting(Session.Instance.SessionToken, archiveActionSettingIds.ToArray());
                    }

                    // Archive actions are removed only after their retention settings were removed
                    // successfully. If that removal fails, this call is skipped and
                    // removeArchiveActions keeps its initial Success value. When no action is
                    // flagged, the call still runs, with an empty id array.
                    if (removeRetentionSettings.ReturnResult == AgentServiceReturnResult.Success)
                    {
                        removeArchiveActions = serviceProxy.ConfigRemoveArchiveActions(Session.Instance.SessionToken, archiveActionIds.ToArray());
                    }

                    archiveActionResult = removeArchiveActions;
                }
                
                // The wrapped return holds the removal outcome when the lookup succeeded.
                // Otherwise it holds the upsert outcome, or the initial Success if no upsert ran.
                return OperationResult.Failed(archiveActionResult);
            });
        }
        
        /// <summary>
        /// Fetches the entry host first; if that fails, the failure is traced and returned without
        /// touching the virtual machine. The dashboard action is run through
        /// DashboardMapper.MapVirtualMachineAction on a stub built from the request. Only action
        /// names that BackupJobDashboardHelper.GetIsActionValid accepts get a second step,
        /// MapEditBackupActionID with the request's ActionID, and only after the action itself
        /// succeeded.
        /// </summary>
        public OperationResult BackupJobAction(VirtualMachineBackupAction backupAction)
        {
            return Task.UsingDataAccessManger<OperationResult>("BackupJobAction", serviceProxy =>
            {
                Host entryHost = null;
                var result = serviceProxy.ConfigGetEntryHost(Session.Instance.SessionToken, false, out entryHost);

                if (result.ReturnResult == AgentServiceReturnResult.Success)
                {
                    if (BackupJobDashboardHelper.GetIsActionValid(backupAction.BackupDashboardActionName))
                    {
                        VirtualMachine virtualMachine = VirtualMachineMapper.GetVirtualMachineStub(backupAction);
                        AgentServiceReturn backupActionResult = DashboardMapper.MapVirtualMachineAction(backupAction.BackupDashboardActionName, virtualMachine, Session.Instance.SessionToken, serviceProxy, entryHost);

                        if (backupActionResult.ReturnResult == AgentServiceReturnResult.Success)
                        {
                            var editBackupSettingsResult = DashboardMapper.MapEditBackupActionID(backupAction.BackupDashboardActionName, backupAction.ActionID, virtualMachine, Session.Instance.SessionToken, serviceProxy, entryHost);

                            if (editBackupSettingsResult.ReturnResult != AgentServiceReturnResult.Success)
                            {
                                // A failed ActionID edit is traced and returned; nothing here
                                // reverses the action that ran just before it.
                                logProvider.Trace(MethodBase.GetCurrentMethod().Name, editBackupSettingsResult.ReturnMessage);
                            }

                            return OperationResult.Failed(editBackupSettingsResult);
                        }

                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, backupActionResult.ReturnMessage);
                        return OperationResult.Failed(backupActionResult);
                    }

                    // Names rejected by GetIsActionValid still reach this path and run the same
                    // action call, only without the ActionID edit.
                    VirtualMachine virtualMachineAction = VirtualMachineMapper.GetVirtualMachineStub(backupAction);
                    var unscheduledBackupResult = DashboardMapper.MapVirtualMachineAction(backupAction.BackupDashboardActionName,
                                                                    virtualMachineAction,
                                                                    Session.Instance.SessionToken,
                                                                    serviceProxy,
                                                                    entryHost);

                    if (unscheduledBackupResult.ReturnResult != AgentServiceReturnResult.Success)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, unscheduledBackupResult.ReturnMessage);
                        return OperationResult.Failed(unscheduledBackupResult);
                    }

                    // This line and the failure branch above return the same wrapped agent return;
                    // the branch only adds the trace.
                    return OperationResult.Failed(unscheduledBackupResult);
                }

                logProvider.Trace(MethodBase.GetCurrentMethod().Name, result.ReturnMessage);
                return OperationResult.Failed(result);

            });

        }

        /// <summary>
        /// Registers the supplied drive credentials for the host's administrative shares, then
        /// discovers the folder tree using the same credential array. Discovery is attempted only
        /// if registration succeeded. A failure at either step returns IsHostError = true with no
        /// tree and no agent message.
        /// </summary>
        public FileStructureResult DiscoverTheHostFolderStructure(string hostAddress, List<DriveCredential> driveCredentials)
        {
            return Task.UsingDataAccessManger<FileStructureResult>("DiscoverTheHostFolderStructure", serviceProxy =>
            {
                DriveCredential[] driveCredentialsArray = driveCredentials.Select(HostMapper.MapDriveCredentials).ToArray();

                var driveCredentialResult = serviceProxy.ConfigConfigureAdministrativeShareCredentialAccess(Session.Instance.SessionToken,
                    hostAddress,
                    driveCredentialsArray);

                if (driveCredentialResult.ReturnResult == AgentServiceReturnResult.Success)
                {
                    List<DirectoryTreeNode> directoryTreeNodes;
                    var discoverHostFolderResult = serviceProxy.DiscoverTheHostFolderStructure(Session.Instance.SessionToken,
                        hostAddress,
                        driveCredentialsArray,
                        out directoryTreeNodes);

                    if (discoverHostFolderResult.ReturnResult == AgentServiceReturnResult.Success)
                    {
                        return new FileStructureResult
                        {
                            DirectoryTreeNodes = directoryTreeNodes
                        };
                    }
                }

                return new FileStructureResult
                {
                    IsHostError = true
                };
            });
        }


        /// <summary>
        /// host stays null unless the brief carries a non-empty Id, so a missing or blank host
        /// reaches the agent as null. On success, the result data is the created folder's path as
        /// the agent reports it.
        /// </summary>
        public OperationResult CreateNewDirectory(CreateNewDirectoryParameters directoryParameters)
        {
            return Task.UsingDataAccessManger<OperationResult>("CreateNewDirectory", serviceProxy =>
            {
                string newFolderPath;
                Host host = null;
                if (directoryParameters.Host != null && !string.IsNullOrEmpty(directoryParameters.Host.Id))
                {
                    host = HostMapper.MapHost(directoryParameters.Host);
                }

                var createFolderResult = serviceProxy.CreateNewDirectory(Session.Instance.SessionToken, 
                           host, 
                           directoryParameters.ParentPath, 
                           directoryParameters.FolderName,
                           out newFolderPath);

                if (createFolderResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    // On failure, only the first item of the agent's message is turned into text
                    // by ErrorMessageMapper; any further items are dropped. With no message or no
                    // items, a fixed text is returned.
                    if (createFolderResult.ReturnMessage != null && 
                        createFolderResult.ReturnMessage.Items.Count > 0)
                    {

                        string itemError = ErrorMessageMapper.GetErrorMessageItemErrorText(
                            createFolderResult.ReturnMessage.Items.First(), logProvider, false);

                        return OperationResult.Failed<string>(itemError);
                    }
                    return OperationResult.Failed("There was a problem creating the directoy.");
                }

                return OperationResult.Ok(newFolderPath);
            });
        }

        /// <summary>
        /// Passes a null host to GetHostEnvironment and returns the environment's
        /// FullyQualifiedDomainName. On failure it returns string.Empty rather than null, and the
        /// name is traced either way.
        /// </summary>
        public string GetCurrentHostName()
        {
            return Task.UsingDataAccessManger<string>("GetCurrentHostName", serviceProxy =>
            {
                var hostName = string.Empty;

                HostEnvironment hostEnvironment;
                var result = serviceProxy.GetHostEnvironment(Session.Instance.SessionToken, null, out hostEnvironment);

                if (result.ReturnResult == AgentServiceReturnResult.Success)
                {
                    hostName = hostEnvironment.FullyQualifiedDomainName;
                }

                logProvider.Trace(MethodBase.GetCurrentMethod().Name, LogCategories.UserInterface, hostName);

                return hostName;
            });
        }

        /// <summary>
        /// Resolves the host only when hostId is non-empty; otherwise null is passed to
        /// GetSubDirectories. The ConfigGetHost return value is not checked; a null host after the
        /// call triggers the fallback to Session.Instance.UnconfiguredHost. The method returns null
        /// both on failure and when the directory list is empty.
        /// </summary>
        public IEnumerable<TreeviewNode> GetDirectories(string directoryPath, string hostId, bool ignoreHiddenOrSystem)
        {
            return Task.UsingDataAccessManger<IEnumerable<TreeviewNode>>("GetDirectories", serviceProxy =>
            {
                Host host = null;

                if (!string.IsNullOrEmpty(hostId))
                {
                    serviceProxy.ConfigGetHost(Session.Instance.SessionToken, hostId, true, out host);

                    if (host == null && Session.Instance.UnconfiguredHost != null)
                    {
                        host = HostMapper.MapHost(Session.Instance.UnconfiguredHost);
                    }
                }

                //If the host is unconfigured now use the unconfigured credentials.
                List<LannotoDirectoryInfo> directories;

                var agentResult = serviceProxy.GetSubDirectories(Session.Instance.SessionToken,
                                        host, directoryPath, ignoreHiddenOrSystem,
                                        out directories);

                if (agentResult.ReturnResult == AgentServiceReturnResult.Success && 
                    directories.Any())
                {
                    // The node id replaces every character that is not an ASCII letter or digit
                    // with the literal XXALTAROXX. Example: C:\Data becomes
                    // CXXALTAROXXXXALTAROXXData, while text and path keep the original name and
                    // path. The projection is deferred, so the Regex and the mapping run when the
                    // caller enumerates.
                    var rgx = new Regex("[^a-zA-Z0-9]");

                    //convert the directory list
                    return directories.Select(info => new TreeviewNode
                    {
                        id = rgx.Replace(info.DirectoryFullPath, "XXALTAROXX").Replace(" ", "XXSPACEXX"),
                        type = "folder",
                        icon = "fa fa-folder icon-lg",
                        text = info.DirectoryName,
                        children = info.HasChildDirectories,
                        path = info.DirectoryFullPath,
                    });
                }
                return null;
            });
        }

        /// <summary>
        /// hostBrief must not be null: a null brief leaves host null, and host.Id then throws
        /// NullReferenceException. ConfigGetHost replaces host with the agent's copy through the
        /// out parameter, and that copy is what GetConnectedLocalDrives receives. A failure at
        /// either call returns null; success projects each LocalBackupLocation to its id and
        /// display name.
        /// </summary>
        public IEnumerable<DriveBrief> GetDrives(HostBrief hostBrief)
        {
            return Task.UsingDataAccessManger<IEnumerable<DriveBrief>>("GetDrives", serviceProxy =>
            {

                Host host = hostBrief == null ? null : HostMapper.MapHost(hostBrief);

                List<LocalBackupLocation> drives;
                AgentServiceReturn hostResult = serviceProxy.ConfigGetHost(Session.Instance.SessionToken, host.Id, true,
                                    out host);

                if (hostResult.ReturnResult == AgentServiceReturnResult.Success)
                {
                    AgentServiceReturn drivesResult = serviceProxy.GetConnectedLocalDrives(Session.Instance.SessionToken, host,
                                out drives);

                    if (drivesResult.ReturnResult == AgentServiceReturnResult.Success)
                    {
                        return drives.Select(x => new DriveBrief
                        {
                            DriveId = x.LocalBackupLocationId,
                            DriveName = x.DisplayName
                        });
                    }

                    return null;
                }

                return null;

            });
        }

        /// <summary>
        /// Treats a ReturnResult equal to 0 as success. In that case the agent's details get
        /// CurrentHostVersion from the local VersionInformation and an OperationResult built from
        /// the agent return. Otherwise a new LicensingDetails carries only a fixed failure message.
        /// </summary>
        public LicensingDetails GetLicensingDetails()
        {
            return Task.UsingProxyManager<LicensingDetails>("GetLicensingDetails", proxyManager =>
            {
                var currentVersion = VersionInformation.GetCurrentVersion();

                LicensingDetails licensingDetail;
                var detailsResult = proxyManager.LicenseManagement.GetLicenseDetails(Session.Instance.SessionToken, 
                                                    out licensingDetail);
                if (detailsResult.ReturnResult == 0)
                {

                    licensingDetail.CurrentHostVersion = currentVersion;

                    licensingDetail.OperationResult = OperationResult.Failed(detailsResult);

                    return licensingDetail;
                }
                return new LicensingDetails { OperationResult = OperationResult.Failed("The attempt to get the Lannoto license details failed.")};

            });
        }

        /// <summary>
        /// Returns null for a null or empty dictionary without contacting the agent. Otherwise the
        /// result is JSON text built by hand. Only ApplicationError produces validateAccess false
        /// with the agent's message inserted. Every other ReturnResult, including other non-Success
        /// values, produces validateAccess true with a fixed message. The message is traced
        /// whatever the outcome.
        /// </summary>
        public string VerifyVmAccess(Dictionary<string, string> credentials)
        {
            return Task.UsingProxyManager<string>("VerifyVmAccess", proxyManager =>
            {
                if (credentials == null || credentials.Count <= 0)
                {
                    return null;
                }
                string message;
                
                AgentServiceReturn verification = Task.VerifyIntegrationServiceAccess(proxyManager, credentials, out message);

                logProvider.Trace(MethodBase.GetCurrentMethod().Name, LogCategories.UserInterface, message);

                if (verification.ReturnResult == AgentServiceReturnResult.ApplicationError)
                {
                    return "{\"validateAccess\": false, \"message\":\"" + message + "\"}";
                }

                return "{\"validateAccess\": true, \"message\":\"Verification Successful!\"}";
            });
        }

        /// <summary>
        /// Stores the key. If that call succeeded, the method goes through the virtual machine
        /// summaries the agent returns and grants the matching reset flags. The returned bool is
        /// the out value of ConfigSetMasterEncryptionKey. Failures in the later summary, reset-flag
        /// lookup or upsert steps are only traced and do not change it.
        /// </summary>
        public bool SetMasterEncryptionKey(string key)
        {
            return Task.UsingDataAccessManger<bool>("SetMasterEncryptionKey", serviceProxy =>
            {
                bool success;
                var result = serviceProxy.ConfigSetMasterEncryptionKey(Session.Instance.SessionToken, key,
                    out success);
                
                if (result.ReturnResult == AgentServiceReturnResult.Success)
                {

                    IEnumerable<VirtualMachineSummary> virtualMachineSummaries;
                    List<BackupSettingsBrief> virtualMachineBackupSettings = new List<BackupSettingsBrief>();

                    List<ClusterVmIdentifier> clusterVirtualMachines = new List<ClusterVmIdentifier>();
                    
                    // clusterVirtualMachines is passed empty, and the summaries used below are
                    // whatever the agent returns for that empty list.
                    var summaryResult = serviceProxy.GetVirtualMachineSummary(
                        Session.Instance.SessionToken,
                        clusterVirtualMachines, 
                        out virtualMachineSummaries
                    );
                    
                    if (summaryResult.ReturnResult == AgentServiceReturnResult.Success)
                    {
                        virtualMachineBackupSettings.AddRange(
                            virtualMachineSummaries.Select(VirtualMachineSummaryMapper.MapVmBackupSettings)
                        );

                        IEnumerable<ResetFlag> resetFlags;

                        var resetFlagResults =
                            serviceProxy.ConfigGetResetFlags(Session.Instance.SessionToken,
                                out resetFlags);

                        if (resetFlagResults.ReturnResult == AgentServiceReturnResult.Success)
                        {
                            List<ResetFlag> configUpsertResetFlag = new List<ResetFlag>();

                            // For each machine, the whole reset-flag sequence is filtered again. A
                            // flag matches when it has the same ClusterId and
                            // VirtualMachineSystemId, permission not yet granted, and a backup
                            // already taken.
                            foreach (var brief in virtualMachineBackupSettings)
                            {
                                var resets = (resetFlags as IList<ResetFlag> ?? resetFlags).Where(x =>
                                    x.ClusterId == brief.ClusterId &&
                                    x.VirtualMachineSystemId == brief.VirtualMachineSystemId &&
                                    x.ResetPermissionGranted == false &&
                                    x.BackupTaken
                                );

                                foreach (var resetFlag in resets)
                                {
                                    // A matching flag is granted unless it is a primary-location
                                    // flag on a machine without encryption. Example: with
                                    // UseEncryption false, a flag with IsPrimaryLocation false is
                                    // granted and one with IsPrimaryLocation true is left alone;
                                    // with UseEncryption true, both are granted.
                                    if (!resetFlag.IsPrimaryLocation || brief.UseEncryption)
                                    {
                                        // The flag objects are changed in place and then collected
                                        // for the single upsert below.
                                        resetFlag.ResetPermissionGranted = true;
                                        resetFlag.ResetRequired = true;
                                        configUpsertResetFlag.Add(resetFlag);
                                    }
                                }
                            }

                            // The upsert runs even when no flag was collected, sending an empty
                            // list.
                            var resetFlagUpsert = serviceProxy.ConfigUpsertResetFlags(
                                Session.Instance.SessionToken, configUpsertResetFlag);

                            if (resetFlagUpsert.ReturnResult != AgentServiceReturnResult.Success)
                            {
                                logProvider.Trace(MethodBase.GetCurrentMethod().Name, resetFlagUpsert.ReturnMessage);
                            }
                        }
                        else
                        {
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, resetFlagResults.ReturnMessage);
                        }
                    }
                    else
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, summaryResult.ReturnMessage);
                    }
                }

                return success;
            });
        }

        /// <summary>
        /// Returns the stored key's Key text, or null when the agent call does not succeed.
        /// </summary>
        public string GetMasterEncryptionKey()
        {
            return Task.UsingDataAccessManger<string>("GetMasterEncryptionKey", serviceProxy =>
            {
                
                MasterEncryptionKey masterEncryptionKey;

                var result =
                    serviceProxy.ConfigGetMasterEncryptionKey(Session.Instance.SessionToken, out masterEncryptionKey);
                
                return result.ReturnResult == AgentServiceReturnResult.Success
                    ? masterEncryptionKey.Key
                    : null;
            });
        }

        /// <summary>
        /// Removes the groom setting for one virtual machine, identified by the ClusterId and
        /// VirtualMachineSystemId copied from the brief.
        /// </summary>
        public OperationResult RemoveGroomSchedule(ClusterVmIdentifierBrief removeBackupSettings)
        {
            return Task.UsingDataAccessManger<OperationResult>("RemoveGroomSchedule", serviceProxy =>
            {

                ClusterVmIdentifier clusterVmIdentifier = new ClusterVmIdentifier()
                {
                    ClusterId = removeBackupSettings.ClusterId,
                    VirtualMachineSystemId = removeBackupSettings.VirtualMachineSystemId
                };

                var groomResult = serviceProxy.ConfigRemoveGroomSetting(Session.Instance.SessionToken, clusterVmIdentifier);

                return OperationResult.Failed(groomResult);

            });
        }
        
        
        /// <summary>
        /// Picks one of two agent calls by the runtime type of the brief. An
        /// UnconfiguredBackupLocationBrief queries the location without a target list; any other
        /// brief is limited to the session's VirtualMachineTargets. isPrimary comes from the mapped
        /// location's type, not from the brief. On success, each detail is mapped together with the
        /// original brief and providerFactory. On failure, the message is traced and null returned.
        /// </summary>
        public IEnumerable<VirtualMachineRestoreDetailsBrief> GetVirtualMachinesAvailableForRestore(BackupLocationBrief backupLocationBrief)
        {
            return Task.UsingDataAccessManger<IEnumerable<VirtualMachineRestoreDetailsBrief>>("GetVirtualMachinesAvailableForRestore", 
                                    serviceProxy =>
            {
                AgentServiceReturn restoreInfoResult;
                List<VirtualMachineRestoreDetails> virtualMachineRestoreDetails;
                var backupLocation = BackupLocationMapper.MapBackupLocation(backupLocationBrief);

                var isUnconfigured = backupLocationBrief is UnconfiguredBackupLocationBrief;
                var isPrimary = backupLocation is PrimaryBackupLocation;
                
                if (!isUnconfigured)
                {
                    List<ClusterVmIdentifier> virtualMachineTargets;

                    // Session.Instance.VirtualMachineTargets must not be null here, since Select
                    // throws on a null source. Each target is reduced to its ClusterId and
                    // VirtualMachineSystemId pair.
                    virtualMachineTargets = Session.Instance.VirtualMachineTargets.Select(x => new ClusterVmIdentifier()
                    {
                        ClusterId = x.ClusterId,
                        VirtualMachineSystemId = x.VirtualMachineSystemId
                    }).ToList();

                    restoreInfoResult = serviceProxy.GetVirtualMachinesAvailableForRestoreFromConfiguredLocation(Session.Instance.SessionToken, 
                            backupLocation, isPrimary, virtualMachineTargets, out virtualMachineRestoreDetails);
                }
                else
                {
                    restoreInfoResult = serviceProxy.GetVirtualMachinesAvailableForRestoreFromUnconfiguredLocation(Session.Instance.SessionToken, 
                    backupLocation, isPrimary, out virtualMachineRestoreDetails);
                }

                if (restoreInfoResult.ReturnResult == AgentServiceReturnResult.Success)
                {
                    return virtualMachineRestoreDetails.Select(virtualMachineRestoreDetail => VirtualMachineMapper.MapForRestore(virtualMachineRestoreDetail, backupLocationBrief, providerFactory));
                }
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, restoreInfoResult.ReturnMessage);

                return null;
            });
        }

        /// <summary>
        /// Timestamp is parsed with DateTime.Parse before the agent is called; the parse uses the
        /// current culture and throws FormatException for text it cannot read. Success wraps a
        /// deferred projection of each VirtualDiskInfo into ServiceVirtualDiskInfo, with
        /// GenerationId turned into text. Any failure returns the fixed text ERROR and drops the
        /// agent's message.
        /// </summary>
        public OperationResult FileLevelRestoreListVirtualDisks(BackupLocationBrief backupLocationBrief, ListVirtualDisk listVirtualDisk)
        {
            return Task.UsingDataAccessManger<OperationResult>("FileLevelRestoreListVirtualDisks", serviceProxy =>
            {
                List<VirtualDiskInfo> virtualDisks;

                var listVirtualDisksResult = serviceProxy.ItemLevelRestoreListVirtualDisks(Session.Instance.SessionToken,
                    Session.Instance.FlrConnectedToHost,
                    BackupLocationMapper.MapBackupLocation(backupLocationBrief),
                    listVirtualDisk.VirtualDiskPath,
                    DateTime.Parse(listVirtualDisk.Timestamp),
                    listVirtualDisk.Password,
                    listVirtualDisk.Encrypted,
                    out virtualDisks,
                    listVirtualDisk.HostType);

                if (listVirtualDisksResult.ReturnResult == AgentServiceReturnResult.Success)
                {
                    var servicedVirtualDiskInfo = virtualDisks.Select(x => new ServiceVirtualDiskInfo
                    {
                        CreatedSize = x.CreatedSize,
                        DateTime = x.DateTime,
                        DisplayName = x.DisplayName,
                        DynamicallySized = x.DynamicallySized,
                        GenerationId = x.GenerationId.ToString(),
                        ParentDisplayName = x.ParentDisplayName,
                        ParentPath = x.ParentPath,
                        Path = x.Path,
                        VirtualDiskId = x.VirtualDiskId,
                        VolumeHasDynamicDisk = x.VolumeHasDynamicDisk,
                    });

                    return new OperationResult<IEnumerable<ServiceVirtualDiskInfo>>
                    {
                        Success = true,
                        Data = servicedVirtualDiskInfo
                    };
                }

                return OperationResult.Failed("ERROR");
            });
        }
        
        
        /// <summary>
        /// Parses Timestamp with the same DateTime.Parse rule. Unlike the partition methods, a
        /// failed open returns null instead of a failed OperationResult, so callers must handle a
        /// null result.
        /// </summary>
        public OperationResult FileLevelRestoreOpenVirtualDisk(OpenVirtualDisk openVirtualDisk)
        {
            return Task.UsingDataAccessManger<OperationResult>("FileLevelRestoreOpenVirtualDisk", serviceProxy =>
            {
                string openedVirtualDiskId;

                var openVirtualDiskResult = serviceProxy.ItemLevelRestoreOpenVirtualDisk(Session.Instance.SessionToken,
                    Session.Instance.FlrConnectedToHost,
                    openVirtualDisk.VirtualDiskPath,
                    DateTime.Parse(openVirtualDisk.Timestamp),
                    openVirtualDisk.Password, 
                    openVirtualDisk.Directory,
                    openVirtualDisk.Encrypted,
                    out openedVirtualDiskId,
                    openVirtualDisk.HostType);
                
                if (openVirtualDiskResult.ReturnResult == AgentServiceReturnResult.Success)
                {
                    return OperationResult.Ok(openedVirtualDiskId);
                }

                return null;
            });
        }
        
        /// <summary>
        /// Returns null on failure. On success, each PartitionInfo is copied field by field into a
        /// PartitionBrief, the same mapping FileLevelRestoreSessionInfo uses for nested partitions.
        /// </summary>
        public IEnumerable<PartitionBrief> FileLevelRestoreListValidPartitions(string virtualDiskId)
        {
            return Task.UsingDataAccessManger<IEnumerable<PartitionBrief>>("FileLevelRestoreListValidPartitions", serviceProxy =>
            {
                List<PartitionInfo> partitions;

                var listValidPartitionsResult = serviceProxy.ItemLevelRestoreListValidPartitions(Session.Instance.SessionToken, Session.Instance.FlrConnectedToHost,
                    virtualDiskId, out partitions);

                if (listValidPartitionsResult.ReturnResult == AgentServiceReturnResult.Success)
                {

                    return partitions.Select(partitionInfo => new PartitionBrief
                    {
                        VirtualDiskId = partitionInfo.VirtualDiskId,
                        PartitionNumber = partitionInfo.PartitionNumber,
                        DisplayNumber = partitionInfo.DisplayNumber,
                        Letter = partitionInfo.Letter,
                        PartitionStyle = partitionInfo.PartitionStyle,
                        Guid = partitionInfo.Guid,
                        Type = partitionInfo.Type,
                        IsSystem = partitionInfo.IsSystem,
                        IsReadOnly = partitionInfo.IsReadOnly,
                        IsHidden = partitionInfo.IsHidden,
                        IsCheckedByFileSystem = partitionInfo.IsCheckedByFileSystem
                    });
                }
                return null;
            });
        }

        /// <summary>
        /// A successful call can still carry isOpened false; that flag is passed through as the
        /// result data and is not treated as a failure.
        /// </summary>
        public OperationResult FileLevelRestoreOpenPartition(PartitionBrief partitionBrief)
        {
            return Task.UsingDataAccessManger<OperationResult>("FileLevelRestoreOpenPartition", serviceProxy =>
            {
                bool isOpened;

                var openPartitionResult = serviceProxy.ItemLevelRestoreOpenPartition(Session.Instance.SessionToken, Session.Instance.FlrConnectedToHost,
                    partitionBrief.VirtualDiskId, partitionBrief.PartitionNumber,
                    out isOpened);

                if (openPartitionResult.ReturnResult == AgentServiceReturnResult.Success)
                {
                    return OperationResult.Ok(isOpened);
                }
                return OperationResult.Failed("Open partition failed");
            });
        }

        /// <summary>
        /// Returns null without touching the cache or the agent when there is no session token or
        /// no connected restore host. Otherwise the value comes from Cache.GetValueFor, keyed by
        /// the token and host, with the agent call inside the lambda it receives. An exception
        /// thrown inside the try deletes the cache entry for that same pair and is rethrown.
        /// </summary>
        public IEnumerable<VirtualDiskBrief> FileLevelRestoreSessionInfo()
        {
            if (Session.Instance.SessionToken == null)
            {
                return null;
            }

            if (string.IsNullOrEmpty(Session.Instance.FlrConnectedToHost))
            {
                return null;
            }
            
            return Cache.GetValueFor(Session.Instance.SessionToken, Session.Instance.FlrConnectedToHost, () =>
            {
               return Task.UsingDataAccessManger<IEnumerable<VirtualDiskBrief>>("FileLevelRestoreSessionInfo", serviceProxy =>
                {
                    try
                    {
                       //get info
                       List<VirtualDiskInfo> virtualDisks;
                       var getSessionInfoResult = serviceProxy.ItemLevelRestoreGetSessionInfo(Session.Instance.SessionToken, 
                                                    Session.Instance.FlrConnectedToHost,out virtualDisks);

                       if (getSessionInfoResult.ReturnResult != AgentServiceReturnResult.Success)
                       {
                         // A non-Success result returns null from the lambda rather than throwing,
                         // so the catch below does not run for it.
                         return null;
                       }

                       // The Select is deferred, so the try block covers only the agent call and
                       // building the query. The field copy, including the nested Partitions
                       // projection, runs later when the result is enumerated and falls outside
                       // the catch.
                       return virtualDisks.Select(virtualDisk => new VirtualDiskBrief
                       {
                           DisplayName = virtualDisk.DisplayName,
                           DateTime = virtualDisk.DateTime,
                           GenerationId = virtualDisk.GenerationId.ToString(),
                           Path = virtualDisk.Path,
                           VirtualDiskId = virtualDisk.VirtualDiskId,
                           ParentDisplayName = virtualDisk.ParentDisplayName,
                           ParentPath = virtualDisk.ParentPath,
                           CreatedSize = virtualDisk.CreatedSize,
                           IsReadOnly = virtualDisk.IsReadOnly,
                           IsLoadingOrUnloading = virtualDisk.IsLoadingOrUnloading,
                           DynamicallySized = virtualDisk.DynamicallySized,
                           Partitions = virtualDisk.Partitions.Select(partition => new PartitionBrief
                           {
                               VirtualDiskId = partition.VirtualDiskId,
                               PartitionNumber = partition.PartitionNumber,
                               DisplayNumber = partition.DisplayNumber,
                               Letter = partition.Letter,
                               PartitionStyle = partition.PartitionStyle,
                               Guid = partition.Guid,
                               Type = partition.Type,
                               IsSystem = partition.IsSystem,
                               IsReadOnly = partition.IsReadOnly,
                               IsHidden = partition.IsHidden,
                               IsCheckedByFileSystem = partition.IsCheckedByFileSystem

                           })
                       });
                    }
                    catch (Exception)
                    {
                       Cache.Delete(Session.Instance.SessionToken, Session.Instance.FlrConnectedToHost);
                       throw;
                    }
                     
                });
           });
        }

        /// <summary>
        /// Mirrors FileLevelRestoreOpenPartition: a successful call's isClosed flag becomes the
        /// result data, and any failure gets a fixed message.
        /// </summary>
        public OperationResult FileLevelRestoreClosePartition(PartitionBrief partitionBrief)
        {
            return Task.UsingDataAccessManger<OperationResult>("FileLevelRestoreClosePartition", serviceProxy =>
            {
                bool isClosed;
                var closePartitionResult = serviceProxy.ItemLevelRestoreClosePartition(Session.Instance.SessionToken, Session.Instance.FlrConnectedToHost,
                    partitionBrief.VirtualDiskId, partitionBrief.PartitionNumber, out isClosed);

                if (closePartitionResult.ReturnResult == AgentServiceReturnResult.Success)
                {
                    return OperationResult.Ok(isClosed);
                }
                return OperationResult.Failed("Close partition failed");
            });
        }
        
        public OperationResult FileLevelRestoreEndOperation(string virtualDiskId)
        {
            return Task.UsingDataAccessManger<OperationResult>("FileLevelRestoreEndOperation", sessionProxy =>
            {
                bool success;

                var endOperationResult = sessionProxy.ItemLevelRestoreEndOperation(Session.Instance.SessionToken, Session.Instance.FlrConnectedToHost,
                    virtualDiskId, out success);

                // endOperationResult is not examined, so the result is always Ok with the out
                // flag, whether or not the call succeeded.
                return OperationResult.Ok(success);

            });
        }
        
        /// <summary>
        /// The out success flag is not used; the result is built from the agent return alone. The
        /// destination, domain and credentials are passed straight through from the request.
        /// </summary>
        public OperationResult FileLevelRestoreExtractRuleset(ExtractRuleset extractRuleset)
        {
            return Task.UsingDataAccessManger<OperationResult>("FileLevelRestoreExtractRuleset", serviceProxy =>
            {
                bool success;

                var extractRulesetResult = serviceProxy.ItemLevelRestoreExtractRuleset(Session.Instance.SessionToken, Session.Instance.FlrConnectedToHost,
                    extractRuleset.VirtualDiskId, extractRuleset.Ruleset, extractRuleset.Destination, extractRuleset.Domain, extractRuleset.Username,
                    extractRuleset.Password, out success);
                return OperationResult.Failed(extractRulesetResult);
            });
        }
        
        /// <summary>
        /// Runs three agent steps in order, each only if the previous one returned Success: start
        /// the asynchronous directory listing, end the operation for the virtual disk, then read
        /// its results. The out flag from the start step is not used. On full success, the
        /// directories are projected to name and path pairs; any failure ends in null.
        /// </summary>
        public IEnumerable<FlrDirectoryInfoBrief> FileLevelRestoreListDirectories(ListOnStartUp listOnStartUp)
        {
            return Task.UsingDataAccessManger<IEnumerable<FlrDirectoryInfoBrief>>("FileLevelRestoreListDirectories", serviceProxy =>
            {
                var listDirectoriesAsync = false;
                var listDirectoriesAsyncResult = serviceProxy.ItemLevelRestoreListDirectoriesAsync(Session.Instance.SessionToken, 
                    Session.Instance.FlrConnectedToHost,
                    listOnStartUp.VirtualDiskId, listOnStartUp.InstanceDirectoryPath, out listDirectoriesAsync);

                if (listDirectoriesAsyncResult.ReturnResult == AgentServiceReturnResult.Success)
                {
                    var success = false;
                    var endOperationResult = serviceProxy.ItemLevelRestoreEndOperation(Session.Instance.SessionToken, Session.Instance.FlrConnectedToHost, 
                        listOnStartUp.VirtualDiskId,out success);

                    if (endOperationResult.ReturnResult == AgentServiceReturnResult.Success)
                    {

                        FileLevelRestoreResult getResults;

                        var getResultsResult = serviceProxy.ItemLevelRestoreGetResults(Session.Instance.SessionToken, Session.Instance.FlrConnectedToHost
                               , listOnStartUp.VirtualDiskId, out getResults);

                        if (getResultsResult.ReturnResult == AgentServiceReturnResult.Success)
                        {
                            return getResults.Directories.Select(directoryInfo => new FlrDirectoryInfoBrief
                            {
                                DirectoryName = directoryInfo.DirectoryName,
                                DirectoryPath = directoryInfo.DirectoryPath
                            });
                        }

                        // The trace calls are not in else branches. A failure at a later step
                        // therefore also traces the messages of the earlier steps that succeeded,
                        // before null is returned.
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, getResultsResult.ReturnMessage);
                    }
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, endOperationResult.ReturnMessage);
                }
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, listDirectoriesAsyncResult.ReturnMessage);
                return null;
            });
        }

        /// <summary>
        /// Follows the same start, end-operation, get-results order as
        /// FileLevelRestoreListDirectories, but lists files under instanceDirectoryPath.Value. The
        /// results are converted with Mapper.Map into FlrFileLevelRestoreResultBrief. A failure at
        /// any of the three steps returns the fixed text Server Error without the agent's message.
        /// </summary>
        public OperationResult FileLevelRestoreListFiles(string virtualDiskId, StringBrief instanceDirectoryPath)
        {
            return Task.UsingDataAccessManger<OperationResult>("FileLevelRestoreListFiles", serviceProxy =>
            {
                var listFilesAsync = false;
                var listFilesAsyncResult=  serviceProxy.ItemLevelRestoreListFilesAsync(Session.Instance.SessionToken, Session.Instance.FlrConnectedToHost,
                    virtualDiskId, instanceDirectoryPath.Value, out listFilesAsync);

                if (listFilesAsyncResult.ReturnResult == AgentServiceReturnResult.Success)
                {
                    var success = false;
                    var endOperationResult = serviceProxy.ItemLevelRestoreEndOperation(Session.Instance.SessionToken, Session.Instance.FlrConnectedToHost,
                        virtualDiskId, out success);

                    if (endOperationResult.ReturnResult == AgentServiceReturnResult.Success)
                    {
                        FileLevelRestoreResult getResults;

                        var getResultsResult = serviceProxy.ItemLevelRestoreGetResults(Session.Instance.SessionToken, Session.Instance.FlrConnectedToHost,
                            virtualDiskId, out getResults);

                        if (getResultsResult.ReturnResult == AgentServiceReturnResult.Success)
                        {
                            return OperationResult.Ok(
                                Mapper.Map<FileLevelRestoreResult, FlrFileLevelRestoreResultBrief>(getResults)
                            );
                        }
                    }
                    return OperationResult.Failed("Server Error");
                }
                return OperationResult.Failed("Server Error");
            });
        }
    }
}
