/*
 * Implements the machine-connectivity part of the agent service: it saves and reads notification
 * and backup-location configuration, probes remote hosts, and gets version, authentication state
 * and tokens from sub-agent services. Nearly every public method first checks the caller's session
 * token against the shared sessionList through VerifySessionToken. It then hands off to a provider
 * from providerFactory, a configProvider unit of work or a sub-agent call opened through
 * ProxyHelper, and turns any exception into an ERROR_GENERIC result that wraps a coded message.
 * Out parameters get a default before the token check, so callers always receive a defined value.
 * TestMachineConnectionStatus keeps the localSubAgentRestarts counter across calls to limit
 * restarts of the local sub-agent service. The public Authenticate passes work to a private
 * overload that reads a local token from disk or asks a remote sub-agent for one.
 */
using System;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.Threading;
using Lannoto.Agent.Interface;
using Lannoto.Agent.Interface.Data;
using Lannoto.Agent.Mappers;
using Lannoto.Base.Utilities.Comparers;
using Lannoto.Base.Utilities.Networking;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.SubAgent.Interface.Data;
using Lannoto.SubAgent.Proxy;
using AuthenticationManager = Lannoto.SubAgent.Proxy.SubAgentServiceClientManager;
using CallHelpers = Lannoto.SubAgent.Proxy.ProxyHelper<Lannoto.SubAgent.Interface.ISubAgentService>;
using ExceptionMessage = Lannoto.SubAgent.Proxy.ExceptionMessage;

