/*
 * Host-setup calls for the UI service. Each method sends a request built from a HostBrief or a
 * list of host IDs to the agent service inside a proxy.OpenConnection callback. It passes
 * Session.Instance.AgentServiceConnectionDetails, then reads the agent's results from locals the
 * callback captured and turns them into a SimpleResponse through ResponseMapper. Failures are
 * handled at three levels: an agent return other than Success maps to one resource code, a
 * reported connection or install reason maps to another, and most methods trace an exception and
 * map it to a ServiceError code. Several methods also set or clear HostIssue progress flags for
 * discovery or installing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceProcess;
using Lannoto.Agent.Interface;
using Lannoto.Agent.Interface.Data;
using Lannoto.Agent.Proxy;
using Lannoto.Base.Utilities.Crypto;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Base.Utilities.Networking;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Agent;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Vmware;
using Lannoto.Contracts.Data.Installers;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Logging;
using Lannoto.Providers.Security;
using Lannoto.UI.Service.Helpers;
using Lannoto.UI.Service.Interface;
using Lannoto.UI.Service.Interface.Dto;
using Lannoto.UI.Service.Mappers;
using Lannoto.UI.Service.Providers;
using Lannoto.Base.ServiceLib;

namespace Lannoto.UI.Service
{
    public partial class UserInterfaceService : IUserInterfaceService
    {
        #region " SETUP "

        /// <summary>
        /// Asks the agent to discover unconfigured virtual machines on the given hosts. The
        /// per-host error list is serialized to JSON in both the success and the warning response,
        /// so the caller can show partial failures even when the overall call succeeded.
        /// </summary>
        public Lannoto.UI.Service.Interface.Dto.SimpleResponse DiscoverUnconfiguredVirtualMachines(List<string> hostIds)
        {
            try
            {
                // Created here because the agent fills it through an out parameter inside the
                // callback. Being a SortedList keyed by string, it serializes in key order.
                SortedList<string, ErrorMessage> errorList = new SortedList<string, ErrorMessage>();
                // A non-null default, so the ReturnResult check below has an object to read.
                AgentServiceReturn result = new AgentServiceReturn();


                // The agent call runs inside the callback and writes into the captured result and
                // errorList. Both locals are only read after OpenConnection has returned.
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate(IAgentService iAgentService)
                {
                    result = iAgentService.DiscoverUnconfiguredVirtualMachines(Session.Instance.AgentServiceConnectionDetails, hostIds, out errorList);
                }, null, AgentServiceClientManager.AgentServiceTimeoutType.Default_CommsToAgent_Timeout);

                // A non-Success agent return is mapped with Warning rather than Error severity. It
                // still carries the error list JSON and the agent result for logging.
                return result.ReturnResult == AgentServiceReturnResult.Success ? 
                    ResponseMapper.MapSuccess(new JsonSerializer().Serialize(errorList)) : 
                    ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_057", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Warning, new JsonSerializer().Serialize(errorList), logProvider, MethodBase.GetCurrentMethod().Name, result);
            }
            catch (Exception ex)
            {
                // Clears the discovery-in-progress flag for every requested host, so a failed call
                // does not leave them marked that way.
                HostIssue.DiscoveryInProgress(hostIds, false);
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                // The exception path sends an empty payload with ServiceError, so the caller gets
                // no error list in this case.
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_058", AgentServiceReturnResult.ServiceError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }

        /// <summary>
        /// Asks the agent to refresh outdated host status information and returns nothing. The
        /// agent's return value is discarded and exceptions are only traced, so callers cannot tell
        /// whether the refresh ran.
        /// </summary>
        public void GetHostStatuses()
        {
            try
            {
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate(IAgentService iAgentService)
                {
                    iAgentService.RefreshOutdatedHostStatusInformation(Session.Instance.AgentServiceConnectionDetails);
                }, null, AgentServiceClientManager.AgentServiceTimeoutType.Default_CommsToAgent_Timeout);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// Tests the agent's connection to one host. Only when the agent reports NotFailed does it
        /// authenticate against the host and store the token in hostBrief. hostBrief is changed in
        /// place and returned as JSON on every success path, with its flags set from the failure
        /// reason. The discovery flag set at the start is cleared before each of the four returns,
        /// including the exception path.
        /// </summary>
        public Lannoto.UI.Service.Interface.Dto.SimpleResponse TestMachineConnectionStatus(Lannoto.UI.Service.Interface.Dto.HostBrief hostBrief)
        {
            try 
            {
                //Set hosts to 'discovery in progress' so that they cannot be deleted before discovery has completed
                HostIssue.DiscoveryInProgress(new List<string>{ hostBrief.Id }, true);

                // When the address is recognised as local, HypervisorAddress is overwritten before
                // ToHostConnectionDetails builds the request, so the agent receives LOCALHOST.
                // localMachine later also stops the install and update prompts for this host.
                bool localMachine = NetworkingUtilities.IsLocalIpAddress(hostBrief.HostAddress);
                if (localMachine) hostBrief.HypervisorAddress = "LOCALHOST";

                HostConnectionResponse hostConnection = new HostConnectionResponse();
                AgentServiceReturn connectionResult = null;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate(IAgentService iAgentService)
                {
                    // Passes true as the last argument; TestHostOnline passes false to the same
                    // agent call.
                    connectionResult = iAgentService.TestMachineConnectionStatus(Session.Instance.AgentServiceConnectionDetails, hostBrief.ToHostConnectionDetails(), out hostConnection, true);
                }, null, AgentServiceClientManager.AgentServiceTimeoutType.Default_CommsToAgent_Timeout);

                if (connectionResult.ReturnResult == AgentServiceReturnResult.Success)
                {
                    // Only NotFailed goes on to authentication. Every other reason falls through
                    // to the switch, and the host is reported without a new token.
                    if (hostConnection.FailedHostConnectionReason == FailedHostConnectionReason.NotFailed)
                    {
                        String authenticationToken = string.Empty;
                        AgentServiceReturn authenticationResult = null;

                        // A second, separate OpenConnection call. It runs only after the
                        // connection test returned Success with NotFailed.
                        proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate(IAgentService iAgentService)
                        {
                            authenticationResult = iAgentService.AuthenticateAgentOnHost(Session.Instance.AgentServiceConnectionDetails, hostBrief.ToHostAuthenticationDetails(), out authenticationToken);
                        }, null, AgentServiceClientManager.AgentServiceTimeoutType.Default_CommsToAgent_Timeout);

                        // A failed authentication does not fail the response. ConnectionSuccess is
                        // still set true below, while Authenticated and AuthenticationToken keep
                        // whatever values hostBrief arrived with.
                        if (authenticationResult.ReturnResult == AgentServiceReturnResult.Success)
                        {
                            hostBrief.Authenticated = true;
                            hostBrief.AuthenticationToken = authenticationToken;
                        }

                        hostBrief.ConnectionSuccess = true;
                        hostBrief.ConnectionFailedReason = string.Empty;
                        hostBrief.ShowInstall = false;
                        hostBrief.ShowUpdate = false;

                        // Cleared before serializing, so the returned JSON reflects the state
                        // after discovery ends.
                        HostIssue.DiscoveryInProgress(new List<string> { hostBrief.Id }, false);

                        return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(hostBrief));
                    }

                    // Sets the UI flags for each failure reason. A reason with no case here, such
                    // as NonAdminCredentials, leaves hostBrief's flags as they arrived and still
                    // returns success.
                    switch (hostConnection.FailedHostConnectionReason)
                    {
                        // A mismatch and a connection error are treated the same: not connected,
                        // not authenticated, no install or update offered, and the message comes
                        // from resource key 290.
                        case FailedHostConnectionReason.ConnectionMismatch:
                        case FailedHostConnectionReason.ConnectionError:
                            {
                                hostBrief.ConnectionSuccess = false;
                                hostBrief.ConnectionFailedReason = Utilities.GetResource(typeof(Lannoto.Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_290");
                                hostBrief.ShowInstall = false;
                                hostBrief.ShowUpdate = false;
                                hostBrief.Authenticated = false;
                                break;
                            }

                        // A badly configured host counts as connected but not authenticated. It
                        // gets the resource 064 message and is offered neither install nor update.
                        case FailedHostConnectionReason.BadlyConfiguredHost:
                            {
                                hostBrief.ConnectionSuccess = true;
                                hostBrief.ConnectionFailedReason = Utilities.GetResource(typeof(Lannoto.Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_064");
                                hostBrief.ShowInstall = false;
                                hostBrief.ShowUpdate = false;
                                hostBrief.Authenticated = false;
                                break;
                            }

                        // Version mismatch counts as connected and authenticated. ShowUpdate is
                        // true only for a remote host, so a local host gets no update prompt.
                        case FailedHostConnectionReason.VersionMismatch:
                            {
                                hostBrief.ConnectionSuccess = true;
                                hostBrief.ConnectionFailedReason = Utilities.GetResource(typeof(Lannoto.Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_292");
                                hostBrief.ShowInstall = false;
                                hostBrief.ShowUpdate = !localMachine;
                                hostBrief.Authenticated = true;
                                break;
                            }

                        // An unreachable host is reported as connected and authenticated with the
                        // same message key as a connection error. ShowInstall is true only when
                        // the host is not local.
                        case FailedHostConnectionReason.ConnectionFailedHostUnreachable:
                        {
                            hostBrief.ConnectionSuccess = true;
                            hostBrief.ConnectionFailedReason = Utilities.GetResource(typeof(Lannoto.Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_290");
                            hostBrief.ShowInstall = !localMachine;
                            hostBrief.ShowUpdate = false;
                            hostBrief.Authenticated = true;
                            break;
                        }
                    }

                    HostIssue.DiscoveryInProgress(new List<string> { hostBrief.Id }, false);

                    // Every reason other than NotFailed still returns MapSuccess. The failure
                    // travels inside the serialized hostBrief, not as a failed response.
                    return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(hostBrief));
                }

                HostIssue.DiscoveryInProgress(new List<string> { hostBrief.Id }, false);

                // Only a non-Success agent return produces a failed response here, and it carries
                // the agent result for logging.
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_060", connectionResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, connectionResult); 
            }
            catch (Exception ex)
            {
                // Cleared again here because the flag is set at the very start of the try, before
                // any agent call that can throw.
                HostIssue.DiscoveryInProgress(new List<string> { hostBrief.Id }, false);

                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_061", AgentServiceReturnResult.ServiceError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }

        /// <summary>
        /// Checks whether a host answers and, when the session's licence has the individual host
        /// licensing capability, lists hosts that already exist. checkExistence decides whether
        /// those existing hosts block the result. It returns the agent's machine name on success;
        /// otherwise it returns a code chosen from the version, connection or existing-host state.
        /// </summary>
        public Lannoto.UI.Service.Interface.Dto.SimpleResponse TestHostOnline(Lannoto.UI.Service.Interface.Dto.HostBrief hostBrief, Boolean checkExistence)
        {
            try 
            { 
                HostConnectionResponse hostConnectionResponse = new HostConnectionResponse();
                AgentServiceReturn connectionResult = null;

                // A non-null default for when the licensing branch is skipped. In that case its
                // default ReturnResult decides the existence checks below.
                AgentServiceReturn existsResult = new AgentServiceReturn();
                // Stays empty when the licensing branch is skipped, so the Count checks below then
                // see no hosts.
                Dictionary<int, Host> existingHosts = new Dictionary<int, Host>();

                // Set inside the callback when the agent reports VersionMismatch. It is checked
                // first afterwards, ahead of the connection result itself.
                Boolean agentAlreadyInstalled = false;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate(IAgentService iAgentService)
                {
                    //just testing online status
                    connectionResult = iAgentService.TestMachineConnectionStatus(Session.Instance.AgentServiceConnectionDetails, hostBrief.ToHostConnectionDetails(), out hostConnectionResponse, false);

                    //check for existing hosts against individual licensing
                    if(connectionResult.NewSessionInformation.LicenceCapabilities.HasCapability(PermissionCheck.Capabilities.DepracatedIndividualHostLicensing))
                    {
                        // Runs in the same callback after the connection test, because the licence
                        // check above reads the session information that test returned.
                        existsResult = iAgentService.ListExistingHosts(Session.Instance.AgentServiceConnectionDetails, out existingHosts);
                        // A badly configured host with no existing hosts forces InvalidInput. With
                        // checkExistence true this makes otherHostsExist true and fails the
                        // Success test at the final existence check, so such a call ends with code
                        // 070.
                        if (hostConnectionResponse.FailedHostConnectionReason == FailedHostConnectionReason.BadlyConfiguredHost && existingHosts.Count == 0)
                        {
                            existsResult.ReturnResult = AgentServiceReturnResult.InvalidInput;
                        }
                    }
                    
                    //Agent installed and not upgraded
                    if (hostConnectionResponse.FailedHostConnectionReason == FailedHostConnectionReason.VersionMismatch) agentAlreadyInstalled = true;
                    
                }, null, AgentServiceClientManager.AgentServiceTimeoutType.Default_CommsToAgent_Timeout);

                // A reported version mismatch always fails with 062, whatever the connection
                // result or checkExistence.
                if (agentAlreadyInstalled)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_062", connectionResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, connectionResult);
                }

                if (connectionResult.ReturnResult == AgentServiceReturnResult.Success)
                {
                    // True only when checkExistence is set and either the listing did not succeed
                    // or some listed host fails IsHostUnderTest. Example: listing Success with two
                    // hosts, one of which fails the test, gives true; listing Success with zero
                    // hosts gives false.
                    Boolean otherHostsExist = checkExistence &&
                        (existsResult.ReturnResult != AgentServiceReturnResult.Success ||
                         (existingHosts.Count != 0 && !existingHosts.Values.All(host => IsHostUnderTest(host, hostBrief))));

                    if (!otherHostsExist)
                    {
                        // Reached only when no other host blocks. The payload is the machine name
                        // the agent reported.
                        if (hostConnectionResponse.FailedHostConnectionReason == FailedHostConnectionReason.NotFailed)
                        {
                            return ResponseMapper.MapSuccess(hostConnectionResponse.MachineName);
                        }

                        // Stays empty for a reason with no case, such as NonAdminCredentials, and
                        // MapFail then receives that empty code.
                        String exceptionCode = "";

                        switch (hostConnectionResponse.FailedHostConnectionReason)
                        {
                            case FailedHostConnectionReason.ConnectionMismatch: exceptionCode = "ALTERR_USERINTERFACESERVICE_063"; break;
                            case FailedHostConnectionReason.BadlyConfiguredHost: exceptionCode = "ALTERR_USERINTERFACESERVICE_064"; break;
                            case FailedHostConnectionReason.VersionMismatch: exceptionCode = "ALTERR_USERINTERFACESERVICE_065"; break;
                            case FailedHostConnectionReason.ConnectionFailedHostUnreachable: exceptionCode = "ALTERR_USERINTERFACESERVICE_066"; break;
                            case FailedHostConnectionReason.ConnectionError: exceptionCode = "ALTERR_USERINTERFACESERVICE_067"; break;
                        }

                        return ResponseMapper.MapFail(exceptionCode, connectionResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, connectionResult);
                    }
                }

                // Reached when the connection result was not Success or other hosts exist. The
                // payload lists every existing host key as JSON, not only the hosts other than the
                // one under test.
                if (checkExistence && existsResult.ReturnResult == AgentServiceReturnResult.Success && existingHosts.Count != 0)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_069", existsResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, new JsonSerializer().Serialize(existingHosts.Keys.ToList()), logProvider, MethodBase.GetCurrentMethod().Name, existsResult); 
                }
                
                // Fallback for the cases not covered above, such as a listing that did not succeed
                // while checkExistence is set.
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_070", connectionResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, connectionResult); 
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                // Any exception, including one thrown inside the callback, ends with ServiceError
                // and an empty payload.
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_071", AgentServiceReturnResult.ServiceError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }

        /// <summary>
        /// Tests the hypervisor connection, the management server connection, or both, and returns
        /// the agent's host name when every connection that was asked for succeeds.
        /// </summary>
        public Lannoto.UI.Service.Interface.Dto.SimpleResponse TestHostConnection(Lannoto.UI.Service.Interface.Dto.HostBrief hostBrief)
        {
            try
            {
                String hostName = string.Empty;
                AgentServiceReturn connectionResult = null;

                Boolean successfulConnectionManagementServer = false;
                Boolean successfulConnectionHypervisor = false;

                // Passed as an out argument, so its value after the callback comes from the agent;
                // it only selects a code when the connection counts as failed.
                FailedHostConnectionReason failedConnection = FailedHostConnectionReason.ConnectionError;

                // Not using the management server tests Hypervisor only. Using it on a managed
                // host tests both. Using it on an unmanaged host tests ManagementServer only.
                ConnectionsToTest connectionsToTest = ConnectionsToTest.Hypervisor;

                if (hostBrief.UseManagementServerConnection)
                {
                    connectionsToTest = hostBrief.IsManaged ? ConnectionsToTest.HypervisorAndManagementServer : ConnectionsToTest.ManagementServer;
                }
                
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate(IAgentService iAgentService)
                {
                    connectionResult = iAgentService.TestHostConnection(Session.Instance.AgentServiceConnectionDetails, hostBrief.ToHostConnectionDetails(), connectionsToTest,
                    out hostName, out successfulConnectionManagementServer, out successfulConnectionHypervisor, out failedConnection);

                }, null, AgentServiceClientManager.AgentServiceTimeoutType.Default_CommsToAgent_Timeout);


                // Success is judged by the same three cases that chose connectionsToTest, so only
                // the requested connections count. For example, UseManagementServerConnection true
                // with IsManaged false needs only successfulConnectionManagementServer.
                Boolean connectionSuccess;
                if (!hostBrief.UseManagementServerConnection)
                {
                    connectionSuccess = successfulConnectionHypervisor;
                }
                else if (hostBrief.UseManagementServerConnection && !hostBrief.IsManaged)
                {
                    connectionSuccess = successfulConnectionManagementServer;
                }
                else
                {
                    connectionSuccess = successfulConnectionHypervisor && successfulConnectionManagementServer;
                }

                if (connectionResult.ReturnResult == AgentServiceReturnResult.Success)
                {
                    if (!connectionSuccess)
                    {
                        String exceptionCode = "";

                        // NotFailed can still land here when the agent reports no failure reason
                        // but a required connection flag is false. That case gets its own code,
                        // 068.
                        switch (failedConnection)
                        {
                            case FailedHostConnectionReason.ConnectionMismatch: exceptionCode = "ALTERR_USERINTERFACESERVICE_063";  break;
                            case FailedHostConnectionReason.BadlyConfiguredHost: exceptionCode = "ALTERR_USERINTERFACESERVICE_064"; break;
                            case FailedHostConnectionReason.VersionMismatch: exceptionCode = "ALTERR_USERINTERFACESERVICE_065"; break;
                            case FailedHostConnectionReason.NonAdminCredentials: exceptionCode = "ALTERR_USERINTERFACESERVICE_409"; break;
                            case FailedHostConnectionReason.ConnectionFailedHostUnreachable: exceptionCode = "ALTERR_USERINTERFACESERVICE_066"; break;
                            case FailedHostConnectionReason.ConnectionError: exceptionCode = "ALTERR_USERINTERFACESERVICE_067"; break;
                            case FailedHostConnectionReason.NotFailed: exceptionCode = "ALTERR_USERINTERFACESERVICE_068"; break;
                        }

                        return ResponseMapper.MapFail(exceptionCode, connectionResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, connectionResult);                        
                    }

                    return ResponseMapper.MapSuccess(hostName);
                }

                // A non-Success agent return is reported with 072, whatever the connection flags
                // say.
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_072", connectionResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, connectionResult); 
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_073", AgentServiceReturnResult.ServiceError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }

        //Check to see if adding another host will result in a new cluster being created, if so ask for user permission, otherwise return success
        public Lannoto.UI.Service.Interface.Dto.SimpleResponse VerifyNewCluster(Lannoto.UI.Service.Interface.Dto.HostBrief hostBrief)
        {
            try
            {
                // The key becomes 1 below when an entry that is not standalone is found, and the
                // value then holds that entry's ID. The 0 and empty-string pair is what success
                // returns otherwise.
                KeyValuePair<int, string> numCluster = new KeyValuePair<int, string>(0, string.Empty);//Default response

                //Only need to check to see if new cluster is in the add host wizard
                if (hostBrief.HostType == 2 && hostBrief.UseManagementServerConnection && !hostBrief.IsManaged)
                {
                    // Filled through the agent from the management server, and only for HostType 2
                    // using a management server connection on an unmanaged host.
                    List<HostCluster> hostClusters = new List<HostCluster>();
                    
                    // Uses Quick_Timeout, unlike the other agent calls here, and discards the
                    // agent's return value. The decision below rests only on what hostClusters
                    // holds.
                    proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate(IAgentService iAgentService)
                    {
                        // Sends the user name, password and host name from hostBrief directly
                        // instead of ToHostConnectionDetails.
                        iAgentService.GetListOfMachinesManagedByVmWareManagementServer(Session.Instance.AgentServiceConnectionDetails, hostBrief.UserName, hostBrief.Password, hostBrief.Hostname, out hostClusters);

                    }, null, AgentServiceClientManager.AgentServiceTimeoutType.Quick_Timeout);

                    // Only entries whose IsStandalone is false count. The ID of the first such
                    // entry goes into the pair.
                    if(hostClusters.Any(i => !i.IsStandalone))
                    {
                        numCluster = new KeyValuePair<int, string>(1,hostClusters.First(i => !i.IsStandalone).ID);

                        // Returned as a failure with Info severity, carrying the pair as JSON, so
                        // the caller receives the found ID together with the Info alert.
                        return ResponseMapper.MapFail(
                            "ALTERR_USERINTERFACESERVICE_349",
                            AgentServiceReturnResult.ServiceError,
                            ErrorDisplayType.PageAlert,
                            ErrorMessageSeverity.Info,
                            new JsonSerializer().Serialize(numCluster),
                            logProvider, MethodBase.GetCurrentMethod().Name);
                    }
                }

                // Success carries the default pair when the check did not apply or every entry was
                // standalone.
                return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(numCluster));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_350", AgentServiceReturnResult.ServiceError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }

        //Get the management address of a virtual center server, accounting for built in virtual center running on the host
        public Lannoto.UI.Service.Interface.Dto.SimpleResponse GetManagementServerAddress(Lannoto.UI.Service.Interface.Dto.HostBrief hostBrief)
        {
            // Declared before the try so the success return at the end can use it after an
            // exception.
            string managementServerAddress = string.Empty;// Default to nothing in case mapping to hyper-v

            try
            {
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate(IAgentService iAgentService)
                {
                    // The agent's return value is discarded; only the out address is used.
                    iAgentService.GetManagementServerAddress(Session.Instance.AgentServiceConnectionDetails, hostBrief.ToHostConnectionDetails(), out managementServerAddress);

                }, null, AgentServiceClientManager.AgentServiceTimeoutType.Default_CommsToAgent_Timeout);
            }
            catch (Exception ex)
            {
                // The exception is only traced. The method still returns success with whatever
                // address was captured, possibly the empty default.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
            }

            return ResponseMapper.MapSuccess(managementServerAddress);
        }
    
        /// <summary>
        /// Asks the agent whether the sub-agent on the host is up to date. The answer goes back in
        /// the success payload as the text of a Boolean.
        /// </summary>
        public Lannoto.UI.Service.Interface.Dto.SimpleResponse TestSubAgentVersion(Lannoto.UI.Service.Interface.Dto.HostBrief hostBrief)
        {
            try 
            { 
                AgentServiceReturn versionResult = null;
                Boolean upToDate = false;

                 proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate(IAgentService iAgentService)
                {
                    versionResult = iAgentService.TestSubAgentVersion(Session.Instance.AgentServiceConnectionDetails, hostBrief.ToHostConnectionDetails(), out upToDate);

                }, null, AgentServiceClientManager.AgentServiceTimeoutType.Default_CommsToAgent_Timeout);

                 // upToDate reaches the caller as Boolean.ToString text, for example "True" or
                 // "False". A non-Success agent return maps to 074 instead.
                 return versionResult.ReturnResult == AgentServiceReturnResult.Success ? ResponseMapper.MapSuccess(upToDate.ToString() ) : ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_074", versionResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, versionResult);  
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_075", AgentServiceReturnResult.ServiceError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }

        /// <summary>
        /// Asks the agent to run the install or update described by ToAgentInstallInformation on
        /// the host. A cancelled operation returns a code chosen from its reason; otherwise the
        /// host is flagged as installing and success is returned.
        /// </summary>
        public Lannoto.UI.Service.Interface.Dto.SimpleResponse PushSubAgent(Lannoto.UI.Service.Interface.Dto.HostBrief hostBrief)
        {
            try 
            { 
                AgentServiceReturn installResult = null;

                Boolean cancelled = true;
                OperationCancelledReason failedInstall = OperationCancelledReason.Unknown;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate(IAgentService iAgentService)
                {
                    // Both cancelled and failedInstall are out arguments, so their values after
                    // the callback come from the agent.
                    installResult = iAgentService.DoOperationAtHostMachine(Session.Instance.AgentServiceConnectionDetails, hostBrief.ToHostConnectionDetails(), hostBrief.ToAgentInstallInformation(), out cancelled, out failedInstall);

                }, null, AgentServiceClientManager.AgentServiceTimeoutType.Default_CommsToAgent_Timeout);

                if (installResult.ReturnResult == AgentServiceReturnResult.Success)
                {
                    // A cancelled operation is a failure even though the agent call itself
                    // returned Success.
                    if (cancelled)
                    {
                        String exceptionCode = "";

                        // Install, Update and Unknown each get their own code; any other reason
                        // leaves the code empty.
                        switch (failedInstall)
                        {
                            case OperationCancelledReason.Install:
                            {
                                exceptionCode = "ALTERR_USERINTERFACESERVICE_076";
                                break;
                            }

                            case OperationCancelledReason.Update:
                            {
                                exceptionCode = "ALTERR_USERINTERFACESERVICE_077";
                                break;
                            }

                            case OperationCancelledReason.Unknown:
                            {
                                exceptionCode = "ALTERR_USERINTERFACESERVICE_078";
                                break;
                            }
                        }

                        return ResponseMapper.MapFail(exceptionCode, installResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, installResult);

                    }

                    // Passes HostAddress where the discovery flags pass Id. This method only sets
                    // the installing flag and never clears it.
                    HostIssue.InstallingInProgress(new List<string> { hostBrief.HostAddress }, true);

                    // The success payload is the text of true, so the caller receives "True".
                    return ResponseMapper.MapSuccess(true.ToString());
                }

                // A non-Success agent return maps to 079 with the agent result attached for
                // logging.
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_079", installResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, installResult);  

            }
            catch (Exception ex)
            {
                // Exceptions, including those from inside the callback, are traced and end with
                // ServiceError and an empty payload.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_080", AgentServiceReturnResult.ServiceError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }
        #endregion
    }
}
