/*
 * Implements the host-management operations of the user interface service. Each public method
 * wraps one or more agent-service calls in IPService.Invoke, passing the current session token,
 * and maps the returned records into UI briefs or connection details. Values produced inside the
 * Invoke callback are written to local variables captured by the lambda and read after Invoke
 * returns. Successful changes are followed by configuration-change log entries and UI push
 * notifications, and updates and removals also refresh the display-settings cache. The connection,
 * authentication, install and version checks start from a default Success/Unknown detail, which is
 * replaced only when the agent call produced a return value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Agent.Interface;
using Lannoto.Agent.Interface.Data;
using Lannoto.Base.Providers;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Installers;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Vmware;
using Lannoto.Resources.Strings;
using Lannoto.UI.Service.Helpers;
using Lannoto.UI.Service.Interface;
using Lannoto.UI.Service.Interface.Dto;
using Lannoto.UI.Service.Mappers;
using ErrorMessage = Lannoto.Contracts.Data.Messages.ErrorMessage;
using HostClusterBrief = Lannoto.UI.Service.Interface.Dto.HostClusterBrief;

namespace Lannoto.UI.Service
{
    public partial class UserInterfaceService : IUserInterfaceService
    {
        /// <summary>
        /// Adds a host, or reactivates an existing host with the same name, and returns whether the
        /// store reported success. A host found by name is reused when it is already in the
        /// requested cluster or is marked removed: it is un-removed, moved to the brief's cluster,
        /// saved and given a trial key. A live host with that name in another cluster raises the
        /// cluster-error flag and leaves success false. Otherwise a new host is created, and each
        /// created host gets a trial key.
        /// </summary>
        public bool AddHost(HostBrief hostBrief)
        {
            bool success = false;
            bool clusterError = false;
            AgentServiceReturn queryResult = null;
            AgentServiceReturn dbResult = null;

            // Starts as the caller's id and is replaced by the stored host's id on reuse or
            // creation, so the push notification names the record that was actually saved.
            string hostId = hostBrief.Id;

            // All lookups and writes run inside one callback, and each return from the lambda ends
            // the work for that case.
            IPService.Invoke(serviceProxy =>
            {
                queryResult = serviceProxy.ConfigHostExists(Session.Instance.SessionToken, new List<string>() { hostBrief.HostName }, out var justUserHosts);

                if (queryResult.ReturnResult == AgentServiceReturnResult.Success)
                {
                    if (justUserHosts.Any())
                    {
                        // Only the first match is used, since the lookup asked about a single host
                        // name.
                        var existingHost = justUserHosts.First().Value;

                        if (existingHost.ClusterId == hostBrief.ClusterId || existingHost.Removed)
                        {
                            // The host is mapped to a brief so its flags can be changed, then
                            // mapped back to a record for the update.
                            var host = HostMapper.Map(existingHost);
                            host.Removed = false;
                            host.ClusterId = hostBrief.ClusterId;
                            hostId = host.Id;
                            // The update reports its outcome through the ref success flag, which
                            // is the value this method returns.
                            dbResult = serviceProxy.ConfigUpdateHosts(Session.Instance.SessionToken, new List<HostDei>() { HostMapper.Map(host, null) }, ref success);
                            serviceProxy.GenerateAndAssignTrialKey(Session.Instance.SessionToken, HostMapper.MapHost(host), out var trialLicense);
                            return;
                        }

                        clusterError = true;
                        return;
                    }

                    // The two false flags are passed to the create call unchanged, and the created
                    // records come back through createdHosts.
                    dbResult = serviceProxy.ConfigCreateHosts(Session.Instance.SessionToken, new List<HostDei>() { HostMapper.Map(hostBrief, null) }, false, false, out var createdHosts);

                    var hostDeis = createdHosts.ToList();
                    // Success here means at least one host record came back, regardless of the
                    // code in dbResult.
                    success = hostDeis.Any();

                    if (success)
                    {
                        hostId = hostDeis.First().Id;
                    }

                    // Trial keys are assigned only when the create call itself reported Success.
                    if (dbResult.ReturnResult == AgentServiceReturnResult.Success)
                    {
                        foreach (var hostDei in hostDeis)
                        {
                            serviceProxy.GenerateAndAssignTrialKey(Session.Instance.SessionToken, HostMapper.MapHost(hostDei), out var hostTrialLicense);
                        }
                    }
                }

            });

            // The push runs after Invoke returns, and only when a host was saved.
            if (success)
            {
                PushNotificationHelper.PushAdd().Host(hostId);
            }

            return success;
        }

        /// <summary>
        /// Update the host brief together with the specified cluster credentials
        /// </summary>
        /// <param name="hostBrief">the host brief of the host used to discover the cluster</param>
        /// <param name="pushNotifications">list of hosts that will need to be pushed after the host brief and cluster credentials are saved</param>
        /// <returns>empty string on success, the error message on failure</returns>
        public string UpdateHostAndCluster(HostBrief hostBrief, List<string> pushNotifications)
        {
            string error = string.Empty;
            string message;//for logging
            AgentServiceReturn result = null;
            bool updateSuccess = false;

            // The two branches are exclusive. With a management-server connection, the brief's
            // ports and credentials are written onto the host's cluster and the host record is not
            // saved. Otherwise the host brief is saved and the hosts named in pushNotifications
            // are reported as pushed.
            IPService.Invoke(serviceProxy =>
            {
                //use the cluster credentials
                if (hostBrief.UseManagementServerConnection)
                {
                    //update the management server credentials
                    var serviceReturn = serviceProxy.ConfigGetCluster(Session.Instance.SessionToken, hostBrief.ClusterId, out var hostClusterEntity, false);

                    // If the cluster lookup fails or returns nothing, result stays null and the
                    // method returns the error text.
                    if (serviceReturn.ReturnResult == AgentServiceReturnResult.Success && hostClusterEntity != null)
                    {
                        var updatedCluster = HostMapper.MapCluster(hostClusterEntity);

                        //update cluster credentials
                        updatedCluster.ClusterPorts = hostBrief.HostPorts;
                        updatedCluster.Domain = hostBrief.Domain;
                        updatedCluster.Username = hostBrief.Username;
                        updatedCluster.Password = hostBrief.Password;
                        updatedCluster.SsoAddress = hostBrief.SsoAddress;

                        //Save the DEI object
                        result = serviceProxy.ConfigUpdateCluster(Session.Instance.SessionToken, updatedCluster, ref updateSuccess);
                    }
                }
                else
                {
                    //save the new host brief
                    result = serviceProxy.ConfigUpdateHosts(Session.Instance.SessionToken, new List<HostDei>() { HostMapper.Map(hostBrief, null) }, ref updateSuccess);

                    // The names are resolved to host records, and the pushed notification is sent
                    // only when this lookup succeeds, whatever the outcome of the host update.
                    var pushServiceReturn = serviceProxy.ConfigGetHostsByNames(Session.Instance.SessionToken, out var hostsToPush, pushNotifications);

                    if (pushServiceReturn.ReturnResult == AgentServiceReturnResult.Success)
                    {
                        serviceProxy.NotifyHostPushed(Session.Instance.SessionToken, hostsToPush.ToList());
                    }
                }
            });

            // The cache is refreshed after every call, whether or not the update succeeded.
            DisplaySettings.GetInstance().RefreshCache();

            //return an empty error string on success or the error message on failure
            if (result != null && result.ReturnResult == AgentServiceReturnResult.Success)
            {
                // Success is judged only on result, so in the host branch a failed push lookup
                // still counts as success.
                message = Resource.Notifications_AgentHostUpdatedDescriptionPrefix + $@" {hostBrief.HostName}.";
                logProvider.LogMessage(message, LogEntryType.ConfigurationChange);

                PushNotificationHelper.PushHostUpdated().Host(hostBrief.Id);
            }
            else
            {
                // Unlike the success log message, this error text is a literal string and is not
                // taken from the resources.
                error = $@"Could not update agent host {hostBrief.HostName}";
            }

            return error;
        }

        /// <summary>
        /// Loads the host, changes only its label and saves it back, returning the ref success flag
        /// set by the update. When the load fails, the failure is mapped to error code
        /// ALTERR_USERINTERFACESERVICE_055 as an error page alert, and false is returned.
        /// </summary>
        public bool RenameHost(string hostId, string newLabel)
        {
            bool success = false;

            IPService.Invoke(serviceProxy =>
            {
                var serviceReturn = serviceProxy.ConfigGetHost(Session.Instance.SessionToken, hostId, true, out var existingHost);

                if (serviceReturn.ReturnResult == AgentServiceReturnResult.Success)
                {
                    var hostBrief = HostMapper.Map(existingHost);

                    hostBrief.HostLabel = newLabel;

                    var updateRequest = serviceProxy.ConfigUpdateHosts(Session.Instance.SessionToken, new List<HostDei>() { HostMapper.Map(hostBrief, null) }, ref success);
                }
                else
                {
                    ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_055", serviceReturn.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, serviceReturn);
                }
            });

            return success;
        }

        /// <summary>
        /// Runs virtual-machine discovery over the hosts known to the configuration and flags them
        /// in the UI as being discovered while it runs. Discovery errors are collected into
        /// errorList, which is not read afterwards, and the method returns true whatever the
        /// outcome.
        /// </summary>
        public bool DiscoverHosts()
        {
            var errorList = new SortedList<String, ErrorMessage>();
            var hostIds = new List<string>();

            IPService.Invoke(serviceProxy =>
            {
                if (!hostIds.Any())
                {
                    // Passing justUserConfigured false widens the query beyond hosts configured by
                    // the user.
                    serviceProxy.ConfigGetHosts(Session.Instance.SessionToken, out var availableHosts, justUserConfigured: false);
                    hostIds.AddRange(availableHosts.Select(host => host.ID));
                }

                //show the "Discovery in progress" column in the UI
                HostIssue.DiscoveryInProgress(hostIds, true);

                // Discovery is skipped when no hosts exist, but the in-progress flag is still set
                // and cleared around this point.
                if (hostIds.Any())
                { var result = serviceProxy.DiscoverAndInsertVirtualMachines(Session.Instance.SessionToken, hostIds, ref errorList, true); }

                //hide the "Discovery in progress" column in the UI
                HostIssue.DiscoveryInProgress(hostIds, false);
            });

            return true;
        }

        /// <summary>
        /// Deletes the hosts with the given ids, passing an empty cluster-id list, and returns the
        /// ref success flag set by the delete call. The cache is refreshed either way, while the
        /// log text and the removal push depend on the call's return result.
        /// </summary>
        public bool RemoveHosts(List<string> hostIds)
        {
            var success = false;
            List<string> clusterIds = new List<string>();
            AgentServiceReturn result = null;

            string message;

            IPService.Invoke(serviceProxy =>
            {
                result = serviceProxy.ConfigDeleteHosts(Session.Instance.SessionToken, hostIds, clusterIds, ref success);
            });

            DisplaySettings.GetInstance().RefreshCache();

            if (result != null && result.ReturnResult == AgentServiceReturnResult.Success)
            {
                // For ids a and b, the message is the resource prefix followed by " : a, b".
                message = Resource.Controller_HostNamesRemovedDescriptionPrefix + @" : " + string.Join(", ", hostIds);
                logProvider.LogMessage(message, LogEntryType.ConfigurationChange);

                PushNotificationHelper.HostRemoved(hostIds);
            }
            else
            {
                // A failure is also logged as a configuration change, but no push is sent.
                message = $"Could not remove specified agent hosts according to list: {string.Join(", ", hostIds)}";
                logProvider.LogMessage(message, LogEntryType.ConfigurationChange);
            }

            return success;
        }

        /// <summary>
        /// Asks the agent to test the connection to the host described by the brief. When no return
        /// value came back, the default Success/Unknown details are returned unchanged.
        /// </summary>
        public AdditionalHostConnectionDetails TestHostConnection(HostBrief hostBrief)
        {
            AdditionalHostConnectionDetails connection = new AdditionalHostConnectionDetails(ConnectionStatus.Success, FailedConnectionReason.Unknown);
            AgentServiceReturn connectionResult = null;
            HostConnectionResponse hostConnection = null;

            IPService.Invoke(serviceProxy =>
            {
                connectionResult = serviceProxy.TestMachineConnectionStatus(Session.Instance.SessionToken, HostMapper.MapHost(hostBrief), out hostConnection);
            });

            if (connectionResult != null)
            {
                // The mapping combines the return code with the response details filled in by the
                // test call.
                connection = MappingProvider.Map(connectionResult, hostConnection);
            }

            return connection;
        }

        /// <summary>
        /// Authenticates against the host. The token the agent returns is not used here, and only
        /// the return code is mapped onto the default details.
        /// </summary>
        public AdditionalHostConnectionDetails AuthenticateHost(HostBrief hostBrief)
        {
            AdditionalHostConnectionDetails connection = new AdditionalHostConnectionDetails(ConnectionStatus.Success, FailedConnectionReason.Unknown);
            AgentServiceReturn authenticationResult = null;
            string authenticationToken = null;

            IPService.Invoke(serviceProxy =>
            {
                authenticationResult = serviceProxy.Authenticate(Session.Instance.SessionToken, HostMapper.MapHost(hostBrief), ref authenticationToken);
            });

            if (authenticationResult != null)
            {
                connection = MappingProvider.Map(authenticationResult, connection);
            }

            return connection;
        }

        /// <summary>
        /// Tests remote access to the machine at the brief's address using its credentials. The
        /// returned details are mapped from whichever agent call ran last.
        /// </summary>
        public AdditionalHostConnectionDetails TestConnectionToMachine(HostBrief hostBrief, bool checkExistence)
        {
            AdditionalHostConnectionDetails connection = new AdditionalHostConnectionDetails(ConnectionStatus.Success, FailedConnectionReason.Unknown);
            AgentServiceReturn connectionResult = null;
            HostConnectionResponse hostConnectionResponse = null;
            AgentServiceReturn existsResult = null;
            Dictionary<int, Host> existingHosts = null;
            bool agentAlreadyInstalled = false;

            IPService.Invoke(serviceProxy =>
            {
                //test the connection to the machine
                connectionResult = serviceProxy.TestConnectionToMachine(Session.Instance.SessionToken, hostBrief.HostAddress, hostBrief.Username, hostBrief.Password, hostBrief.Domain, ref hostConnectionResponse);

                //if the test succeed, Lannoto Subagent is returned as successfully installed and this is not Add mode check if the host exists already
                if (connectionResult.ReturnResult == AgentServiceReturnResult.Success && checkExistence)
                {
                    // This overwrites the connection result, so from here the mapped details
                    // describe the installed-agent check rather than the connection test.
                    connectionResult = serviceProxy.IsAgentInstalled(Session.Instance.SessionToken, hostBrief.HostAddress, hostBrief.Username, hostBrief.Password, hostBrief.Domain, ref agentAlreadyInstalled);

                    //test if the agent is already installed on the remote host this would indicate manual deployment
                    if (connectionResult.ReturnResult == AgentServiceReturnResult.Success && agentAlreadyInstalled == false)
                    {
                        //query if host already exist in database
                        existsResult = serviceProxy.ConfigHostExists(Session.Instance.SessionToken, new List<string>() { hostConnectionResponse.MachineName }, out existingHosts);
                    }
                }
            });

            if (connectionResult != null)
            {
                connection = MappingProvider.Map(connectionResult, hostConnectionResponse);
            }

            return connection;
        }

        /// <summary>
        /// Tests the host with the fixed ConnectionsToTest(false, true) selection. The
        /// management-server flag, the hypervisor flag and the host name filled in by the call are
        /// not used; only the return code and the failure reason are mapped.
        /// </summary>
        public AdditionalHostConnectionDetails TestConnectionToHost(HostBrief hostBrief)
        {
            AdditionalHostConnectionDetails connection = new AdditionalHostConnectionDetails(ConnectionStatus.Success, FailedConnectionReason.Unknown);
            AgentServiceReturn connectionResult = null;
            bool successfulConnectionManagementServer = false;
            bool successfulConnectionHypervisor = false;
            FailedHostConnectionReason failedConnection = default(FailedHostConnectionReason);
            string hostName = null;
            ConnectionsToTest connectionsToTest = new ConnectionsToTest(false, true);

            IPService.Invoke(serviceProxy =>
            {
                connectionResult = serviceProxy.TestHostConnection(Session.Instance.SessionToken, HostMapper.MapHost(hostBrief), connectionsToTest, ref successfulConnectionManagementServer, ref successfulConnectionHypervisor, ref failedConnection, ref hostName);
            });

            if (connectionResult != null)
            {
                connection = MappingProvider.Map(connectionResult, failedConnection);
            }

            return connection;
        }

        /// <summary>
        /// Decides whether a host's management server may be registered. It is rejected, with a log
        /// entry, when any registered hypervisor-host cluster already has the brief's
        /// management-server address. Otherwise a dedicated management server is accepted directly.
        /// Any other connection type is accepted only if the address the agent reports for the host
        /// equals the brief's address; a mismatch or a null address is logged and rejected.
        /// </summary>
        public bool IsManagementServerValid(HostBrief hostBrief)
        {
            string message;
            bool isValid = false;
            IEnumerable<HostCluster> hostClusters = null;

            //check existing hosts
            IPService.Invoke(serviceProxy =>
            {
                //Get current registered hypervisor hosts and management servers
                serviceProxy.ConfigGetClustersByType(Session.Instance.SessionToken, ref hostClusters, ClusterType.HypervisorHost);
            });

            // If the query left hostClusters null, the null-conditional yields null and the
            // address counts as new. The comparison uses exact, case-sensitive string Equals.
            HostCluster argumentExistingCluster = hostClusters?.FirstOrDefault(x => x.ClusterAddress.Equals(hostBrief.ManagementServerAddress));

            if (argumentExistingCluster != null)
            {
                //notify with log message
                message = GetManagementServerAlreadyExistingMessage(hostBrief);
                logProvider.LogMessage(message, LogEntryType.ConfigurationChange);
            }
            else
            {
                //success !  in case of dedicated management server we do not expect any inconsistency
                if (hostBrief.HostConnectionType == Contracts.HostConnectionType.ManagementServer)
                {
                    isValid = true;
                }
                else
                {
                    //evaluate if the hosted subagent's management server address and hypervisor management server address are identical
                    string managementServerAddress = GetManagementServerAddress(hostBrief);

                    //success !
                    if (managementServerAddress != null && managementServerAddress.Equals(hostBrief.ManagementServerAddress))
                    { isValid = true; }
                    else
                    {//inconsistency
                     //notify with log message
                        message = string.Format(Resource.NotificationsCenter_ManagementServerAddressInconsistencyError, managementServerAddress);
                        logProvider.LogMessage(message, LogEntryType.ConfigurationChange);
                    }
                }
            }

            return isValid;
        }

        /// <summary>
        /// Returns null when the agent call does not set the address, which IsManagementServerValid
        /// treats as an inconsistency.
        /// </summary>
        string GetManagementServerAddress(HostBrief hostBrief)
        {
            string managementServerAddress = null;

            IPService.Invoke(serviceProxy =>
            {
                serviceProxy.GetManagementServerAddress(Session.Instance.SessionToken, HostMapper.MapHost(hostBrief), ref managementServerAddress);
            });

            return managementServerAddress;
        }

        /// <summary>
        /// Maps the version check's return code together with the upToDate flag, which stays false
        /// if the call never sets it.
        /// </summary>
        public AdditionalHostConnectionDetails IsSubAgentUpToDate(HostBrief hostBrief)
        {
            AdditionalHostConnectionDetails connection = new AdditionalHostConnectionDetails(ConnectionStatus.Success, FailedConnectionReason.Unknown);
            AgentServiceReturn versionResult = null;
            bool upToDate = false;

            IPService.Invoke(serviceProxy =>
            {
                versionResult = serviceProxy.IsSubAgentUpToDate(Session.Instance.SessionToken, HostMapper.MapHost(hostBrief), ref upToDate);
            });

            if (versionResult != null)
            {
                connection = MappingProvider.Map(versionResult, upToDate);
            }

            return connection;
        }

        /// <summary>
        /// Installs the subagent remotely using the brief's address and credentials, passing an
        /// empty string and the host id. Here the domain comes before the username, unlike the
        /// connection-test calls. The cancellation flag and reason set by the call are mapped
        /// together with the return code.
        /// </summary>
        public AdditionalHostConnectionDetails InstallSubAgent(HostBrief hostBrief)
        {
            AdditionalHostConnectionDetails connection = new AdditionalHostConnectionDetails(ConnectionStatus.Success, FailedConnectionReason.Unknown);
            AgentServiceReturn installResult = null;
            bool cancelled = false;
            OperationCancelledReason failedInstall = default(OperationCancelledReason);

            IPService.Invoke(serviceProxy =>
            {
                installResult = serviceProxy.InstallSubAgent(Session.Instance.SessionToken, hostBrief.HostAddress, hostBrief.Domain, hostBrief.Username, hostBrief.Password, ref cancelled, "", hostBrief.Id, ref failedInstall);
            });

            if (installResult != null)
            {
                connection = MappingProvider.Map(installResult, failedInstall, cancelled);
            }

            return connection;
        }

        /// <summary>
        /// Looks up the cluster behind the host's management server and checks which of its hosts
        /// are already configured. On success it returns a new HostBrief mapped from that cluster;
        /// in every other case it returns a brief mapped from the input.
        /// </summary>
        public HostBrief GetVMWareManagementServerDetails(HostBrief hostBrief)
        {
            HostCluster cluster = null;
            AgentServiceReturn clusterResult = null;
            AgentServiceReturn existsResult = null;
            Dictionary<int, Host> existingHosts = null;
            AgentServiceReturnResult returnCode = AgentServiceReturnResult.Success;

            IPService.Invoke(serviceProxy =>
            {
                clusterResult = serviceProxy.GetCluster(Session.Instance.SessionToken, HostMapper.MapHost(hostBrief), ref cluster);

                if (clusterResult.ReturnResult == AgentServiceReturnResult.Success && cluster != null)
                {
                    //Check what server is already a host
                    existsResult = serviceProxy.ConfigHostExists(Session.Instance.SessionToken, cluster.Hosts.Select(host => host.HostName).ToList(), out existingHosts);
                }
            });

            if (clusterResult != null)
            {
                // The existence check's code takes precedence when that check ran. For example, a
                // Success cluster lookup followed by a CredentialsMissing existence query gives
                // CredentialsMissing, and the input brief is returned. With no result at all,
                // returnCode stays Success while cluster is null, so the cluster-not-discovered
                // message is logged.
                returnCode = (existsResult ?? clusterResult).ReturnResult;
            }

            switch (returnCode)
            {
                case AgentServiceReturnResult.CredentialsMissing:
                    logProvider.LogMessage($@"Cannot discover the hosts behind the cluster {hostBrief.ClusterId}, because the credential for this host are missing");
                    break;

                case AgentServiceReturnResult.Success:
                    if (cluster != null)
                    {
                        return Mapping.From(cluster).By.MappingTo<HostBrief>();
                    }
                    else
                    {
                        logProvider.LogMessage($@"Could not discover the cluster behind the management server of the selected cluster {hostBrief.ClusterId}");
                    }
                    break;

                default:
                    // Any other code is logged with error code ALTERR_USERINTERFACESERVICE_056.
                    logProvider.LogMessage(returnCode, "ALTERR_USERINTERFACESERVICE_056", LogEntryType.ConfigurationChange);
                    break;
            }

            //in all other cases we return it in the other format, since not much further action can be taken anyway
            return Mapping.From(hostBrief).By.MappingTo<HostBrief>();
        }

        /// <summary>
        /// Contactenates infos from the host brief to generate a message to inform about the inconsistencies in term of management servers
        /// </summary>
        /// <param name="hostBrief"></param>
        /// <returns></returns>
        string GetManagementServerAlreadyExistingMessage(HostBrief hostBrief)
        {
            // The message for a dedicated management server uses only the label; the message for
            // other types also includes the management-server address.
            return (hostBrief.HostConnectionType == Contracts.HostConnectionType.ManagementServer) ? string.Format(Resource.NotificationsCenter_MgtSrvAlreadyConfiguredMessage, hostBrief.HostLabel) : string.Format(Resource.NotificationsCenter_HyperVHostAlreadyConfiguredMessage, hostBrief.ManagementServerAddress, hostBrief.HostLabel);
        }

        /// <summary>
        /// Returns the raw stored state without the running-state inversion.
        /// </summary>
        public bool GetGlobalState(string name)
        {
            return GetGlobalState(name, false);
        }

        public bool GetGlobalState(string name, bool serviceRunningStateAsTrue)
        {
            bool state = false;
            IPService.Invoke(serviceProxy => { serviceProxy.ConfigGetGlobalState(Session.Instance.SessionToken, name, ref state); });

            if (serviceRunningStateAsTrue)
            {
                // For the agent-running name this returns state itself, and for any other name it
                // returns the negation. For example, another name with state false returns true,
                // and with state true returns false.
                return state == (name == GlobalStateProvider.SERVICE_AGENT_RUNNING); // name strings refers to bool "true" state name or state = true
            }

            return state;
        }

        /// <summary>
        /// Gets the content of the environment list - monitored hosts or discovered then via the management server's capabilities
        /// </summary>
        /// <param name="hostBrief">the example host that will open the portal to the environment definition</param>
        /// <returns></returns>

        public List<HostBrief> DiscoverEnvironment(HostBrief hostBrief)
        {
            List<Host> hosts = null;

            // Returns an empty list, never null, when the agent leaves hosts unset.
            IPService.Invoke(serviceProxy => { serviceProxy.DiscoverEnvironment(Session.Instance.SessionToken, HostMapper.MapHost(hostBrief), ref hosts); });

            return hosts?.Select(host => HostMapper.Map(host)).ToList() ?? new List<HostBrief>();
        }

        /// <summary>
        /// Gets the status of all VMs of the the specified host, or the environment when hostId is not specified
        /// </summary>
        /// <param name="hostId"></param>
        /// <returns></returns>
        public List<SummaryHostBrief> GetVirtualMachinesSummary(string hostId)
        {
            IEnumerable<VirtualMachineSummary> summaryList = null;
            IEnumerable<HostCluster> clusters = null;

            // An empty or null hostId asks for every VM by passing an empty identifier list;
            // otherwise only the given host is queried. Clusters of every type are fetched
            // afterwards so that cluster addresses can be resolved.
            IPService.Invoke(serviceProxy =>
            {
                if (string.IsNullOrEmpty(hostId))
                {
                    serviceProxy.GetVirtualMachineSummary(Session.Instance.SessionToken, new List<ClusterVmIdentifier>(), out summaryList);
                }
                else
                { var vmsResult = serviceProxy.GetVirtualMachineSummaryByHostId(Session.Instance.SessionToken, hostId, ref summaryList); }

                serviceProxy.ConfigGetClustersByType(Session.Instance.SessionToken, ref clusters, ClusterType.None);
            });

            var result = new List<SummaryHostBrief>();
            if (summaryList != null)
            {
                // Summaries are grouped by HostId. The first summary for a host creates its entry,
                // and later summaries with the same HostId append their VMs, briefs and stats. For
                // example, summaries with HostIds A, B, A give two entries, with A holding both
                // sets.
                foreach (var virtualMachineSummary in summaryList)
                {
                    var vmSummary = result.FirstOrDefault(x => x.Id == virtualMachineSummary.HostId);

                    if (vmSummary != null)
                    {
                        vmSummary.VirtualMachines.AddRange(virtualMachineSummary.VirtualMachines);
                        vmSummary.VirtualMachineSummaryBrief.AddRange(Mapping.From(virtualMachineSummary.VirtualMachineSummaryBrief).By.MappingTo<VirtualMachineSummaryBrief>());
                        vmSummary.VirtualMachineSummaryStats.AddRange(Mapping.From(virtualMachineSummary.VirtualMachineSummaryStats).By.MappingTo<VirtualMachineSummaryStats>());
                        continue;
                    }

                    // A cluster id with no matching cluster gives an empty address string.
                    result.Add(new SummaryHostBrief(virtualMachineSummary.HostId, virtualMachineSummary.ClusterId, clusters.FirstOrDefault(x => x.ID == virtualMachineSummary.ClusterId)?.ClusterAddress ?? string.Empty)
                    {
                        HostLabel = virtualMachineSummary.HostLabel,
                        VirtualMachines = virtualMachineSummary.VirtualMachines.ToList(),
                        VirtualMachineSummaryBrief = Mapping.From(virtualMachineSummary.VirtualMachineSummaryBrief).By.MappingTo<VirtualMachineSummaryBrief>().ToList(),
                        VirtualMachineSummaryStats = Mapping.From(virtualMachineSummary.VirtualMachineSummaryStats).By.MappingTo<VirtualMachineSummaryStats>().ToList()
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the VM count for the host, or 0 when the agent call does not set it.
        /// </summary>
        public int GetVirtualMachineCountForHypervisorHost(HostBrief hostBrief)
        {
            int result = 0;
            IPService.Invoke(serviceProxy =>
            {
                var countResult = serviceProxy.GetVirtualMachineCount(Session.Instance.SessionToken, HostMapper.MapHost(hostBrief), ref result);
            });

            return result;
        }
    }
}
