/*
 * Serves the user interface's requests for VM backup settings, guest-agent installs, the
 * CDP-enabled VM count and backup location pools. Each request is forwarded to the agent service
 * and the reply is turned into a SimpleResponse whose payload is JSON, a count or an empty string.
 * Each method opens one connection through the proxy with the session's connection details and
 * token. It makes its agent calls inside the callback, copies the replies into captured locals,
 * and checks their status only after the callback returns. Inside the callback a failed call
 * returns early so later calls are skipped, and the outer code maps that failure to a specific
 * error code. Exceptions are traced and mapped to a separate code rather than rethrown. The
 * service runs as one instance with concurrent calls, so these methods keep per-request state in
 * locals, not fields.
 */
using Lannoto.Contracts.Data.Services;
using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Web;

using Lannoto.Common.Tracing;
using Lannoto.Contracts.Mappers.BackupData;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Data.Installers;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;

using Lannoto.Constants;
using Lannoto.Services.Agent.Interface;
using Lannoto.Contracts;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Resources.Strings;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Newtonsoft.Json.Serialization;
using LannotoProxy = Lannoto.Services.UserInterface.Interface;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Interfaces.Overrides;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

using WelleRix.Contracts.Dto;
using BackupLocationPool = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPool;
using ClusterHostVmIdentifier = Lannoto.Vmb.SharedContracts.Data.Config.ClusterHostVmIdentifier;
using ClusterType = Lannoto.Vmb.SharedContracts.Data.HostManagement.ClusterType;
using HostCluster = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostCluster;
using NetworkCredential = Lannoto.Vmb.SharedContracts.Data.Config.NetworkCredential;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, MaxItemsInObjectGraph = 656360)]
    public partial class UserInterfaceService : IUserInterfaceService, IUserInterfaceProduct, IUserInterfaceConnectivity, IUserInterfaceJobHandling, IUserInterfaceDashboard, IUserInterfaceHosts, IUserInterfaceVirtualMachineSummary, IUserInterfaceReporting, IUserInterfaceNotifications, IUserInterfaceBackupScheduling, IUserInterfaceSandboxRestore, IUserInterfaceBackupLocationPools, IUserInterfaceBackupLocations, IUserInterfaceBackupRetention, IUserInterfaceDriveExclusion, IUserInterfaceFileExplorer, IUserInterfaceMasterEncryptionKey, IUserInterfaceRestore, IUserInterfaceFileLevelRestore, IUserInterfaceInstantBoot, IUserInterfaceExchangeItemLevelRestore, IUserInterfaceNotificationSettings, IUserInterfaceOffsiteCopySettings, IUserInterfaceStartFromScratch, IUserInterfaceFreeSpaceWizard, IUserInterfaceRdfShrink, IUserInterfaceLicensing, IUserInterfaceCentralMonitoringConsole, IUserInterfaceLiveChat, IUserInterfaceErrorReporting, IUserInterfaceAdvancedSettings, IUserInterfaceCloudManagementConsole, IUserInterfaceDataVerification, IUserInterfaceMaintenance, IUserInterfaceReplication, IUserInterfaceProxySettings, IUserInterfaceProfileMigration
    {
        /// <summary>
        /// Receives traces of caught exceptions and of reset-flag failures, and is handed to
        /// ResponseMapper.MapFail when an agent call returns a failure.
        /// </summary>
        private readonly ILogProvider logProvider;
        private readonly IUiProviderFactory providerFactory;
        private readonly IFileProtector fileProtector;
        private readonly IOverrideProvider overrideProvider;
        /// <summary>
        /// Opens a connection to the agent service and runs the given callback against its client;
        /// every method below makes its agent calls through this.
        /// </summary>
        private readonly IProxyHelper<IAgentService> proxy;
        private readonly ICommunicationSecurityProvider communicationSecurityProvider;

        /// <summary>
        /// Builds one host entry per distinct host database id, each holding its virtual machines
        /// sorted by label, and returns the list as JSON. Both agent calls must succeed; the
        /// cluster query asks only for the hyperconverged type, and the matching cluster is passed
        /// to the mapper with each host.
        /// </summary>
        public SimpleResponse RetrieveVirtualMachineBackupSettings()
        {
            try
            {
                var backupSettingsBriefs = new List<SummaryHostBackupSettingsBrief>();
                var hostClusters = new List<HostCluster>();
                var virtualMachineSummaries = new List<VirtualMachineSummary>();
                GetVirtualMachineBySummaryResultBaseMessage getVirtualMachineBySummaryResult = null;
                BaseMessage configGetClustersByTypeResult = null;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    // Every VM summary is fetched first; a failure here skips the cluster query
                    // entirely.
                    getVirtualMachineBySummaryResult = serviceProxy.GetVirtualMachineBySummary(Session.Instance.SessionToken);
                    if (getVirtualMachineBySummaryResult.ReturnResult != ServiceReturnResult.SUCCESS)
                    {
                        return;
                    }

                    configGetClustersByTypeResult = serviceProxy.ConfigGetClustersByType(Session.Instance.SessionToken, ClusterType.Hyperconverged);
                    if (configGetClustersByTypeResult.ReturnResult != ServiceReturnResult.SUCCESS)
                    {
                        return;
                    }

                    // The cast relies on a successful cluster reply being a
                    // ConfigGetClustersByTypeResult; the lists are copied only once both calls
                    // have succeeded.
                    hostClusters = ((ConfigGetClustersByTypeResult)configGetClustersByTypeResult).ClustersGroupingHosts;
                    virtualMachineSummaries = getVirtualMachineBySummaryResult.VirtualMachineSummaries;
                });

                // Checked before the cluster result because when this call fails the cluster query
                // never ran, configGetClustersByTypeResult is still null, and reading it would
                // throw.
                if (getVirtualMachineBySummaryResult.ReturnResult != ServiceReturnResult.SUCCESS)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_092", ServiceReturnResult.EXCEPTION_ERROR, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, getVirtualMachineBySummaryResult);
                }

                if (configGetClustersByTypeResult.ReturnResult != ServiceReturnResult.SUCCESS)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_341", ServiceReturnResult.EXCEPTION_ERROR, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, configGetClustersByTypeResult);
                }

                // First pass creates one brief per host, matched on brief Id against HostDbId
                // ignoring case, so summaries with HostDbId "H1", "h1" and "H2" give two briefs.
                foreach (var virtualMachineSummary in virtualMachineSummaries)
                {
                    if (!backupSettingsBriefs.Any(hostBackupSettingsBrief => string.Equals(hostBackupSettingsBrief.Id, virtualMachineSummary.HostDbId, StringComparison.CurrentCultureIgnoreCase)))
                    {
                        // A summary whose cluster id is not in the hyperconverged list gets null
                        // here, and null is what the mapper receives.
                        var hostCluster = hostClusters.FirstOrDefault(p => string.Equals(p.Id, virtualMachineSummary.ClusterDbId, StringComparison.CurrentCultureIgnoreCase));
                        var hostToAdd = VirtualMachineSummaryMapper.MapBackupSettingsHost(virtualMachineSummary, hostCluster);

                        if (string.IsNullOrEmpty(hostToAdd.HostLabel))
                        {
                            // In case the host was removed but it still has VMs under protection the virtual machine summary won't be null, but we won't have the Host label
                            // we only need an identifier, we can use the host system id to find the host label in this case
                            var vmSummary = virtualMachineSummaries.FirstOrDefault(p => string.Equals(p.HostSystemId, virtualMachineSummary.HostSystemId, StringComparison.CurrentCultureIgnoreCase));
                            if (vmSummary is not null)
                            {
                                // The match is the first summary in list order with the same host
                                // system id, and its label is copied as it stands.
                                hostToAdd.HostLabel = vmSummary.HostLabel;
                            }
                        }

                        // Only the first summary seen for a host creates its brief, so that
                        // summary decides the host's cluster and label.
                        backupSettingsBriefs.Add(hostToAdd);
                    }
                }

                // Second pass fills each brief with VM settings, grouping summaries by the same
                // case-insensitive HostDbId match and ordering them by label with the default
                // string comparer.
                foreach (var hostBackupSettingsBrief in backupSettingsBriefs)
                {
                    var targetHostId = hostBackupSettingsBrief.Id;
                    foreach (var virtualMachineSummary in virtualMachineSummaries.Where(vs => string.Equals(vs.HostDbId, targetHostId, StringComparison.CurrentCultureIgnoreCase)).OrderBy(vs => vs.VirtualMachineLabel))
                    {
                        hostBackupSettingsBrief.VirtualMachines.Add(VirtualMachineSummaryMapper.MapVmBackupSettings(virtualMachineSummary));
                    }
                }

                // The payload is the JSON of the brief list; with no summaries at all it is an
                // empty JSON array.
                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(backupSettingsBriefs));
            }
            catch (Exception ex)
            {
                // The exception is traced here, and MapFail then receives null in place of the log
                // provider.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_093", ServiceReturnResult.EXCEPTION_ERROR, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", null);
            }
        }

        /// <summary>
        /// Creates VMs that have no id yet, then writes backup settings for every brief and sets
        /// reset flags for the VMs in resetFlagBriefs, all on one long-timeout connection.
        /// finalBatch is passed only to the reset-flag call.
        /// </summary>
        public SimpleResponse UpsertVirtualMachineBackupSettings(List<BackupSettingsBrief> backupSettingsBriefs, List<ResetFlagBrief> resetFlagBriefs, bool finalBatch)
        {
            try
            {
                // Settings for the upsert are keyed by VM id; new VMs are also keyed by their stub
                // so they can be created before the upsert.
                var backupSettingsToUpdate = new Dictionary<string, VirtualMachineBackupSettingsDei>();
                var backupSettingsToCreate = new Dictionary<object, VirtualMachineBackupSettingsDei>();
                var clusterHostVmIdentifiers = new List<ClusterHostVmIdentifier>();

                foreach (var backupSettingsBrief in backupSettingsBriefs)
                {
                    var vmInfo = VirtualMachineMapper.MapBackupSettings(backupSettingsBrief);
                    // Every written setting is stamped with the latest backup version format.
                    vmInfo.BackupVersionFormat = BackupVersionFormatMapper.LatestBackupVersionFormat;

                    // A VM without an id gets a new GUID, written back into the caller's brief, so
                    // the create call and the settings upsert carry the same id.
                    if (string.IsNullOrEmpty(backupSettingsBrief.VirtualMachineId))
                    {
                        backupSettingsBrief.VirtualMachineId = Guid.NewGuid().ToString();
                        backupSettingsToCreate.Add(VirtualMachineMapper.GetStub(backupSettingsBrief), vmInfo);
                    }

                    // Every brief is upserted, new ones included; Dictionary.Add throws on a
                    // repeated id, and the catch block then returns code 135.
                    backupSettingsToUpdate.Add(backupSettingsBrief.VirtualMachineId, vmInfo);
                }

                var createError = false;
                var updateError = false;
                ServiceReturn createVirtualMachinesResult = null;
                ServiceReturn upsertVirtualMachineBackupSettingsResult = null;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    // Runs even when no VM is new, with an empty list; creation precedes the
                    // settings upsert, which also carries the new ids.
                    createVirtualMachinesResult = serviceProxy.ConfigCreateVirtualMachines(
                        Session.Instance.SessionToken,
                        backupSettingsToCreate.Select(x => (VirtualMachineDei)x.Key).ToList(),
                        false,
                        out _
                    );

                    // A failed create skips the settings and reset-flag calls and is reported as
                    // code 133 with the agent's own return result.
                    if (createVirtualMachinesResult.ReturnResult != ServiceReturnResult.SUCCESS)
                    {
                        createError = true;
                        return;
                    }

                    upsertVirtualMachineBackupSettingsResult = serviceProxy.ConfigUpsertVirtualMachineBackupSettings(Session.Instance.SessionToken, backupSettingsToUpdate, false);
                    if (upsertVirtualMachineBackupSettingsResult.ReturnResult != ServiceReturnResult.SUCCESS)
                    {
                        updateError = true;
                        return;
                    }

                    // Reset flags are requested only after both writes succeeded, one identifier
                    // per reset brief.
                    clusterHostVmIdentifiers.AddRange(
                        resetFlagBriefs.Select(x => new ClusterHostVmIdentifier
                        {
                            ClusterId = x.ClusterId,
                            HostId = x.HostId,
                            VirtualMachineSystemId = x.VirtualMachineSystemId
                        }));
                    var upsertResetFlagPermissionGrantedResult = serviceProxy.ConfigUpsertResetFlagPermissionGranted(Session.Instance.SessionToken, clusterHostVmIdentifiers, resetVmChangeTracking: true, resetVmVssAgentInstallationStatus: true, increaseResetVmChangeTrackingAttempts: true, increaseVmVssAgentInstallationAttempts: true, finalBatch);
                    // A reset-flag failure is only traced; the method still reports success.
                    if (upsertResetFlagPermissionGrantedResult.ReturnResult != ServiceReturnResult.SUCCESS)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, upsertResetFlagPermissionGrantedResult.ReturnMessage);
                    }
                }, null, ServiceTimeoutType.Long);

                // At most one of the two flags can be true, because the callback returns right
                // after setting either.
                if (createError)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_133", createVirtualMachinesResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, createVirtualMachinesResult);
                }

                if (updateError)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_134", upsertVirtualMachineBackupSettingsResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, upsertVirtualMachineBackupSettingsResult);
                }

                // Success carries an empty payload.
                return ResponseMapper.MapSuccess(string.Empty);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_135", ServiceReturnResult.EXCEPTION_ERROR, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", null);
            }
        }

        /// <summary>
        /// Asks the agent to install the guest agent on each VM in the briefs with that VM's
        /// credentials; a failed reply and an exception both give code 403.
        /// </summary>
        public SimpleResponse PushVssAgent(List<BackupSettingsBrief> backupSettingsBriefs)
        {
            try
            {
                ServiceReturn result = null;
                // Built eagerly with ToList, so a null username throws in Trim before any
                // connection opens. The username and domain are trimmed but the password is sent
                // as given; a null or empty domain becomes null, so "  corp " is sent as "corp"
                // and "" as null.
                var parameters = backupSettingsBriefs.Select(
                    backupSettingsBrief => new VssAgentInstallParameters
                    {
                        Credentials = new NetworkCredential(null, backupSettingsBrief.VssAgentUsername.Trim(), backupSettingsBrief.VssAgentPassword,
                            string.IsNullOrEmpty(backupSettingsBrief.VssAgentDomain) ? null : backupSettingsBrief.VssAgentDomain.Trim()),
                        HostId = backupSettingsBrief.HostId,
                        VmDbId = backupSettingsBrief.VirtualMachineId,
                        VmSystemId = backupSettingsBrief.VirtualMachineSystemId
                    }).ToList();

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    result = serviceProxy.InstallGuestAgent(Session.Instance.SessionToken, parameters);
                });

                // Only SUCCESS maps to success; any other reply becomes a fixed EXCEPTION_ERROR
                // failure instead of the agent's result.
                return result.ReturnResult == ServiceReturnResult.SUCCESS ? ResponseMapper.MapSuccess(string.Empty) : ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_403", ServiceReturnResult.EXCEPTION_ERROR, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", null);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_403", ServiceReturnResult.EXCEPTION_ERROR, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", null);
            }
        }

        /// <summary>
        /// Returns the number of VMs with CDP enabled as text, so a count of 3 gives the payload
        /// "3".
        /// </summary>
        public SimpleResponse GetNumberOfVmsWithCdpEnabled()
        {
            try
            {
                ServiceReturn<int> virtualMachineWithCdpCountResult = null;
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    virtualMachineWithCdpCountResult = serviceProxy.GetVirtualMachineWithCdpCount(Session.Instance.SessionToken);
                });

                if (virtualMachineWithCdpCountResult.ReturnResult == ServiceReturnResult.SUCCESS)
                {
                    var vmCountWithCdp = virtualMachineWithCdpCountResult.ReturnData;
                    return ResponseMapper.MapSuccess(vmCountWithCdp.ToString());
                }
                else
                {
                    // A non-success reply gives code 463, while an exception gives 464.
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_463", ServiceReturnResult.EXCEPTION_ERROR, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", null);
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_464", ServiceReturnResult.EXCEPTION_ERROR, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", null);
            }
        }

        /// <summary>
        /// Passes no primary filter, so all pools are returned; only this entry point can also
        /// attach VM summaries.
        /// </summary>
        public SimpleResponse GetAllBackupLocationPools(bool mapSubscribers, bool mapVirtualMachineSummaries = false)
        {
            return HandleGettingBackupLocationPools(mapSubscribers, mapVirtualMachineSummaries: mapVirtualMachineSummaries);
        }

        /// <summary>
        /// Filters pools by the primary flag and never attaches VM summaries.
        /// </summary>
        public SimpleResponse GetBackupLocationPools(bool isPrimary, bool mapSubscribers)
        {
            return HandleGettingBackupLocationPools(mapSubscribers, isPrimary);
        }

        /// <summary>
        /// Fetches either all pools (isPrimary null) or those matching the flag, plus VM summaries
        /// when asked, then sorts and maps them into briefs returned as JSON. Both a pool failure
        /// and a summary failure are reported with code 184.
        /// </summary>
        private SimpleResponse HandleGettingBackupLocationPools(bool mapSubscribers, bool? isPrimary = null, bool mapVirtualMachineSummaries = false)
        {
            try
            {
                var backupLocationPools = new List<BackupLocationPool>();
                var summaryVirtualMachines = new List<VirtualMachineSummary>();
                GetBackupLocationPoolsResultBaseMessage backupLocationPoolsResult = null;
                GetVirtualMachineBySummaryResultBaseMessage summaryResult = null;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    if (isPrimary is null)
                    {
                        backupLocationPoolsResult = serviceProxy.GetAllBackupLocationPools(Session.Instance.SessionToken, mapSubscribers: mapSubscribers);
                    }
                    else
                    {
                        backupLocationPoolsResult = serviceProxy.GetBackupLocationPools(Session.Instance.SessionToken, (bool)isPrimary, mapSubscribers);
                    }

                    // Summaries are fetched only when asked; if that call fails the callback
                    // returns before copying the pools.
                    if (mapVirtualMachineSummaries)
                    {
                        summaryResult = serviceProxy.GetVirtualMachineBySummary(Session.Instance.SessionToken);
                        if (summaryResult.ReturnResult != ServiceReturnResult.SUCCESS)
                        {
                            return;
                        }
                    }

                    // The pools are copied whether or not the pool call succeeded; its status is
                    // checked only after the callback.
                    backupLocationPools = backupLocationPoolsResult.BackupLocationPools;
                    if (summaryResult is not null)
                    {
                        summaryVirtualMachines = summaryResult.VirtualMachineSummaries;
                    }
                });

                // Checked before the pool status, so when both calls fail the summary reply is the
                // one reported.
                if (mapVirtualMachineSummaries && summaryResult.ReturnResult != ServiceReturnResult.SUCCESS)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_184", summaryResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, summaryResult);
                }

                // Without summaries the mapper gets an empty list. Sorting and mapping run before
                // the pool status is checked, but their output is returned only on success.
                var backupLocationPoolBriefs = BackupLocationMapper.MapBackupLocationPoolBriefs(SortBackupLocationPools(backupLocationPools), summaryVirtualMachines);
                return backupLocationPoolsResult.ReturnResult != ServiceReturnResult.SUCCESS ?
                    ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_184", backupLocationPoolsResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, backupLocationPoolsResult) :
                    ResponseMapper.MapSuccess(JsonConvert.SerializeObject(backupLocationPoolBriefs));
            }
            catch (Exception ex)
            {
                // Exceptions from the calls, sorting or mapping all give code 185.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_185", ServiceReturnResult.EXCEPTION_ERROR, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", null);
            }
        }
    }
}
