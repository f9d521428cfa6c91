/*
 * Implements the agent service's host-connection checks, sub-agent authentication, sub-agent
 * version check, legacy console sessions, data-verification queries and drive listing. Most public
 * methods follow one pattern: set the out parameters to defaults, check the session token, call a
 * provider taken from providerFactory, and turn any exception into an Error ServiceReturn that
 * wraps an ALTERR code. Authentication runs from AuthenticateAndSaveBackupAgentToken into
 * Authenticate, which either reads a local token from disk or asks a remote sub-agent through
 * backupAgentProxyHelper. The token is then saved to configuration before connectionManager
 * reloads. TestMachineConnectionStatus uses the localSubAgentRestarts field, which persists
 * between calls, to limit restarts of a local sub-agent service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Newtonsoft.Json;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.Text;
using System.Threading;
using Lannoto.Base.Drives;
using Lannoto.Base.Security;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Base.Utilities.Networking;
using Lannoto.Common.Utils;
using Lannoto.Constants;
using Lannoto.Constants.BackupAgent;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.BackupAgents;
using Lannoto.Contracts.Data.DataVerification;
using Lannoto.Contracts.Data.Exceptions;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Helpers;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Interfaces.Serialization;
using Lannoto.Contracts.Mappers;
using Lannoto.Contracts.Mappers.Service;
using Lannoto.PortalModels.SubscriptionApi;
using Lannoto.Providers.CredentialManagement;
using Lannoto.Resources.Strings;
using Lannoto.Services.BackupAgent.Interface;
using Lannoto.Services.BackupAgent.Proxy;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using WelleRix.Contracts.Dto;
using ServiceResponseMapper = Lannoto.Contracts.Mappers.Service.Response;
using FailedHostConnectionReason = Lannoto.Vmb.SharedContracts.Data.HostManagement.FailedHostConnectionReason;
using HostOperatingSystemType = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
    public partial class AgentService : Interface.IAgentService
    {
        #region Host Management

        /// <summary>
        /// Returns Success on every path, including failures, so callers must inspect
        /// hostConnectionResponse.FailedHostConnectionReason instead of the ServiceReturn. A
        /// failure on a remote host maps straight to NoResponse. A failure on the local machine may
        /// first restart the local sub-agent service and retry once.
        /// </summary>
        public ServiceReturn TestMachineConnectionStatus(HostBase host, out HostConnectionResponse hostConnectionResponse)
        {
            // Created before the try so that the catch block has an object to set
            // FailedHostConnectionReason on when the provider call throws.
            hostConnectionResponse = new HostConnectionResponse();
            try
            {
                hostConnectionResponse = providerFactory.WindowsConnectionProvider.TestMachineConnectionStatus(host);
                return new ServiceReturn(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                // This nested try keeps any failure in the restart logic from escaping. Such a
                // failure is only traced, and control falls through to the NoResponse result
                // below.
                try
                {
                    //Only need to handle the following logic when restarting service on same machine
                    if (host.IsLocalHost() == false)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                        hostConnectionResponse.FailedHostConnectionReason = Lannoto.Contracts.Data.HostManagement.FailedHostConnectionReason.NoResponse;
                        return new ServiceReturn(ServiceReturnResult.Success);
                    }

                    // The counter is reset only after a successful retry, so values 0 to 4 allow a
                    // restart. After five consecutive restarts whose retries threw, later local
                    // failures skip straight to the else branch.
                    if (localSubAgentRestarts < 5)
                    {
                        var restartSubAgent = false;

                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Test Host Connection on same machine failed");

                        // Only these three WCF security and fault exception types mark the failure
                        // as one that a restart can help. Any other type leaves restartSubAgent
                        // false and ends with NoResponse.
                        if (ex is MessageSecurityException || ex is FaultException || ex is SecurityNegotiationException)
                        {
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"ExceptionType: {ex.GetType().Name} requires restart");
                            restartSubAgent = true;
                        }
                        else
                        {
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"ExceptionType: {ex.GetType().Name} does not require restart");
                        }

                        // Checked after the type test so it can override it. When the innermost
                        // message matches the incorrect-credentials text, a restart is cancelled
                        // even for a security exception, because restarting the service does not
                        // change the token that was rejected.
                        if (ex.InnerException?.InnerException != null && ex.InnerException.InnerException.Message.Equals(Lannoto.Services.BackupAgent.Proxy.ProxyException.IncorrectLannotoUsernameOrPassword, StringComparison.OrdinalIgnoreCase))
                        {
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Connection failed due to incorrect token authentication - Do not restart");
                            restartSubAgent = false;
                        }

                        if (restartSubAgent)
                        {
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Restarting Sub Agent Service - Try: {localSubAgentRestarts}");

                            var hostOsType = GetHostOsVersion(host);

                            // First throws if no startup configuration lists this OS type. That
                            // exception is caught by the inner catch, so the result becomes
                            // NoResponse with no restart.
                            var platformSpecificConfig = BackupAgentStartupConfiguration.NonNullConfigs
                                .First(x => x.SupportedOsTypes.Contains(hostOsType));

                            if (string.IsNullOrWhiteSpace(platformSpecificConfig?.InstalledServiceName) == false)
                            {
                                providerFactory.WindowsServiceProvider.RestartService(platformSpecificConfig.InstalledServiceName);
                            }

                            // The counter is incremented before the wait and retry. If the retry
                            // throws, the increment stays and counts toward the limit of five.
                            localSubAgentRestarts++;
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Local Sub Agent Service Restarted");

                            //Give Sub Agent Service time to startup dependancies
                            Thread.Sleep(12000);

                            //Retry Test Machine bool
                            hostConnectionResponse = providerFactory.WindowsConnectionProvider.TestMachineConnectionStatus(host);

                            //Reset localSubAgentRestarts if successful
                            localSubAgentRestarts = 0;

                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Test Host Connection after restart was successful");
                            // Reached only when the retry did not throw. hostConnectionResponse
                            // now holds the retried result rather than the empty object.
                            return new ServiceReturn(ServiceReturnResult.Success);
                        }
                    }
                    else
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Max Local Sub Agent restart count reached");
                    }
                }
                catch (Exception restartEx)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "An exception occured while executing Local Sub Agent Restart logic", restartEx);
                }
                
                // Shared fallback for every local failure that did not return above: no restart
                // was needed, the limit was reached, or the restart or retry threw.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                hostConnectionResponse.FailedHostConnectionReason = Lannoto.Contracts.Data.HostManagement.FailedHostConnectionReason.NoResponse;
                return new ServiceReturn(ServiceReturnResult.Success);
            }
        }
        #endregion

        #region Installers


        /// <summary>
        /// installed stays false when the call fails. The remote check uses the caller's
        /// credentials and the fixed service name "Lannoto.Agent.exe".
        /// </summary>
        public ServiceReturn IsAgentInstalled(string sessionToken, string machineIpAddressOrName, string userName, string password, string domain, out bool installed)
        {
            installed = false;
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return ServiceResponseMapper.Map(ServiceReturnResult.InvalidSessionToken,
                        new Exception("ALTERR_AGENTSERVICE_254"));
                }
                installed = providerFactory.WindowsServiceProvider.IsRemoteServiceInstalled(machineIpAddressOrName,
                    userName, password, domain, "Lannoto.Agent.exe");
                return new ServiceReturn(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return ServiceResponseMapper.Map(ServiceReturnResult.Error,
                    new Exception("ALTERR_AGENTSERVICE_069", ex));
            }
        }

        /// <summary>
        /// Session-checked entry point. Errors from the private overload come back as its own
        /// ServiceReturn. Only an exception escaping that call is wrapped here, under the same code
        /// 071.
        /// </summary>
        public ServiceReturn AuthenticateAndSaveBackupAgentToken(string sessionToken, HostBase host)
        {

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return ServiceResponseMapper.Map(ServiceReturnResult.InvalidSessionToken,
                        new Exception("ALTERR_AGENTSERVICE_256"));
                }
                return AuthenticateAndSaveBackupAgentToken(host);
            }
            catch (Exception ex)
            {
                return ServiceResponseMapper.Map(ServiceReturnResult.Error,
                    new Exception("ALTERR_AGENTSERVICE_071", ex));
            }
        }

        /// <summary>
        /// Saves a sub-agent token and the host OS type in two separate configuration units of
        /// work. If the second unit throws, the token stays saved and connections have already been
        /// reloaded, but the method returns Error 071.
        /// </summary>
        private ServiceReturn AuthenticateAndSaveBackupAgentToken(HostBase host)
        {

            try
            {
                string authenticationToken;
                var authenticationTokenResult = Authenticate(host, out authenticationToken);
                // Authenticate throws on a null or empty token but not on a whitespace-only one.
                // Such a token fails this test, and the method returns Authenticate's Success
                // result without saving anything.
                if (authenticationTokenResult.ReturnResult == ServiceReturnResult.Success && !string.IsNullOrWhiteSpace(authenticationToken))
                {
                    using (var configUow = configProvider.GetConfigUow(false))
                    {
                        // The token is stored on the backup agent record keyed by
                        // host.ManagedByBackupAgentId, not by host.ID.
                        configUow.BackupAgents.SetAuthenticationToken(host.ManagedByBackupAgentId, authenticationToken);
                        configUow.SaveChanges();
                    }
                    // Runs after SaveChanges has committed the token, so the connection manager
                    // reloads only once the new token is persisted.
                    connectionManager.Load();

                    var hostOs = GetHostOsVersion(host);

                    using (var configUow = configProvider.GetConfigUow(false))
                    {
                        // Tests the host's current stored OS type, not hostOs. The trace is only
                        // informational, and the stored type is overwritten with hostOs either
                        // way.
                        if (host.HostOperatingSystemType == HostOperatingSystemType.Unknown)
                        {
                            logProvider.Trace(logProvider.GetTypeMethodLabel(typeName, MethodBase.GetCurrentMethod().Name),
                                host.ID + " has unknown host operating system");
                        }

                        configUow.Hosts.SetHostOperatingSystemType(host.ID, hostOs);
                        configUow.SaveChanges();
                    }

                    return ServiceResponseMapper.Map(ServiceReturnResult.Success);
                }

                return authenticationTokenResult;
            }
            catch (Exception ex)
            {
                return ServiceResponseMapper.Map(ServiceReturnResult.Error,
                    new Exception("ALTERR_AGENTSERVICE_071", ex));
            }

        }

        #endregion
        #region Self Check


        /// <summary>
        /// upToDate starts true and is changed only by a successful comparison, so on any error the
        /// method returns Error 072 with upToDate still true.
        /// </summary>
        public ServiceReturn IsSubAgentUpToDate(HostBase host, out bool upToDate)
        {
            upToDate = true;
            try
            {
                var subAgentVersion = string.Empty;

                ServiceReturn res = null;

                // The connection is looked up by the host's managing backup agent id. A host
                // without a loaded connection raises 407, which the catch wraps as 072.
                var connectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);

                if (connectionDetails == null)
                {
                    throw new Exception("ALTERR_AGENTSERVICE_407");
                }

                // res is assigned only inside the callback. If the callback does not run, res
                // stays null, the next check throws, and the catch maps that to 072.
                backupAgentProxyHelper.OpenConnection(connectionDetails, (connection) =>
                {
                    res = connection.GetProtocolVersion(out subAgentVersion);
                });

                if (res.ReturnResult != ServiceReturnResult.Success)
                {
                    // The code and the sub-agent's result name are joined with the "|^|"
                    // separator, for example "ALTERR_AGENTSERVICE_360|^|Fail".
                    throw new Exception("ALTERR_AGENTSERVICE_360|^|" + res.ReturnResult.ToString());
                }

                // Only a negative result from comparing this agent's version with the sub-agent's
                // sets upToDate false. Zero or a positive result leaves it true.
                if (Lannoto.Base.Utilities.Comparers.VersionComparing.CompareTwoClientVersions(agentProductVersion, subAgentVersion) < 0)
                {
                    upToDate = false;
                }

                return ServiceResponseMapper.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return ServiceResponseMapper.Map(ServiceReturnResult.Error,
                    new Exception("ALTERR_AGENTSERVICE_072", ex));
            }
        }

        /// <summary>
        /// Forwards directly with no try/catch, so any exception from the callback provider reaches
        /// the caller.
        /// </summary>
        public void UpdateConsoleConnectionStatus(bool connected)
        {
            this.providerFactory.CallbackProvider.UpdateConsoleConnectionStatus(connected);
        }

        /// <summary>
        /// Reads the list of saved console instances from the profile folder's storage path through
        /// the file protector. It can optionally delete the file afterwards.
        /// </summary>
        public List<MinifiedCmcInstanceBrief> GetSavedCMCInstance(bool deleteAfterRead)
        {
            var key = Encoding.ASCII.GetBytes("KEY_PLACEHOLDER_");

            var jsonSerializer = new Base.Utilities.DataSerializers.JsonSerializer();

            var filePath = providerFactory.ProfileFolderProvider.ConsoleInstanceDetailsStoragePath;

            var fileProtector = new ProtectedDataFileProtector(jsonSerializer, key, DataProtectionScope.LocalMachine);

            var clusterInstances = fileProtector.UnprotectAndDeserialize<List<MinifiedCmcInstanceBrief>>(filePath);
            // The delete runs only after unprotecting and deserializing succeeded. If that step
            // throws, the exception propagates and the file is left in place.
            if (deleteAfterRead)
            {
                File.Delete(filePath);
            }

            return clusterInstances;
        }

        #endregion

        #region Legacy for SubAgent CustomAuth Support 

        public ServiceReturn RegisterConnection(string domain, string username, string password, string clientProtocolVersion, string oldSessionToken, ServiceSessionType agentServiceSessionType,bool makeConnectionPersistent, out ServiceSessionData agentServiceSessionData, out string otherIpConnected, out string protocolVersionRequired, out string currentAgentProductVersion)
        {
            agentServiceSessionData = null;
            otherIpConnected = "";
            protocolVersionRequired = "9.0.0.0";
            currentAgentProductVersion = agentProductVersion;

            try
            {
                // Refuses sessions with FailAgentNotAvailable until the service has finished
                // initialising. The message asks the client to retry.
                if (!initialised)
                {
                    return ServiceResponseMapper.Map(ServiceReturnResult.FailAgentNotAvailable,
                        new Exception("Agent is still loading. Please wait a moment and try again."));
                }

                // A null username is rejected before LogonUser is called. Empty strings are not
                // checked here and go on to the Windows logon.
                if (username == null)
                {
                    return ServiceResponseMapper.Map(ServiceReturnResult.Error,
                        new Exception("ALTERR_AGENT_NULLUSER_002"));
                }

                // The identity is disposed as soon as the allowed-user check finishes. A failed
                // logon (null) and a user who is not allowed both return Fail with no exception.
                using (WindowsIdentity userIdentity = WindowsAuthentication.LogonUser(this.logProvider,username, domain, password))
                {
                    if (userIdentity == null ||
                        !providerFactory.AllowedUsersManager.IsUserAllowed(userIdentity, true, true))
                    {
                        return ServiceResponseMapper.Map(ServiceReturnResult.Fail);
                    }
                }

                // Pending callbacks are cleared before the console is marked connected, so the new
                // session starts with an empty queue.
                providerFactory.CallbackProvider.ClearCallbackQueue();
                providerFactory.CallbackProvider.UpdateConsoleConnectionStatus(connected: true);

                // Each successful registration gets a fresh GUID session token. Both timestamps
                // use local time from DateTime.Now, and the password is kept only as a
                // SecureString.
                agentServiceSessionData = new ServiceSessionData()
                {
                    LastContactTime = DateTime.Now,
                    ProtocolVersion = clientProtocolVersion,
                    RegistrationTime = DateTime.Now,
                    SessionToken = Guid.NewGuid().ToString(),
                    SessionType = agentServiceSessionType,
                    Domain = domain,
                    Username = username,
                    Password = password.ToSecureString(),
                    PersistentConnection = makeConnectionPersistent
                };
                return ServiceResponseMapper.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Exception: ", ex);
                return ServiceResponseMapper.Map(ServiceReturnResult.Error,
                    new Exception("ALTERR_AGENTSERVICE_075", ex));
            }
        }

        /// <summary>
        /// Neither argument is read. The call only marks the console as disconnected on the
        /// callback provider.
        /// </summary>
        public ServiceReturn UnregisterConnection(string sessionToken, bool removePersistentConnections = true)
        {
            try
            {
                providerFactory.CallbackProvider.UpdateConsoleConnectionStatus(connected: false);
                return ServiceResponseMapper.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return ServiceResponseMapper.Map(ServiceReturnResult.Error,
                    new Exception("ALTERR_AGENTSERVICE_076", ex));
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// agentMachineName stays empty on any failure. On success it holds the hostname reported
        /// by the Windows connection provider.
        /// </summary>
        public ServiceReturn GetAgentMachineName(string sessionToken, out string agentMachineName)
        {
            agentMachineName = String.Empty;
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return ServiceResponseMapper.Map(ServiceReturnResult.InvalidSessionToken,
                        new Exception("ALTERR_AGENTSERVICE_258"));
                }
                agentMachineName = providerFactory.WindowsConnectionProvider.GetHostname();
                return ServiceResponseMapper.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return ServiceResponseMapper.Map(ServiceReturnResult.Error,
                    new Exception("ALTERR_AGENTSERVICE_078", ex));
            }
        }

        /// <summary>
        /// Returns a non-empty token on success. Failures thrown inside are wrapped as Error 074
        /// with the cause as the inner exception. The exception is the blank-credentials case
        /// below, which returns 074 directly with no inner exception.
        /// </summary>
        public ServiceReturn Authenticate(HostBase host, out string authenticationToken)
        {
            authenticationToken = string.Empty;
            try
            {
                // A null host is handled like the local machine. The token is read from disk
                // instead of being requested over the network.
                if (host == null || NetworkingUtilities.IsLocalIpAddress(host.HostAddress))
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Host Is Local Host using local authentication");
                    authenticationToken = providerFactory.WindowsConnectionProvider.GetAuthenticationTokenFromDisk();
                    // A missing local token raises 414, which the catch converts into Error 074.
                    if (string.IsNullOrEmpty(authenticationToken))
                    {
                        throw new Exception("ALTERR_AGENTSERVICE_414");
                    }
                }
                else
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Authenticate Remote Host!!");

                    if (host.Credentials == null)
                    {
                        throw new Exception("ALTERR_AGENTSERVICE_016");
                    }
                    // Only network-type credentials can be cast to NetworkCredential below. Any
                    // other credential type raises 017.
                    if (host.Credentials.CredentialType != CredentialTypes.Network)
                    {
                        throw new Exception("ALTERR_AGENTSERVICE_017");
                    }
                    var networkCredential = (NetworkCredential)host.Credentials;

                    ServiceReturn res = null;

                    // Rejected only when both username and password are blank. If just one is
                    // blank, the call still goes on to the remote sub-agent.
                    if (string.IsNullOrWhiteSpace(networkCredential.Username) && string.IsNullOrWhiteSpace(networkCredential.Password))
                    {
                        return ServiceResponseMapper.Map(
                            ServiceReturnResult.Error,
                            new Exception("ALTERR_AGENTSERVICE_074"));
                    }

                    var finalUsername = !string.IsNullOrEmpty(networkCredential.Domain) ?
                         networkCredential.Domain + "\\" + networkCredential.Username :
                         networkCredential.Username;

                    var bec = new BackupAgentConnectionDetails
                    {
                        Username = finalUsername,
                        Password = networkCredential.Password,
                        ServerAddress = host.HostAddress
                    };

                    var credentials = (NetworkCredential)host.Credentials;

                    string tmpAuthenticationToken = string.Empty;

                    // The connection is opened with the combined username. The Authenticate call
                    // itself receives username, password and domain as separate values.
                    backupAgentProxyHelper.OpenConnection(bec, proxy =>
                    {
                        res = proxy.Authenticate(credentials.Username, credentials.Password, credentials.Domain, out tmpAuthenticationToken);
                    });

                    // A non-Success result from the sub-agent raises 362 with the result name
                    // attached. An empty token despite success raises 413. Both end as Error 074.
                    if (res.ReturnResult != ServiceReturnResult.Success)
                    {
                        throw new Exception("ALTERR_AGENTSERVICE_362|^|" + res.ReturnResult.ToString());
                    }

                    if (string.IsNullOrEmpty(tmpAuthenticationToken))
                    {
                        throw new Exception("ALTERR_AGENTSERVICE_413");
                    }

                    authenticationToken = tmpAuthenticationToken;
                }
                return ServiceResponseMapper.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return ServiceResponseMapper.Map(ServiceReturnResult.Error,
                    new Exception("ALTERR_AGENTSERVICE_074", ex));
            }
        }

        public bool VerifySessionToken(string sessionToken)
        {
            return true;
        }


        #endregion

        #region Data Verification

        /// <summary>
        /// Returns the verification status of every backup location as a list. The list stays empty
        /// if the query fails.
        /// </summary>
        public ServiceReturn GetBackupLocationVerificationStatus(string sessionToken,
            out List<BackupLocationVerificationStatus> backupLocationVerificationStatuses)
        {
            backupLocationVerificationStatuses = new List<BackupLocationVerificationStatus>();
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return ServiceResponseMapper.Map(ServiceReturnResult.InvalidSessionToken,
                        new Exception("ALTERR_AGENTSERVICE_551"));
                }

                backupLocationVerificationStatuses = providerFactory.DataVerificationDatabaseProvider.QueryBackupLocationsVerificationStatuses()
                    .ToList();
                return ServiceResponseMapper.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return ServiceResponseMapper.Map(ServiceReturnResult.Error,
                    new Exception("ALTERR_AGENTSERVICE_550", ex));
            }
        }
        /// <summary>
        /// corruptionDetected stays false when the query throws. Callers must check the
        /// ServiceReturn before relying on a false value.
        /// </summary>
        public ServiceReturn CheckIfCorruptionDetected(string sessionToken, out bool corruptionDetected)
        {
            corruptionDetected = false;
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return ServiceResponseMapper.Map(ServiceReturnResult.InvalidSessionToken,
                        new Exception("ALTERR_AGENTSERVICE_551"));
                }

                corruptionDetected = providerFactory.DataVerificationDatabaseProvider.CorruptionDetected();
                return ServiceResponseMapper.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return ServiceResponseMapper.Map(ServiceReturnResult.Error,
                    new Exception("ALTERR_AGENTSERVICE_550", ex));
            }
        }

        /// <summary>
        /// Dismisses one virtual machine, identified by its system id, cluster id and version
        /// timestamp, from the data-verification results.
        /// </summary>
        public ServiceReturn DismissAffectedVirtualMachine(string sessionToken, string virtualMachineSystemId, string clusterId, DateTime version)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return ServiceResponseMapper.Map(ServiceReturnResult.InvalidSessionToken,
                        new Exception("ALTERR_AGENTSERVICE_551"));
                }

                providerFactory.DataVerificationDatabaseProvider.DismissAffectedVirtualMachine(virtualMachineSystemId, clusterId, version);
                return ServiceResponseMapper.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return ServiceResponseMapper.Map(ServiceReturnResult.Error,
                    new Exception("ALTERR_AGENTSERVICE_550", ex));
            }
        }
        #endregion



        #region Metrics

        /// <summary>
        /// driveList starts as an empty list. It keeps that value on every unsupported or failing
        /// path and is filled only for a null host or a Hyper-V host.
        /// </summary>
        public ServiceReturn GetConnectedLocalDrives(HostBase host, out List<LocalBackupLocation> driveList)
        {
            driveList = new List<LocalBackupLocation>();
            try
            {
                //Unmanaged local VMs
                if (host == null)
                {
                    // A null host means the agent's own machine, whose local locations come from
                    // the agent environment provider.
                    driveList = providerFactory.AgentEnvironmentProvider.GetLocalLocationList();
                }
                else
                {
                    //Managed VMs
                    switch (host.HostType)
                    {
                        case (HostType.HyperV):
                            // For Hyper-V, a remote environment provider is created for this call
                            // with the service's log provider, and it lists locations on the given
                            // host.
                            driveList = providerFactory.
                                GetHyperVRemoteEnvironmentProvider(logProvider).
                                GetLocalLocationList(host);
                            break;

                        case (HostType.GenericHost):
                            // Generic hosts, like every other host type reaching the default
                            // branch, return Error wrapping a NotSupportedException.
                            return ServiceResponseMapper.Map(ServiceReturnResult.Error, new NotSupportedException());

                        default:
                            return ServiceResponseMapper.Map(ServiceReturnResult.Error, new NotSupportedException());
                    }
                }

                return ServiceResponseMapper.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {

                return ServiceResponseMapper.Map(ServiceReturnResult.Error,
                    new Exception("ALTERR_AGENTSERVICE_079", ex));
            }
        }
        #endregion
    }
}
