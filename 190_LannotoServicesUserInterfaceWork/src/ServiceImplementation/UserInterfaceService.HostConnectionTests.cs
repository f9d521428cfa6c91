/*
 * Runs host checks for the user interface service through the agent service: whether a host
 * answers, whether its connection credentials work, whether it is a known cluster, which
 * management server it uses, whether its backup agent is current, and pushing that agent to it.
 * Most methods open an agent connection with proxy.OpenConnection and the session's
 * AgentServiceConnectionDetails, make one agent call inside the lambda, and copy the results into
 * captured locals. The outcome is then turned into a SimpleResponse by ResponseMapper, using an
 * error code that names the failing step. Exceptions are logged through logProvider and returned
 * as a generic failure response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Web;
using Lannoto.Common.Encryption;
using Lannoto.Common.Error;
using Lannoto.Constants;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Installers;
using Lannoto.Contracts.Data.Maintenance;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Data.Vmware;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Mappers.Config;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Proxy;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Newtonsoft.Json;
using FailedHostConnectionReason = Lannoto.Vmb.SharedContracts.Data.HostManagement.FailedHostConnectionReason;
using HostCluster = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostCluster;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    public partial class UserInterfaceService : IUserInterfaceService
    {
        #region test host connection

        /// <summary>
        /// Checks whether a host can be reached before it is added. A host the agent already knows
        /// by address is rejected. Otherwise the credentials are tested, and the agent's reply is
        /// sorted into a success (carrying the machine name) or one of several failures. The lambda
        /// and the code after it test the same conditions, so a change to one set of checks needs
        /// the same change in the other.
        /// </summary>
        public SimpleResponse TestHostOnline(HostBrief hostBrief, bool checkExistence)
        {
            try
            {
                // Set only inside the lambda. If the lambda runs no agent call, later reads of its
                // ReturnResult throw and end in the catch block.
                ServiceReturn connectionResult = null;
                ServiceReturn existsResult = new ServiceReturn();
                HostConnectionResponse hostConnectionResponse = new HostConnectionResponse();
                // Keyed by an int. Those keys are what the "already exists" failure serialises as
                // its error data.
                var existingHosts = new Dictionary<int, Host>();
                bool agentAlreadyInstalled = false;
                bool isWindows10 = false;

                // The lambda never returns a value. It reports through connectionResult,
                // agentAlreadyInstalled, isWindows10 and hostConnectionResponse, which the code
                // after the call reads.
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                    client =>
                    {
                        // The address lookup runs only when an address is given. With an empty
                        // address the flow goes straight to the credential test.
                        if (hostBrief.HostAddress.NotEmpty())
                        {
                            var foundHostResult = client.GetHostByAddress(hostBrief.HostAddress, false);
                            if (foundHostResult.ReturnResult == ServiceReturnResult.Success)
                            {
                                // A successful lookup means the host is already registered, so the
                                // credential test is skipped entirely.
                                agentAlreadyInstalled = true;
                                connectionResult = foundHostResult;
                                return;
                            }
                        }

                        // The session's DataGuardlessVolumeGuids list is set aside and replaced by
                        // an empty list for the TestHostConnection call. The saved list is put
                        // back right after, so later calls through the same session see it
                        // unchanged.
                        var dataGuardlessList = Session.Instance.AgentServiceConnectionDetails.ClientOverrides.DataGuardlessVolumeGuids;
                        Session.Instance.AgentServiceConnectionDetails.ClientOverrides.DataGuardlessVolumeGuids = new List<string>();
                        // A missing port is sent as 0. The detailed reply comes back through the
                        // out parameter and replaces the empty response created above.
                        connectionResult = client.TestHostConnection(hostBrief.UserName, hostBrief.Password, hostBrief.CredentialType, hostBrief.CredentialStorageType, hostBrief.Port ?? 0, out hostConnectionResponse);
                        Session.Instance.AgentServiceConnectionDetails.ClientOverrides.DataGuardlessVolumeGuids = dataGuardlessList;

                        // Keeps the agent's version-failure result unchanged, so the code after
                        // the lambda can report it with its own message.
                        if (connectionResult.ReturnResult == ServiceReturnResult.WindowsManagedMachineVersionVerificationFailed)
                        {
                            return;
                        }

                        // A Windows 10 sub-agent stops here with isWindows10 set. Its
                        // connectionResult is kept but not reported, because the Windows 10 check
                        // below comes first.
                        if (hostConnectionResponse.WindowsSubAgentOperatingSystem == OperatingSystem.Windows10)
                        {
                            // Add return value for Windows 10 display
                            isWindows10 = true;
                            return;
                        }

                        // Accepted as it is: a successful connection that passes the existence
                        // check, unless the failure reason is AddingDirectHostToMsServer. Example:
                        // success, checkExistence false, reason AddingDirectHostToMsServer. That
                        // case falls through to the overwrite below and ends as the generic 070
                        // failure with ConnectionHostOrCredentialsInvalid.
                        if (connectionResult.ReturnResult == ServiceReturnResult.Success &&
                            (!checkExistence || existsResult.ReturnResult == ServiceReturnResult.Success &&
                            (existingHosts.Count == 0 || existingHosts.Values.All(_ => _.Address != hostBrief.HostAddress))))
                        {
                            if (hostConnectionResponse.FailedHostConnectionReason !=
                                FailedHostConnectionReason.AddingDirectHostToMsServer)
                            {
                                return;
                            }
                        }

                        // Keeps the result when existing hosts were found, so the "already exists"
                        // branch below can report them.
                        if (checkExistence && existsResult.ReturnResult == ServiceReturnResult.Success && existingHosts.Count != 0)
                        {
                            return;
                        }

                        // Any outcome not kept above is turned into a credentials failure.
                        agentAlreadyInstalled = false;
                        connectionResult = new ServiceReturn {ReturnResult = ServiceReturnResult.ConnectionHostOrCredentialsInvalid };
                    }, timeoutType: ServiceTimeoutType.Moderate);

                // Here connectionResult is the lookup's own result, so the failure response
                // carries a Success return value from the agent.
                if (agentAlreadyInstalled)
                {
                    return ResponseMapper.MapFail(
                        Messages.ErrorCode.ALTERR_USERINTERFACESERVICE_062,
                        connectionResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        logProvider: logProvider,
                        methodName: MethodBase.GetCurrentMethod().Name,
                        agentResponse: connectionResult);
                }

                // The machine name from the agent's reply goes into the error data as JSON, with
                // the IP address parameter as its context.
                if (connectionResult.ReturnResult == ServiceReturnResult.WindowsManagedMachineVersionVerificationFailed)
                {
                    var failureInfo = new ErrorDataBrief
                    {
                        Context = ParameterContext.ConnectingDetails.IpAddress,
                        ErrorData = hostConnectionResponse.MachineName
                    };

                    return ResponseMapper.MapFail(
                        Messages.ErrorCode.ALTERR_USERINTERFACESERVICE_456,
                        connectionResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error,
                        JsonConvert.SerializeObject(failureInfo),
                        logProvider,
                        MethodBase.GetCurrentMethod().Name,
                        connectionResult);
                }

                // Unlike the other failures, this one is built without an agent response or
                // logging details.
                if (isWindows10)
                {
                    return ResponseMapper.MapFail(
                        Messages.ErrorCode.ALTERR_USERINTERFACESERVICE_457,
                        ServiceReturnResult.Failed,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error);
                }

                // Repeats the lambda's acceptance test. A success that fails the existence check
                // drops through to the checks below.
                if (connectionResult.ReturnResult == ServiceReturnResult.Success)
                {
                    if (!checkExistence || existsResult.ReturnResult == ServiceReturnResult.Success &&
                        (existingHosts.Count == 0 ||
                         existingHosts.Values.All(_ => _.Address != hostBrief.HostAddress)))
                    {
                        // A successful connection that still carries a failure reason is
                        // reported as a failure here. Reasons without a case leave the message
                        // empty.
                        if (hostConnectionResponse.FailedHostConnectionReason !=
                            FailedHostConnectionReason.None)
                        {
                            string message = "";
                            switch (hostConnectionResponse.FailedHostConnectionReason)
                            {
                                case FailedHostConnectionReason.InsufficientUserPermissionsForCommandEcho:
                                    message = Messages.ErrorCode.ALTERR_USERINTERFACESERVICE_063;
                                    break;
                                case FailedHostConnectionReason.EchoCommandShellDisabled:
                                    message = Messages.ErrorCode.ALTERR_USERINTERFACESERVICE_064;
                                    break;
                                case FailedHostConnectionReason.MkDirCommandShellDisabled:
                                    message = Messages.ErrorCode.ALTERR_USERINTERFACESERVICE_065;
                                    break;
                                case FailedHostConnectionReason.HostFailedToFindExistingBackupClientFile:
                                    message = Messages.ErrorCode.ALTERR_USERINTERFACESERVICE_066;
                                    break;
                                case FailedHostConnectionReason.HostNotAuthenticatedOrWrongCredentials:
                                    message = Messages.ErrorCode.ALTERR_USERINTERFACESERVICE_067;
                                    break;
                            }

                            return ResponseMapper.MapFail(
                                message,
                                connectionResult.ReturnResult,
                                ErrorDisplayType.PageAlert,
                                ErrorMessageSeverity.Error,
                                logProvider: logProvider,
                                methodName: MethodBase.GetCurrentMethod().Name,
                                agentResponse: connectionResult);
                        }

                        // The response carries the machine name the agent reported for the host.
                        return ResponseMapper.MapSuccess(hostConnectionResponse.MachineName);
                    }
                }

                // Error data is the JSON list of existing host keys, for example [3,7], and the
                // response carries existsResult rather than the connection result.
                if (checkExistence && existsResult.ReturnResult == ServiceReturnResult.Success && existingHosts.Count != 0)
                {
                    return ResponseMapper.MapFail(
                        Messages.ErrorCode.ALTERR_USERINTERFACESERVICE_069,
                        existsResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error,
                        JsonConvert.SerializeObject(existingHosts.Keys.ToList()),
                        logProvider: logProvider,
                        methodName: MethodBase.GetCurrentMethod().Name,
                        agentResponse: existsResult);
                }

                // Reached by the credentials failure set in the lambda, and by any other result
                // not handled above.
                return ResponseMapper.MapFail(
                    Messages.ErrorCode.ALTERR_USERINTERFACESERVICE_070,
                    connectionResult.ReturnResult,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error,
                    logProvider: logProvider,
                    methodName: MethodBase.GetCurrentMethod().Name,
                    agentResponse: connectionResult);
            }
            catch (Exception ex)
            {
                // Every exception, including a null connectionResult, ends here as one generic
                // failure without the agent's response.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail(Messages.ErrorCode.ALTERR_USERINTERFACESERVICE_071, ServiceReturnResult.Failed, ErrorDisplayType.PageAlert);
            }
        }

        /// <summary>
        /// Tests the credentials over the agent's SSL connection test and decides success from the
        /// connection flags relevant to the host's setup. On success the response carries the host
        /// name the agent returned. A failure reason is turned into its matching error code.
        /// </summary>
        public SimpleResponse TestHostConnection(HostBrief hostBrief)
        {
            try
            {
                string hostName = string.Empty;
                ServiceReturn connectionResult = null;
                bool successfulConnectionManagementServer = false;
                bool successfulConnectionHypervisor = false;
                // The initial values make the captured locals definitely assigned for reads after
                // the lambda. When the agent call runs, its out parameters replace them.
                FailedHostConnectionReason failedConnection = FailedHostConnectionReason.HostNotAuthenticatedOrWrongCredentials;

                // Without a management-server connection nothing extra is requested. With one, a
                // managed host asks for ManagementServer and an unmanaged host asks for
                // Hypervisor.
                ConnectionsToTest connectionsToTest = ConnectionsToTest.None;

                if (hostBrief.UseManagementServerConnection)
                {
                    connectionsToTest = hostBrief.IsManaged
                        ? ConnectionsToTest.ManagementServer
                        : ConnectionsToTest.Hypervisor;
                }   

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                    client =>
                    {
                        // The host type is passed as its int value, and the port is passed as
                        // given, null included.
                        connectionResult = client.TestHostSSLConnection(hostBrief.UserName, hostBrief.Password,
                            hostBrief.CredentialType, hostBrief.CredentialStorageType, out hostName,
                            out successfulConnectionManagementServer, out successfulConnectionHypervisor,
                            out failedConnection, (int) hostBrief.HostType, connectionsToTest, hostBrief.HostAddress,
                            hostBrief.Port);
                    }, timeoutType: ServiceTimeoutType.Moderate);

                // The flags that count: no management-server connection uses the hypervisor flag;
                // a management-server connection to an unmanaged host uses the management-server
                // flag; a managed host needs both. Example: UseManagementServerConnection true and
                // IsManaged true, with the hypervisor flag true and the management-server flag
                // false, gives false.
                bool userInterfaceSuccessfulTest =
                    !hostBrief.UseManagementServerConnection ? successfulConnectionHypervisor :
                    (hostBrief.UseManagementServerConnection && !hostBrief.IsManaged) ? successfulConnectionManagementServer : (successfulConnectionHypervisor && successfulConnectionManagementServer);

                if (connectionResult.ReturnResult == ServiceReturnResult.Success)
                {
                    if (!userInterfaceSuccessfulTest)
                    {
                        string message = "";
                        // Covers more reasons than TestHostOnline, including
                        // InsufficientUserPermissionsForCommandMkDir, BackupAgentDisconnected and
                        // AddingDirectHostToMsServer. A reason with no case leaves the message
                        // empty.
                        switch (failedConnection)
                        {
                            case FailedHostConnectionReason.InsufficientUserPermissionsForCommandEcho:
                                message = Messages.ErrorCode.ALTERR_USERINTERFACESERVICE_063;
                                break;
                            case FailedHostConnectionReason.EchoCommandShellDisabled:
                                message = Messages.ErrorCode.ALTERR_USERINTERFACESERVICE_064;
                                break;
                            case FailedHostConnectionReason.MkDirCommandShellDisabled:
                                message = Messages.ErrorCode.ALTERR_USERINTERFACESERVICE_065;
                                break;
                            case FailedHostConnectionReason.InsufficientUserPermissionsForCommandMkDir:
                                message = Messages.ErrorCode.ALTERR_USERINTERFACESERVICE_409;
                                break;
                            case FailedHostConnectionReason.BackupAgentDisconnected:
                                message = Messages.ErrorCode.ALTERR_USERINTERFACESERVICE_BackupAgentDisconnected;
                                break;
                            case FailedHostConnectionReason.HostFailedToFindExistingBackupClientFile:
                                message = Messages.ErrorCode.ALTERR_USERINTERFACESERVICE_066;
                                break;
                            case FailedHostConnectionReason.HostNotAuthenticatedOrWrongCredentials:
                                message = Messages.ErrorCode.ALTERR_USERINTERFACESERVICE_067;
                                break;
                            case FailedHostConnectionReason.AddingDirectHostToMsServer:
                                message = Messages.ErrorCode.ALTERR_USERINTERFACESERVICE_068;
                                break;                            
                        }

                        return ResponseMapper.MapFail(
                            message,
                            connectionResult.ReturnResult,
                            ErrorDisplayType.PageAlert,
                            ErrorMessageSeverity.Error,
                            logProvider: logProvider,
                            methodName: MethodBase.GetCurrentMethod().Name,
                            agentResponse: connectionResult);
                    }

                    // Success only when the agent call succeeded and the relevant flags are set.
                    return ResponseMapper.MapSuccess(hostName);
                }

                // The agent call itself failed, so no failure reason is looked at.
                return ResponseMapper.MapFail(
                    Messages.ErrorCode.ALTERR_USERINTERFACESERVICE_072,
                    connectionResult.ReturnResult,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error,
                    logProvider: logProvider,
                    methodName: MethodBase.GetCurrentMethod().Name,
                    agentResponse: connectionResult);
            }
            catch (Exception ex)
            {
                // Any exception becomes failure 073 after the trace.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail(Messages.ErrorCode.ALTERR_USERINTERFACESERVICE_073, ServiceReturnResult.Failed, ErrorDisplayType.PageAlert);
            }
        }

        /// <summary>
        /// Checks whether an unmanaged Hyper-V host reached through a management-server connection
        /// is already recorded as a host cluster. A match is reported as an informational failure
        /// carrying the cluster ID. Other host types and setups always succeed.
        /// </summary>
        public SimpleResponse VerifyNewCluster(HostBrief hostBrief)
        {
            try
            {
                // The key works as a found flag: 0 with an empty string when no cluster matches, 1
                // with the cluster ID when one does.
                KeyValuePair<int, string> clusterInfo = new KeyValuePair<int, string>(0, string.Empty);

                // Only this combination triggers the cluster lookup. Any other host passes without
                // contacting the agent.
                if (hostBrief.HostType == HostType.HyperVHost
                    && hostBrief.UseManagementServerConnection
                    && !hostBrief.IsManaged)
                {
                    List<HostCluster> hostClusters = new List<HostCluster>();
                    proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                    client =>
                    {
                        // Fetches every host cluster in one call, under the Fast timeout rather
                        // than the Moderate one used elsewhere in this file.
                        hostClusters = client.GetAllHostClusters();
                    }, timeoutType: ServiceTimeoutType.Fast);
                    // Matches on the cluster's host address. If more than one cluster matches, the
                    // first one is used.
                    if (hostClusters.Any(_ => _.Host.Address == hostBrief.HostAddress))
                    {
                        var cluster = hostClusters.First(_ => _.Host.Address == hostBrief.HostAddress);
                        clusterInfo = new KeyValuePair<int, string>(1, cluster.ID);
                        return ResponseMapper.MapFail(
                            Messages.ErrorCode.ALTERR_USERINTERFACESERVICE_349,
                            ServiceReturnResult.Failed,
                            ErrorDisplayType.PageAlert,
                            ErrorMessageSeverity.Info,
                            JsonConvert.SerializeObject(clusterInfo),
                            logProvider: logProvider,
                            methodName: MethodBase.GetCurrentMethod().Name);
                    }
                }

                // Newtonsoft serialises the pair as {"Key":0,"Value":""} in the no-match case.
                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(clusterInfo));
            }
            catch (Exception ex)
            {
                // A cluster whose Host is null would throw during the match and end up here as
                // failure 350.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail(Messages.ErrorCode.ALTERR_USERINTERFACESERVICE_350, ServiceReturnResult.Failed, ErrorDisplayType.PageAlert);
            }
        }

        /// <summary>
        /// Asks the agent for the management server address that manages the given host. An
        /// existing AllowManagedExsiAsStandalone override skips the lookup. Only a non-success
        /// agent result produces a failure. Every other path returns success with the address
        /// found, or an empty string.
        /// </summary>
        public SimpleResponse GetManagementServerAddress(HostBrief hostBrief)
        {
            string managementServerAddress = string.Empty;

            // Decides whether the agent lookup is skipped.
            bool overrideCheck = false;
            try{
                if (overrideProvider.GetOverrides().AllowManagedExsiAsStandalone.FileExists()){
                    overrideCheck = true;
                }   
            }catch (Exception ex){
                // If reading the overrides fails, the error is logged and the lookup goes ahead as
                // if no override existed.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to check for 'AllowManagedExsiAsStandalone' override", ex);
            }
            try{
                // When the override is present, the method returns success with an empty address.
                if (!overrideCheck){
                    ServiceReturn result = new ServiceReturn();
                    proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                        client =>
                        {
                            result = client.GetMsAddressForHost(hostBrief.HostAddress, out managementServerAddress);
                        }, timeoutType: ServiceTimeoutType.Moderate);
                    // A non-success agent result is the only failure this method reports.
                    if (result.ReturnResult != ServiceReturnResult.Success)
                    {
                        return ResponseMapper.MapFail(
                            Messages.ErrorCode.ALTERR_USERINTERFACESERVICE_465,
                            result.ReturnResult,
                            ErrorDisplayType.PageAlert,
                            logProvider: logProvider,
                            methodName: MethodBase.GetCurrentMethod().Name,
                            agentResponse: result);
                    }
                }
            }catch (Exception ex){
                // An exception here is logged only. The method still reports success, with the
                // address left empty unless the call had already set it.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
            }
         
            // Sits outside both try blocks, so an exception thrown while mapping is not caught in
            // this method.
            return ResponseMapper.MapSuccess(managementServerAddress);
        }

        /// <summary>
        /// Asks the agent whether the host's sub-agent is up to date, using the given credentials.
        /// </summary>
        public SimpleResponse TestSubAgentVersion(HostBrief hostBrief)
        {
            try
            {
                ServiceReturn versionResult = null;
                bool upToDate = false;
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                    client =>
                    {
                        versionResult = client.TestSubAgentVersion(hostBrief.UserName, hostBrief.Password, hostBrief.CredentialType, hostBrief.CredentialStorageType, out upToDate);

                    }, timeoutType: ServiceTimeoutType.Moderate);

                // On success the data is bool.ToString of the flag, "True" or "False".
                return versionResult.ReturnResult == ServiceReturnResult.Success
                    ? ResponseMapper.MapSuccess(upToDate.ToString())
                    : ResponseMapper.MapFail(Messages.ErrorCode.ALTERR_USERINTERFACESERVICE_074, versionResult.ReturnResult, ErrorDisplayType.PageAlert, logProvider: logProvider, methodName: MethodBase.GetCurrentMethod().Name, agentResponse: versionResult);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail(Messages.ErrorCode.ALTERR_USERINTERFACESERVICE_075, ServiceReturnResult.Failed, ErrorDisplayType.PageAlert);
            }
        }

        /// <summary>
        /// Installs the backup agent on one host through the agent service. It tells apart a push
        /// the agent cancelled from one that failed outright. A push that was accepted marks the
        /// host as having an install in progress.
        /// </summary>
        public SimpleResponse PushSubAgent(HostBrief hostBrief)
        {
            try
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Push backup Agent: " + hostBrief.HostAddress);
                ServiceReturn installResult = null;
                // These defaults are read after the lambda, so an agent that reports success
                // leaves them in place only if the out parameters assign these same values.
                bool cancelled = true;
                OperationCancelledReason failedInstall = OperationCancelledReason.PushFailed;
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                    client =>
                    {
                        // The browser culture from the session is passed along with the
                        // credentials.
                        installResult = client.PushBackupClientSingle(hostBrief.UserName, hostBrief.Password, hostBrief.CredentialType, hostBrief.CredentialStorageType, Session.Instance.BrowserCulture, out cancelled, out failedInstall);
                    }, timeoutType: ServiceTimeoutType.Moderate);

                if (installResult.ReturnResult == ServiceReturnResult.Success)
                {
                    // A successful call can still mean the push was cancelled. The cancellation
                    // reason chooses the message.
                    if (cancelled)
                    {
                        string message = "";
                        // A reason with no case leaves the message empty.
                        switch (failedInstall)
                        {
                            case OperationCancelledReason.HostMemberOfCluster:
                                message = Messages.ErrorCode.ALTERR_USERINTERFACESERVICE_076;
                                break;
                            case OperationCancelledReason.NotSupported:
                                message = Messages.ErrorCode.ALTERR_USERINTERFACESERVICE_077;
                                break;
                            case OperationCancelledReason.PushFailed:
                                message = Messages.ErrorCode.ALTERR_USERINTERFACESERVICE_078;
                                break;
                        }
                        return ResponseMapper.MapFail(
                            message,
                            installResult.ReturnResult,
                            ErrorDisplayType.PageAlert,
                            logProvider: logProvider,
                            methodName: MethodBase.GetCurrentMethod().Name,
                            agentResponse: installResult);
                    }

                    // Records the host address as an install in progress before success is
                    // returned, with data "True".
                    HostIssue.InstallingInProgress(new List<string> { hostBrief.HostAddress }, true);
                    return ResponseMapper.MapSuccess(true.ToString());
                }

                // The agent call itself failed, so the cancel flag and reason are not looked at.
                return ResponseMapper.MapFail(
                    Messages.ErrorCode.ALTERR_USERINTERFACESERVICE_079,
                    installResult.ReturnResult,
                    ErrorDisplayType.PageAlert,
                    logProvider: logProvider,
                    methodName: MethodBase.GetCurrentMethod().Name,
                    agentResponse: installResult);
            }
            catch (Exception ex)
            {
                // Any exception becomes failure 080 after the trace.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail(Messages.ErrorCode.ALTERR_USERINTERFACESERVICE_080, ServiceReturnResult.Failed, ErrorDisplayType.PageAlert);
            }
        }

        #endregion

    }
}