namespace Lannoto.Agent.ServiceImplementation
{
    /// <summary>
    /// This is an implementation of the Lannoto Agent Service.
    /// </summary>
    public partial class AgentService :
        IAgentService,
        IAgentBackupOperations,
        IAgentConfiguration,
        IAgentConnectionManagement,
        IAgentDriveManagement,
        IAgentErrorHistory,
        IAgentFileSystem,
        IAgentHistory,
        IAgentHostEnvironment,
        IAgentInstantBoot,
        IAgentItemLevelRestore,
        IAgentJobManagement,
        IAgentJobScheduling,
        IAgentLicensing,
        IAgentMaintenance,
        IAgentMigrate,
        IAgentNotifications,
        IAgentOffsiteCopyOperations,
        IAgentProgress,
        IAgentQueries,
        IAgentRestoreOperations,
        IAgentVirtualMachineSummary,
        IAgentReports,
        IAgentCallbacks,
        IAgentInstallers,
        IAgentExchangeItemLevelRestore,
        IAgentCharts,
        IAgentCentralMonitoringConsole,
        IAgentErrorReport,
        IAgentMspLink
    {
        #region NotificationSetting

        /// <summary>
        /// Creates both settings in one unit of work and commits them with a single SaveChanges at
        /// the end.
        /// </summary>
        public AgentServiceReturn ConfigCreateNotificationSetting(string sessionToken, NotificationSetting emailNotificationSetting, NotificationSetting eventLogNotificationSetting, out string emailNotificationSettingsId, out string eventLogNotificationSettingsId)
        {
            emailNotificationSettingsId = null;
            eventLogNotificationSettingsId = null;
            
            try
            {
                // A missing or unknown token returns ERROR_AUTHENTICATION before the database is
                // opened, so both ids stay null.
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.ERROR_AUTHENTICATION,
                            new Exception("ALTERR_AGENTSERVICE_250"));
                }

                using (var db = configProvider.DbContext)
                using (var uow = db.CreateUnitOfWork())
                {
                    // Each id is set as soon as its Create returns, which is before the commit. On
                    // ERROR_GENERIC one or both ids may therefore already be non-null, so only a
                    // SUCCESS result shows they were saved.
                    emailNotificationSettingsId = uow.NotificationSettings.Create(emailNotificationSetting);
                    eventLogNotificationSettingsId = uow.NotificationSettings.Create(eventLogNotificationSetting);

                    uow.SaveChanges();    
                }
                

                return Response.Map(AgentServiceReturnResult.SUCCESS);
            }
            catch (Exception exc)
            {
                return Response.Map(AgentServiceReturnResult.ERROR_GENERIC,
                        new Exception("ALTERR_AGENTSERVICE_066", exc));
            }
        }

        /// <summary>
        /// Updates whichever of the two settings is non-null, commits once, then sets success and
        /// sends the infrastructure to the portal through the MSP provider.
        /// </summary>
        public AgentServiceReturn ConfigUpdateNotificationSetting(string sessionToken, NotificationSetting emailNotificationSetting, NotificationSetting eventLogNotificationSetting, out bool success)
        {
            success = false;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.ERROR_AUTHENTICATION,
                            new Exception("ALTERR_AGENTSERVICE_251"));
                }

                using (var db = configProvider.DbContext)
                using (var uow = db.CreateUnitOfWork())
                {
                    // A null setting is skipped, so a caller can update just one of the two. If
                    // both are null, SaveChanges still runs but this method has queued no updates.
                    if (emailNotificationSetting != null)
                    {
                        uow.NotificationSettings.Update(emailNotificationSetting);
                    }

                    if (eventLogNotificationSetting != null)
                    {
                        uow.NotificationSettings.Update(eventLogNotificationSetting);
                    }

                    uow.SaveChanges();    
                }

                // success is set before the portal call. If PortalSendInfrastructure throws, the
                // method returns ERROR_GENERIC while success is already true, because the settings
                // were committed before the failure.
                success = true;

                this.providerFactory.MspProvider.PortalSendInfrastructure(false);

                return Response.Map(AgentServiceReturnResult.SUCCESS);
            }
            catch (Exception exc)
            {
                return Response.Map(AgentServiceReturnResult.ERROR_GENERIC,
                        new Exception("ALTERR_AGENTSERVICE_067", exc));
            }
        }

        #endregion

        /// <summary>
        /// Reads one backup location through a unit of work opened read-only. The out value stays
        /// null on an authentication failure or any exception.
        /// </summary>
        public AgentServiceReturn ConfigGetBackupLocation(string sessionToken, string backupLocationId, out BackupLocation backupLocation)
        {
            backupLocation = null;
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.ERROR_AUTHENTICATION,
                            new Exception("ALTERR_AGENTSERVICE_441"));
                }

                using (var db = configProvider.DbContext)
                using (var uow = db.CreateUnitOfWork( readOnly:true ))
                {
                    // The unit of work is disposed right after the read, so the returned object is
                    // used outside it.
                    backupLocation = uow.BackupLocations.Get(backupLocationId);
                }

                return Response.Map(AgentServiceReturnResult.SUCCESS);
            }
            catch (Exception exc)
            {
                return Response.Map(AgentServiceReturnResult.ERROR_GENERIC,
                        new Exception("ALTERR_AGENTSERVICE_442", exc));
            }
        }

        /// <summary>
        /// Takes no session token and does no work. It returns SUCCESS with no payload on every
        /// call, so it only shows that the service endpoint answers.
        /// </summary>
        public AgentServiceReturn TestConnection()
        {
            return new AgentServiceReturn(
                AgentServiceReturnResult.SUCCESS,
                null,
                null,
                null);
        }

        #region Agent

        /// <summary>
        /// Tests for the reachability of a specific machine by ip address/name.
        /// </summary>
        public AgentServiceReturn TestConnectionToMachine(string sessionToken, string machineIpAddressOrName, string userName, string password, string domain, out HostConnectionResponse hostConnectionResponse)
        {
            // The response starts as an empty object rather than null, so callers get a usable
            // instance even when the token check fails or the provider throws.
            hostConnectionResponse = new HostConnectionResponse();
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.ERROR_AUTHENTICATION,
                            new Exception("ALTERR_AGENTSERVICE_252"));
                }

                // The credentials go straight to the Windows connection provider, and its response
                // is returned unchanged. The result is SUCCESS whatever that response reports, so
                // callers must read the response to learn the outcome.
                hostConnectionResponse = providerFactory.WindowsConnectionProvider.AuthenticateConnectionToHost(machineIpAddressOrName, userName, password, domain);

                return new AgentServiceReturn(
                    AgentServiceReturnResult.SUCCESS,
                    null,
                    null,
                    null);
            }
            catch (Exception exception)
            {
                return Response.Map(AgentServiceReturnResult.ERROR_GENERIC,
                        new Exception("ALTERR_AGENTSERVICE_068", exception));

            }
        }

        /// <summary>
        /// Tests for the reachability of a specific machine by ip address/name.
        /// </summary>
        public AgentServiceReturn TestMachineConnectionStatus(string sessionToken, Host host, out HostConnectionResponse hostConnectionResponse)
        {
            // Starts as an empty response. The failure path below fills in a reason on this same
            // object unless a retry replaces it.
            hostConnectionResponse = new HostConnectionResponse();
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.ERROR_AUTHENTICATION,
                            new Exception("ALTERR_AGENTSERVICE_253"));
                }

                // If this call throws, the catch block below may restart the local sub-agent
                // service and retry once.
                hostConnectionResponse = providerFactory.WindowsConnectionProvider.TestMachineConnectionStatus(host);

                return new AgentServiceReturn(
                    AgentServiceReturnResult.SUCCESS,
                    null,
                    null,
                    null);
            }
            catch (Exception exception)
            {
                // if target is same machine, attempt to restart the Local sub-agent service if any of the
                // following conditions apply:
                // 1) Security Negotiation between the Agent & Sub-Agent has failed. 
                // 2) Agent has the wrong token for the sub-agent
                // 3) Sub-Agent has restarted since last use of connection
                // Other Connection Problems are ignored
                try
                {
                    if (host.HostAddress.Equals("LOCALHOST", StringComparison.OrdinalIgnoreCase) ||
                        host.HostAddress.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase))
                    {
                        // localSubAgentRestarts is a field shared across calls. It rises by one
                        // for each restart and returns to 0 only after a retry succeeds, so counts
                        // 0 to 4 allow at most five restarts in a row without a success. After
                        // that, each failing call only logs and reports Unknown.
                        if (localSubAgentRestarts < 5)
                        {
                            // The restart flag starts false. It is set only for a
                            // MessageSecurityException, a FaultException (including its generic
                            // subclasses) or a SecurityNegotiationException. Any other exception
                            // type, such as a timeout or an unreachable endpoint, leaves it false.
                            var restartAgent = false;
                            logProvider.Trace(MethodInfo.GetCurrentMethod().Name, "Test Host Connection on same machine failed");

                            // Exception Types that indicate Agent-Sub-Agent communication failures that
                            // will be resolved by restarting the Local Sub-Agent Service
                            if (exception is MessageSecurityException ||
                                exception is System.ServiceModel.FaultException ||
                                exception is SecurityNegotiationException)
                            {
                                logProvider.Trace(MethodInfo.GetCurrentMethod().Name, String.Format("ExceptionType: {0} requires restart", exception.GetType().Name));

                                restartAgent = true;
                            }
                            else logProvider.Trace(MethodInfo.GetCurrentMethod().Name, String.Format("ExceptionType: {0} does not require restart", exception.GetType().Name));

                            // Failed authentication indicates the Agent has the wrong password for the Sub-Agent. Needs Restart
                            if (exception.InnerException != null && exception.InnerException.InnerException != null && exception.InnerException.InnerException.Message.Equals(ExceptionMessage.IncorrectLannotoUsernameOrPassword, StringComparison.OrdinalIgnoreCase))
                            {
                                // The code clears the restart flag when the exception two levels
                                // down carries the sub-agent's incorrect-username-or-password
                                // message. So a credential failure never triggers a restart, even
                                // when the outer exception type matched above. The check runs only
                                // if both inner levels exist.
                                logProvider.Trace(MethodInfo.GetCurrentMethod().Name, "Connection failed due to incorrect token authentication - Do not restart");
                                restartAgent = false;
                            }

                            if (restartAgent)
                            {
                                logProvider.Trace(MethodInfo.GetCurrentMethod().Name, String.Format("Restarting Sub Agent Service - Try: {0}", localSubAgentRestarts));
                                // Restarts the service by its executable name. The counter rises
                                // before the wait, so this attempt counts even if the wait or the
                                // retry fails.
                                providerFactory.WindowsServiceProvider.RestartService("Lannoto.SubAgent.exe");
                                localSubAgentRestarts++;
                                logProvider.Trace(MethodInfo.GetCurrentMethod().Name, "Local Sub Agent Service Restarted");
                                // Waits 12 seconds (12000 ms) before retrying, which blocks the
                                // request thread for the whole wait.
                                Thread.Sleep(12000);

                                // This is the only retry. If it throws, control passes to the
                                // inner catch, the counter keeps its increase, and the method
                                // falls through to report Unknown with the original exception
                                // logged. If it succeeds, the counter resets and the new response
                                // is returned.
                                hostConnectionResponse = providerFactory.WindowsConnectionProvider.TestMachineConnectionStatus(host);
                                localSubAgentRestarts = 0;
                                logProvider.Trace(MethodInfo.GetCurrentMethod().Name, "Test Host Connection after restart was successful");
                                
                                return new AgentServiceReturn(
                                    AgentServiceReturnResult.SUCCESS,
                                    null,
                                    null,
                                    null);
                            }
                        }
                        else
                        {
                            logProvider.Trace(MethodInfo.GetCurrentMethod().Name, "Max Local Sub Agent restart count reached");
                        }
                    }
                }
                catch (Exception subAgentRestartException)
                {
                    // Errors in the restart path itself are only logged and never rethrown, so the
                    // method still reaches the common failure response below.
                    logProvider.Trace(MethodInfo.GetCurrentMethod().Name, "An exception occured while executing Local Sub Agent Restart logic", subAgentRestartException);
                }
                
                logProvider.Trace(MethodInfo.GetCurrentMethod().Name, exception);
                // Every failure that is not recovered ends here. The reason is set to Unknown, but
                // the result code is still SUCCESS, so callers must read
                // FailedHostConnectionReason to detect a failed connection.
                hostConnectionResponse.FailedHostConnectionReason = FailedHostConnectionReason.Unknown;

                return new AgentServiceReturn(AgentServiceReturnResult.SUCCESS, null, null, null);
            }
        }

        /// <summary>
        /// Reports whether a service named after this process is installed on the remote machine.
        /// installed stays false on an authentication failure or an error.
        /// </summary>
        public AgentServiceReturn IsAgentInstalled(string sessionToken, string machineIpAddressOrName, string userName, string password, string domain, out bool installed)
        {
            installed = false;
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.ERROR_AUTHENTICATION,
                            new Exception("ALTERR_AGENTSERVICE_254"));
                }

                // The service name looked up remotely is this AppDomain's friendly name. For a
                // default domain that is the running executable's file name.
                installed = providerFactory.WindowsServiceProvider.IsRemoteServiceInstalled(machineIpAddressOrName, userName, password, domain, AppDomain.CurrentDomain.FriendlyName);

                return new AgentServiceReturn(AgentServiceReturnResult.SUCCESS, null, null, null);
            }
            catch (Exception exception)
            {
                return Response.Map(AgentServiceReturnResult.ERROR_GENERIC,
                        new Exception("ALTERR_AGENTSERVICE_069", exception));
            }
        }

        /// <summary>
        /// Tests the reachability of a specific machine by ip address or name.
        /// </summary>
        public AgentServiceReturn CheckIfMachineIsReachable(string sessionToken, string machineIpAddressOrName, out bool reached)
        {
            // No credentials are involved, so only the provider's reachability answer for the
            // address or name is returned. reached stays false on any failure.
            reached = false;
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.ERROR_AUTHENTICATION,
                            new Exception("ALTERR_AGENTSERVICE_255"));
                }

                reached = providerFactory.WindowsConnectionProvider.CheckIfMachineIsReachable(machineIpAddressOrName);

                return new AgentServiceReturn(AgentServiceReturnResult.SUCCESS, null, null, null);
            }
            catch (Exception exception)
            {
                return Response.Map(AgentServiceReturnResult.ERROR_GENERIC,
                        new Exception("ALTERR_AGENTSERVICE_070", exception));
            }
        }

        #endregion

        /// <summary>
        /// Authenticates the given credentials with the given machine and
        /// returns an authentication token.
        /// </summary>
        public AgentServiceReturn Authenticate(string sessionToken, Host host, out string authenticationToken)
        {
            // The token starts as an empty string, not null, so callers get an empty value
            // whenever a token cannot be produced.
            authenticationToken = string.Empty;
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.ERROR_AUTHENTICATION,
                            new Exception("ALTERR_AGENTSERVICE_256"));
                }

                // The private overload turns its own exceptions into an ERROR_GENERIC result, so
                // its errors reach the caller with its own message and not the one in the catch
                // below.
                return Authenticate(host, out authenticationToken);
            }
            catch (Exception exception)
            {
                return Response.Map(AgentServiceReturnResult.ERROR_GENERIC,
                        new Exception("ALTERR_AGENTSERVICE_071", exception));
            }
        }

        /// <summary>
        /// Checks if the Sub Agent version is up to date.
        /// </summary>
        public AgentServiceReturn IsSubAgentUpToDate(string sessionToken, Host host, out bool upToDate)
        {
            // upToDate starts true and only a negative version comparison clears it. An
            // authentication failure or any error therefore leaves it true, and callers must check
            // the result code before trusting it.
            upToDate = true;
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.ERROR_AUTHENTICATION,
                            new Exception("ALTERR_AGENTSERVICE_072"));
                }

                var subAgentVersion = string.Empty;

                // The connection targets the host address, and the credentials come from the
                // branches below.
                SubAgentServiceConnectionDetails connectionDetails = new SubAgentServiceConnectionDetails
                {
                    ServerAddress = host.HostAddress
                };

                if (host.Credentials is NetworkCredential && !string.IsNullOrEmpty(((NetworkCredential)host.Credentials).Username) &&
                       !string.IsNullOrEmpty(((NetworkCredential)host.Credentials).Password))
                {
                    NetworkCredential networkCredentials = (NetworkCredential)host.Credentials;

                    connectionDetails.Username = !string.IsNullOrEmpty(networkCredentials.Domain) ? networkCredentials.Domain + @"\" + networkCredentials.Username : networkCredentials.Username;
                    connectionDetails.Password = networkCredentials.Password;
                }
                else if (!string.IsNullOrEmpty(host.AuthenticationToken))
                {
                    connectionDetails.Password = host.AuthenticationToken;
                }
                else
                {
                    throw new Exception("ALTERR_AGENTSERVICE_407");
                }

                // The callback stores the call result here. If OpenConnection returns without
                // running the callback, this stays null, the check below throws, and the method
                // also ends in ERROR_GENERIC.
                SubAgentServiceReturn localSubServiceResult = null;

                // Open Connection
                var caller = new CallHelpers();
                caller.OpenConnection(
                    connectionDetails,
                    (s, helper) =>
                    {
                        localSubServiceResult = s.GetVersion(out subAgentVersion, out helper);
                    },
                    callTimeoutType: AuthenticationManager.SubAgentServiceTimeoutType.General);

                if (localSubServiceResult.ReturnResult != SubAgentServiceReturnResult.SUCCESS)
                {
                    // The failing sub-agent result is appended to the message after a |^|
                    // separator.
                    throw new Exception("ALTERR_AGENTSERVICE_360|^|" + localSubServiceResult.ReturnResult);
                }

                // agentProductVersion is compared with the version the sub-agent reported. A zero
                // or positive result leaves upToDate true.
                var result = VersionComparing.CompareTwoClientVersions(agentProductVersion, subAgentVersion);

                if (result < 0)
                {
                    // sub agent version is lower
                    upToDate = false;
                }

                return Response.Map(AgentServiceReturnResult.SUCCESS);
            }
            catch (Exception exception)
            {
                return Response.Map(AgentServiceReturnResult.ERROR_GENERIC,
                        new Exception("ALTERR_AGENTSERVICE_072", exception));
            }
        }

        /// <summary>
        /// Checks if the Sub Agent is authenticated.
        /// </summary>
        public AgentServiceReturn IsSubAgentAuthenticated(string sessionToken, Host host, out bool authenticated)
        {
            // subAgentAuthenticated is a separate local because a lambda cannot capture an out
            // parameter. It is copied to authenticated only after the sub-agent returns SUCCESS,
            // so any failure leaves authenticated false.
            authenticated = false;
            var subAgentAuthenticated = false;
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.ERROR_AUTHENTICATION,
                            new Exception("ALTERR_AGENTSERVICE_073"));
                }

                // Only the host's stored authentication token is sent, as the password with no
                // username. Any network credentials on the host are ignored here, unlike in
                // IsSubAgentUpToDate.
                SubAgentServiceConnectionDetails connectionDetails = new SubAgentServiceConnectionDetails
                {
                    ServerAddress = host.HostAddress,
                    Password = host.AuthenticationToken
                };

                SubAgentServiceReturn localSubServiceResult = null;

                // Open Connection
                var caller = new CallHelpers();
                caller.OpenConnection(
                    connectionDetails,
                    (s, helper) =>
                    {
                        localSubServiceResult = s.IsAuthenticated(out subAgentAuthenticated, out helper);
                    },
                    callTimeoutType: AuthenticationManager.SubAgentServiceTimeoutType.General);

                // The same null risk applies here: if the callback never ran, reading ReturnResult
                // throws and ends in ERROR_GENERIC.
                if (localSubServiceResult.ReturnResult != SubAgentServiceReturnResult.SUCCESS)
                {
                    throw new Exception("ALTERR_AGENTSERVICE_361|^|" + localSubServiceResult.ReturnResult);
                }

                authenticated = subAgentAuthenticated;

                return Response.Map(AgentServiceReturnResult.SUCCESS);
            }
            catch (Exception exception)
            {
                return Response.Map(AgentServiceReturnResult.ERROR_GENERIC,
                        new Exception("ALTERR_AGENTSERVICE_073", exception));
            }
        }

        /// <summary>
        /// Gets a sub-agent token. For a null host or a local address, it reads the token the local
        /// sub-agent keeps on disk. Otherwise it logs on to the remote sub-agent with the host's
        /// username and password and asks it for a token. Every failure, including an empty token,
        /// becomes ERROR_GENERIC with authenticationToken left empty.
        /// </summary>
        private AgentServiceReturn Authenticate(Host host, out string authenticationToken)
        {
            authenticationToken = string.Empty;
            try
            {
                // if sub agent exists on the same machine, we can read the token from file
                if (host == null || NetworkingUtilities.IsLocalIpAddress(host.HostAddress))
                {
                    // A null host is treated as the local machine.
                    // NetworkingUtilities.IsLocalIpAddress decides whether an address is local,
                    // and an empty token read from disk counts as an error.
                    authenticationToken = this.providerFactory.WindowsConnectionProvider.GetAuthenticationTokenFromDisk();
                    if (string.IsNullOrEmpty(authenticationToken))
                    {
                        throw new Exception("ALTERR_AGENTSERVICE_414");
                    }
                }
                else 
                {
                    // Only username-and-password credentials can be exchanged for a token. A
                    // missing credential and any other credential type each throw their own error.
                    if (host.Credentials == null)
                    {
                        throw new Exception("ALTERR_AGENTSERVICE_016");
                    }

                    if (host.Credentials.CredentialType != CredentialTypes.UsernameAndPassword)
                    {
                        throw new Exception("ALTERR_AGENTSERVICE_017");
                    }

                    // This cast depends on the CredentialType check above. As elsewhere, the
                    // domain goes in front of the username when it is present.
                    NetworkCredential networkCredentials = (NetworkCredential)host.Credentials;

                    SubAgentServiceReturn localSubServiceResult = null;
                    var username = !String.IsNullOrEmpty(networkCredentials.Domain) ?
                        networkCredentials.Domain + @"\" + networkCredentials.Username :
                        networkCredentials.Username;

                    SubAgentServiceConnectionDetails connectionDetails = new SubAgentServiceConnectionDetails
                    {
                        Username = username,
                        Password = networkCredentials.Password,
                        ServerAddress = host.HostAddress
                    };

                    var credentials = (NetworkCredential) host.Credentials;
                    // The token goes into this local because a lambda cannot capture an out
                    // parameter. It is copied out only after both checks below pass, so
                    // authenticationToken stays empty on any failure.
                    var tmpAuthenticationToken = string.Empty;

                    // Open Connection
                    var caller = new CallHelpers();
                    caller.OpenConnection(
                        connectionDetails, 
                        (c, helper) => {
                            // The credentials used to open the connection are passed again to
                            // GetAuthenticationToken.
                            localSubServiceResult = c.GetAuthenticationToken(credentials, out tmpAuthenticationToken, out helper);
                        },
                        callTimeoutType:AuthenticationManager.SubAgentServiceTimeoutType.General);

                    if (localSubServiceResult.ReturnResult != SubAgentServiceReturnResult.SUCCESS)
                    {
                        // The failing sub-agent result follows the |^| separator, in the same
                        // format the other sub-agent calls use.
                        throw new Exception("ALTERR_AGENTSERVICE_362|^|" + localSubServiceResult.ReturnResult);
                    }

                    if(string.IsNullOrEmpty(tmpAuthenticationToken)) 
                    {
                        throw new Exception("ALTERR_AGENTSERVICE_413");
                    }

                    authenticationToken = tmpAuthenticationToken;
                }

                return Response.Map(AgentServiceReturnResult.SUCCESS);
            }
            catch (Exception exception)
            {
                return Response.Map(AgentServiceReturnResult.ERROR_GENERIC,
                        new Exception("ALTERR_AGENTSERVICE_074", exception));
            }
        }

        #region Private Methods

        /// <summary>
        /// Returns the IP address of the client, making the service call from within a service.
        /// </summary>
        private string GetClientIpAddress()
        {
            try
            {
                // Outside a WCF operation, OperationContext.Current is null and reading its
                // properties throws. That exception, like any other here, is logged and turned
                // into an empty string.
                OperationContext context = OperationContext.Current;
                MessageProperties properties = context.IncomingMessageProperties;
                // The as-cast gives null when the property has another type, and that case also
                // returns an empty string.
                RemoteEndpointMessageProperty endpointProperty = properties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;

                if (endpointProperty != null)
                {
                    // Only the address is returned; the remote port is a separate property and is
                    // dropped.
                    return endpointProperty.Address;
                }
                
                return string.Empty;
            }
            catch (Exception exception)
            {
                logProvider.Trace(MethodInfo.GetCurrentMethod().Name, exception.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Verify the provided session token
        /// </summary>
        /// <param name="sessionToken">the sessiontoken that has to be verified.</param>
        private bool VerifySessionToken(string sessionToken)
        {
            // Null or empty tokens fail before the lock is taken.
            if (string.IsNullOrEmpty(sessionToken))
            {
                return false;
            }

            // The scan holds the lock on sessionList, so no other code that locks the same object
            // can change it meanwhile. The lookup goes through every session value and needs an
            // exact, case-sensitive match on SessionToken.
            lock (sessionList)
            {
                if (sessionList.Values.Any(sessionData => sessionData.SessionToken == sessionToken))
                {
                    return true;
                }
            }

            return false;
        }

        #endregion

    }


}
