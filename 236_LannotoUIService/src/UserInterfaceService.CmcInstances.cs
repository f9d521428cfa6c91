/*
 * Serves the console's list of monitored agent instances and a per-host view of virtual machine
 * backup settings, returning each result as a JSON string inside a success or failure response.
 * The instance list lives in the shared session and is rebuilt from a protected file on disk when
 * the session holds none. Polling contacts at most five eligible instances per call and records
 * contact times, error counts and exclusion flags on the session entries themselves. A reset
 * method empties both the session lists and the saved file. All access to the session lists that
 * sits inside a lock uses one static lock object.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Authentication;
using System.ServiceModel;
using System.ServiceModel.Security;
using Lannoto.Agent.Interface;
using Lannoto.Agent.Interface.Data;
using Lannoto.Agent.Proxy;
using Lannoto.Base.Configuration;
using Lannoto.Base.Security.Extensions;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Common.Agent;
using Lannoto.Contracts.Data.Configuration;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Operations.UpdateOperations;
using Lannoto.Contracts.Interfaces.VirtualEnvironment.Cluster;
using Lannoto.Contracts.Interfaces.VirtualEnvironment.HostManagement;
using Lannoto.Resources.Strings;
using Lannoto.Contracts.Data.CentralMonitoringConsole;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.UI.Service.Helpers;
using Lannoto.UI.Service.Interface;
using Lannoto.UI.Service.Interface.Dto;
using Lannoto.HBBackup.Service.UI.ProfileWizards.Backup;
using Lannoto.UI.Service.Mappers;

#endregion

namespace Lannoto.UI.Service
{
    /// <summary>
    /// One service object handles every call, and calls may run at the same time, so any session
    /// state touched here can be reached by several threads at once.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple,
                     MaxItemsInObjectGraph = 656360)]
    public class UserInterfaceService : IUserInterfaceService
    {
        private readonly IProviderFactory providerFactory;
        private readonly ILogProvider logProvider;
        private readonly ProxyHelper<IAgentService> proxy;
        /// <summary>
        /// Static, so it is shared by every caller. It guards reads and swaps of the session's
        /// instance and polled lists.
        /// </summary>
        private static readonly object cmcSessionLock = new object();
        
        public SimpleResponse RetrieveAgentInstances()
        {
            try
            {
                // Counts instances actually contacted in this call, and is used to stop after
                // five.
                int updatedEntries = 0;
                var cmcInstancesSummaryBriefResult = new List<CmcInstanceSummaryBrief>();

                List<CmcInstanceBrief> cmcInstances;
                lock (cmcSessionLock)
                {
                    // A null or empty session list means nothing is in memory yet, for example
                    // after the service restarts, so the saved file is tried first.
                    if (Session.Instance.CmcInstances == null || (Session.Instance.CmcInstances.Count <= 0))
                    {
                        // Check whether we have a saved list
                        try
                        {
                           
                            // Reads the saved minified instance list from the console storage path
                            // and reverses its protection. Any failure is logged and rethrown,
                            // which the outer catch turns into the failure response 335.
                            var data = providerFactory.FileProtector.UnprotectAndDeserialize<List<MinifiedCmcInstanceBrief>>(
                                providerFactory.ProfileFolderProvider.ConsoleInstanceDetailsStoragePath);

                            // when loading agents first time after restart there won't be any agents saved but would still return a session with blank agents entry. 
                            if (data == null)
                            {
                                // With no saved data the caller gets an empty JSON array, and the
                                // session stays empty.
                                return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(cmcInstancesSummaryBriefResult));
                            }
                            
                            // instance was saved. recycle session from disk data and reload.
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "CMC Instance or Session Recycle Detected. Reloading Instances.");
                            // Rebuilds full instance entries from the minified data and then sorts
                            // them by agent name, then by the previous instance's backup machine
                            // label when one exists, else by the backup machine.
                            Session.Instance.CmcInstances = CentralMonitoringConsoleMapper.Unwrap(data);
                            Session.Instance.CmcInstances = Session.Instance.CmcInstances.OrderBy(x => x.AgentName)
                                .ThenBy(y => y.PreviousInstance != null ? y.PreviousInstance.BackupMachineLabel : y.BackupMachine)
                                .ToList();

                            // clear polledCmcInstances
                            Session.Instance.PolledCmcInstances = new List<ICmcInstance>();
                        }
                        catch (Exception e)
                        {
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Error Loading CMC Instances. Message: {e.Message}");
                            throw;
                        }
                    }

                    // Create a copy of the list so that modifications to cmcInstances list does not affect the list in session.
                    // Otherwise, the IST.CmcHelper.PollAgentInstances method will not be able to detect any changes in the list brought about by refreshes or save/close of the instances wizards
                    cmcInstances = DeepClone.Copy(Session.Instance.CmcInstances);
                }

                // The clone can be null if the session list was null and the file branch did not
                // return, so an empty JSON array is sent instead.
                if (cmcInstances == null)
                {
                    return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(cmcInstancesSummaryBriefResult));
                }

                // CML is not null

                lock (cmcSessionLock)
                {
                    // The linq will work only when CmcInstanceBrief is ICmcInstance type
                    var cast = new List<ICmcInstance>(cmcInstances.Cast<ICmcInstance>());
                    // Builds the polled list followed by every cloned instance that the polled
                    // list does not already contain.
                    var polledCast = Session.Instance.PolledCmcInstances.Concat(new List<ICmcInstance>(cmcInstances.Where(x => !Session.Instance.PolledCmcInstances.Contains(x)).Cast<ICmcInstance>()));

                    // When every cloned instance has a match in that combined sequence under the
                    // comparer, the polled list is emptied so tracking starts over.
                    if (!cast.Except(polledCast, new CmcEqualityComparer()).Any())
                    {
                        Session.Instance.PolledCmcInstances.Clear();
                    }
                }

                // Walks the session list itself, not the clone, so that contact times, error
                // counts and exclusion flags set below persist in the session between calls.
                // Instances with an upgrade in progress are skipped and never appear in the
                // result.
                foreach (var cmcInstance in Session.Instance.CmcInstances.Where(x => !x.UpgradeInProgress))
                {
                    AgentServiceConnectionDetails connectionDetails = CentralMonitoringConsoleMapper.Map(cmcInstance);
                    RetrieveAgentInstanceResult retrieveAgentInstanceResult = null;
                    bool isProcessed = false;
                    bool retrievalFailed = true;
                    bool communicationErrorOccured = false;
                    // Starts with default details. Each outcome below fills in a connection
                    // status, and only a successful retrieval fills in the rest.
                    var cmcInstanceDetails = new CmcInstance();

                    try
                    {
                        // if the last attempted connect field is null(n > never polled or n <= 1minute), continue

                        DateTime lastAttemptedConnect = cmcInstance.LastAttemptedConnect == null ? new DateTime() : cmcInstance.LastAttemptedConnect.Value;

                        // Excluded instances are never contacted, so they are not marked processed
                        // and are left out of the result.
                        if (!cmcInstance.Exclude)
                        {
                            // The && binds before the ||, so an instance qualifies if it was never
                            // contacted, or its last attempt is over a minute old. For example, a
                            // last attempt 30 seconds ago is skipped and one two minutes ago is
                            // contacted again.
                            if (cmcInstance.LastAttemptedConnect == null || lastAttemptedConnect.AddMinutes(1) < DateTime.Now && lastAttemptedConnect != new DateTime())
                            {
                                isProcessed = true;
                                // The attempt time is stamped before connecting, so an instance
                                // that fails still waits a minute before it is tried again.
                                cmcInstance.LastAttemptedConnect = DateTime.Now;
                                // An exception from this first connection is not caught by the
                                // inner handler, so the outer handlers below classify it as a
                                // certificate or reachability error.
                                proxy.OpenConnection(connectionDetails,
                                    delegate(IAgentService agent)
                                    {
                                        RetrieveAgentInstanceResult result = agent.RetrieveAgentInstance();
                                    });

                                try
                                {
                                    // One connection gathers agent names, the instance, the
                                    // license status and the backup backoff time. All of them are
                                    // fetched before the result is checked.
                                    proxy.OpenConnection(connectionDetails,
                                        delegate(IAgentService agent)
                                        {
                                            RetrieveAgentNamesResult agentNames = agent.RetrieveAgentNames();

                                            retrieveAgentInstanceResult = agent.RetrieveAgentInstance();

                                            LicenseStatus status = agent.RetrieveLicenseStatus().LicenseStatus;

                                            RetrieveBackupBackoffTimeResult backOffTimeResult = agent.RetrieveBackupBackoffTime();

                                            // This return leaves only the delegate. The details
                                            // then keep no data, and the check after the call
                                            // marks them as an error.
                                            if(retrieveAgentInstanceResult.ReturnResult != AgentServiceReturnResult.Success)
                                            {
                                                return;
                                            }
                                            cmcInstanceDetails.ConnectionStatus = CmcConnectionStatus.Success;
                                            cmcInstanceDetails.AgentNames = agentNames;
                                            cmcInstanceDetails.AgentStatus = retrieveAgentInstanceResult.AgentInstance.AgentStatus;
                                            cmcInstanceDetails.LicenseStatus = status;
                                            cmcInstanceDetails.BackupBackoffTime = backOffTimeResult;
                                            // Stamped in UTC, unlike the local time used for the
                                            // contact time.
                                            cmcInstanceDetails.Timestamp = DateTime.UtcNow;
                                        });

                                    if (retrieveAgentInstanceResult.ReturnResult != AgentServiceReturnResult.Success)
                                    {
                                        // The agent answered with a failure code, so this counts
                                        // as a retrieval failure but not as a communication error.
                                        cmcInstanceDetails.ConnectionStatus = CmcConnectionStatus.ErrorSeeDetails;
                                    }
                                    else
                                    {
                                        retrievalFailed = false;
                                    }
                                }
                                catch (Exception)
                                {
                                    // Any exception from the second connection lands here,
                                    // including certificate exceptions, and is recorded as a
                                    // generic communication error.
                                    communicationErrorOccured = true;
                                    cmcInstanceDetails.ConnectionStatus = CmcConnectionStatus.CommunicationError;
                                }
                            }
                        }
                    }
                    catch (MessageSecurityException)
                    {
                        // The service certificate in VM does not match the registered cert
                        communicationErrorOccured = true;
                        // Reached only for exceptions raised outside the inner try, mainly by the
                        // first connection.
                        cmcInstanceDetails.ConnectionStatus = CmcConnectionStatus.ServiceCertificateError;
                    }
                    catch (AuthenticationException)
                    {
                        // The client certificate of the console user does not match with that provided in VM
                        communicationErrorOccured = true;
                        cmcInstanceDetails.ConnectionStatus = CmcConnectionStatus.ClientCertificateError;
                    }
                    catch (Exception)
                    {
                        // vm is not reachable
                        communicationErrorOccured = true;
                        cmcInstanceDetails.ConnectionStatus = CmcConnectionStatus.UnreachableError;
                    }

                    // Failure codes returned by the agent do not raise the count. Only exceptions
                    // do.
                    if (communicationErrorOccured)
                    {
                        // Increment communication error count and if the threshold is reached, mark this VM to be excluded from polling
                        cmcInstance.CommunicationErrorCount += 1;
                        // The count never resets in this method. The fifth communication error,
                        // when the count goes from 4 to 5, excludes the instance from further
                        // polling.
                        if (cmcInstance.CommunicationErrorCount >= 5)
                        {
                            cmcInstance.Exclude = true;
                        }
                    }

                    if (isProcessed)
                    {
                        // Failed or errored instances are mapped through the error mapper with
                        // their status, and successful ones through the normal mapper with the
                        // gathered details.
                        cmcInstancesSummaryBriefResult.Add(retrievalFailed ? CentralMonitoringConsoleMapper.MapError(cmcInstance, cmcInstanceDetails) : CentralMonitoringConsoleMapper.Map(cmcInstance, cmcInstanceDetails));
                        updatedEntries++;
                        lock (cmcSessionLock)
                        {
                            // Added under the lock because other calls may read or clear the
                            // polled list at the same time.
                            Session.Instance.PolledCmcInstances.Add(cmcInstance);
                        }
                        // Caps each call at five contacted instances. The rest wait for a later
                        // call, and skipped or excluded ones do not count toward the cap.
                        if (updatedEntries >= 5)
                        {
                            break;
                        }
                    }
                }

                return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(cmcInstancesSummaryBriefResult));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                // Any unhandled failure, including the rethrown load error, is logged and reported
                // as failure 335 with an empty detail text.
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_335", AgentServiceReturnResult.UnhandledException, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }

        /// <summary>
        /// Wipes all console instance state in memory and on disk, so the next retrieval finds an
        /// empty session and reads back an empty saved list.
        /// </summary>
        public SimpleResponse StartCmcFromScratch()
        {
            try
            {
                // Both session lists and the file are reset inside the same lock, so a concurrent
                // retrieval sees either the old state or the fully reset one.
                lock (cmcSessionLock)
                {
                    // Reset session Cml
                    Session.Instance.CmcInstances = new List<CmcInstanceBrief>();

                    // clear polledCmcInstances
                    Session.Instance.PolledCmcInstances = new List<ICmcInstance>();

                    try
                    {
                        // Clear the disk information too
                        var cmcInstancesBrief = CentralMonitoringConsoleMapper.Minify(new List<CmcInstanceBrief>());
                        // Overwrites the saved file with an empty minified list rather than
                        // deleting it. A write failure is logged and rethrown, which gives failure
                        // 337.
                        providerFactory.FileProtector.SerializeAndProtect(cmcInstancesBrief, providerFactory.ProfileFolderProvider.ConsoleInstanceDetailsStoragePath);

                    }
                    catch (Exception e)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Error Saving CMC Instance List. Message: {e.Message}");
                        throw;
                    }
                }

                // On success the response carries an empty string, not JSON.
                return ResponseMapper.MapSuccess(string.Empty);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_337", AgentServiceReturnResult.UnhandledException, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }

        /// <summary>
        /// Builds a list of hosts, each holding its virtual machines' backup settings, from one
        /// agent connection that returns all VM summaries and all clusters.
        /// </summary>
        public SimpleResponse RetrieveVirtualMachineBackupSettings()
        {
            try
            {
                List<SummaryHostBackupSettingsBrief> summaryHostBackupSettingsBriefs = new List<SummaryHostBackupSettingsBrief>();
                List<HostCluster> hostClusters = new List<HostCluster>();
                List<VirtualMachineSummary> virtualMachineSummaries = new List<VirtualMachineSummary>();
                VirtualMachineListResult getVirtualMachineBySummaryResult = null;
                RetrieveClustersResult configGetClustersByTypeResult = null;

                // The only way this can fail is if the user has restarted the ui service, while still having the console open
                // That would leave a blank session cml in session, which would cause all these list operations to fail with NRE.

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                                     delegate(IAgentService agent)
                                     {
                                         getVirtualMachineBySummaryResult = agent.RetrieveVirtualMachineSummaries();
                                         // Cluster type None is used to fetch every cluster, and
                                         // that includes standalone hosts.
                                         configGetClustersByTypeResult = agent.RetrieveClusters(HostContextClusterType.None); // retrieve all clusters, which will include standalone hosts 
                                     });

                // Each result is checked on its own, so a VM summary failure reports 092 and a
                // cluster failure reports 341, and both are logged along with the failing result.
                if (getVirtualMachineBySummaryResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_092", AgentServiceReturnResult.UnhandledException, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, getVirtualMachineBySummaryResult);
                }

                if (configGetClustersByTypeResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_341", AgentServiceReturnResult.UnhandledException, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, configGetClustersByTypeResult);
                }

                virtualMachineSummaries = getVirtualMachineBySummaryResult.VirtualMachineSummaries;
                hostClusters = configGetClustersByTypeResult.HostClusters;

                // Create summary host enteries
                foreach (VirtualMachineSummary virtualMachineSummary in virtualMachineSummaries)
                {
                    // Adds one host entry per distinct host id, in the order hosts first appear.
                    // For example, VMs A on host 1, B on host 2 and C on host 1 give hosts 1 and
                    // 2.
                    if (!summaryHostBackupSettingsBriefs.Any(x => x.Id == virtualMachineSummary.HostInstanceId))
                    {
                        // The cluster match may be null when no cluster has the VM's cluster id.
                        // The mapper receives it as it is.
                        HostCluster relatedCluster = hostClusters.FirstOrDefault(x => x.HostClusterId == virtualMachineSummary.ClusterId);
                        SummaryHostBackupSettingsBrief hostToAdd = VirtualMachineSummaryMapper.MapBackupSettingsHost(virtualMachineSummary, relatedCluster);

                        // HostLabel/name is populated by virtual machine summary. If we are here that means we could not find a match for vmService with instanceid.
                        // This implies that the host has none of the reachable (non shared) virtual machines. Populate hostlabel from any of the summaries
                        // Hostname in summary host is populated by virtual machine summary's hostlabel. Not always the actual hostname, but doesn't matter because it will just be used on frontend for display
                        if (string.IsNullOrEmpty(hostToAdd.HostLabel))
                        {
                            // Looks for any summary on the same host id to borrow a host label,
                            // and the label stays empty if none matches.
                            VirtualMachineSummary matchedVirtualMachineSummaryWithSameHostAndValidHostname = virtualMachineSummaries.FirstOrDefault(x => x.HostInstanceId == hostToAdd.Id);
                            if (matchedVirtualMachineSummaryWithSameHostAndValidHostname != null)
                            {
                                hostToAdd.HostLabel = matchedVirtualMachineSummaryWithSameHostAndValidHostname.HostLabel;
                            }
                        }

                        summaryHostBackupSettingsBriefs.Add(hostToAdd);
                    }
                }

                // Create summary and detail vm entries under each host
                foreach (SummaryHostBackupSettingsBrief summaryHostBackupSettingsBrief in summaryHostBackupSettingsBriefs)
                {
                    var targetHostId = summaryHostBackupSettingsBrief.Id;
                    // Each host's VMs are sorted by VM name, so in the example above host 1 lists
                    // A and then C.
                    List<VirtualMachineSummary> vmsInHost = virtualMachineSummaries.Where(x => x.HostInstanceId == targetHostId).OrderBy(x => x.VmName).ToList();

                    foreach (VirtualMachineSummary vmInHost in vmsInHost)
                    {
                        summaryHostBackupSettingsBrief.VirtualMachines.Add(VirtualMachineSummaryMapper.MapVmBackupSettings(vmInHost));
                    }
                }

                return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(summaryHostBackupSettingsBriefs));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                // Any exception, such as a null result from the connection, is logged and reported
                // as failure 093.
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_093", AgentServiceReturnResult.UnhandledException, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }
    }
}
