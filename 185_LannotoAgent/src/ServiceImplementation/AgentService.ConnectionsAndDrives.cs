/*
 * Handles console and REST API sessions with this agent, a hardware id lookup, and backup-location
 * drive operations on the agent's own machine or on a remote Hyper-V host. RegisterConnection
 * issues a session token and stores the session in sessionList, keyed by that token;
 * PollConnection refreshes its LastContactTime and UnregisterConnection removes it, all under a
 * lock on sessionList. Most other methods first pass the token through VerifySessionToken. A null
 * host means the local machine via providerFactory.AgentEnvironmentProvider, a Hyper-V host goes
 * to hyperVRemoteHostEnvironmentProvider, and VMware or other host types get a
 * NotSupportedException result. Every method catches exceptions and turns them into an
 * AgentServiceError result carrying its own ALTERR code.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Agent.Interface;
using Lannoto.Agent.Interface.Data;
using System.Diagnostics;
using System.Security.Principal;
using System.Security.AccessControl;
using Lannoto.Base.Security;
using Configuration;
using Lannoto.Contracts;
using Lannoto.Agent.Mappers;
using Lannoto.Base.Utilities.Comparers;
using Lannoto.Base.Utilities.Mappers.Contracts;
using System.Reflection;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.MspClient.Config;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Exchange;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Data.Permissions;
using Lannoto.Contracts.Data.Permissions.Enums;
using Lannoto.Contracts.Data.FileLevel;
using Lannoto.Contracts.Data.InstantBoot;
using Lannoto.Contracts.Data.KeyManagement;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.LocationManagement;
using Lannoto.Contracts.Data.Notifications;
using WelleRix.Contracts.Dto;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.BackupServer;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.Exchange;
using Lannoto.Contracts.Interfaces.Exchange.Mangement;
using Lannoto.Contracts.Interfaces.Exchange.Restore;
using Lannoto.Contracts.Interfaces.File;
using Lannoto.Contracts.Interfaces.FileLevel;
using Lannoto.Contracts.Interfaces.BackupServer.Hosts;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.InstantBoot;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.MspClient;
using Lannoto.Contracts.Interfaces.Notifications;
using Lannoto.Contracts.Interfaces.Offsite;
using Lannoto.Contracts.Interfaces.Progress;
using Lannoto.Contracts.Interfaces.Reports;
using Lannoto.Contracts.Interfaces.Sql;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.SubAgent.Interface;
using Lannoto.SubAgent.Interface.Data;
using Lannoto.SubAgent.Proxy;

namespace Lannoto.Agent.ServiceImplementation
{
    public partial class AgentService : IAgentService, IAgentBackupOperations, IAgentConfiguration, IAgentConnectionManagement, IAgentDriveManagement, IAgentErrorHistory, IAgentFileSystem, IAgentHistory, IAgentHostEnvironment, IAgentInstantBoot, IAgentItemLevelRestore, IAgentJobManagement, IAgentJobScheduling, IAgentLicensing, IAgentMaintenance, IAgentMigrate, IAgentNotifications, IAgentOffsiteCopyOperations, IAgentProgress, IAgentQueries, IAgentRestoreOperations, IAgentVirtualMachineSummary, IAgentReports, IAgentCallbacks, IAgentInstallers, IAgentExchangeItemLevelRestore, IAgentCharts, IAgentCentralMonitoringConsole, IAgentErrorReport, IAgentMspLink
    {
        #region Connection Management

        /// <summary>
        /// Rejects the caller unless the agent is initialised, the Windows user is known and
        /// allowed, and the protocol versions match; it then applies the one-console rules and adds
        /// a new session with a fresh GUID token.
        /// </summary>
        public AgentServiceReturn RegisterConnection(string clientProtocolVersion, string oldSessionToken, AgentServiceSessionType agentServiceSessionType, out AgentServiceSessionData agentServiceSessionData, out string otherIpConnected, out string protocolVersionRequired, out string currentAgentProductVersion)
        {
            // The version out values are set before any check, so even a rejected caller learns
            // which protocol version is required and which product version the agent runs.
            agentServiceSessionData = null;
            otherIpConnected = "";
            protocolVersionRequired = AgentServiceConnectionDetails.AgentProtocolVersion;
            currentAgentProductVersion = agentProductVersion;

            try
            {
                if (!initialised)
                {
                    return Response.Map(AgentServiceReturnResult.AgentServiceNotYetInitialised, new Exception("Agent is still loading. Please wait a moment and try again."));
                }
                if (ServiceSecurityContext.Current.WindowsIdentity.User == null)
                {
                    return Response.Map(AgentServiceReturnResult.AgentServiceError, new Exception("ALTERR_AGENT_NULLUSER_002"));
                }
                // The user check runs only after the null check on the user, so a connection
                // without a resolvable Windows user fails with its own error code instead of
                // reaching the allowed-users lookup.
                if (!allowedUsersManager.IsUserAllowed(ServiceSecurityContext.Current.WindowsIdentity, true, true))
                {
                    return Response.Map(AgentServiceReturnResult.ConnectionFailedUserNotAllowed);
                }

                // Any non-zero comparison is rejected, so a client protocol older or newer than
                // the agent's is refused; the log text prints ">" in both cases.
                var comparison = VersionComparing.CompareTwoClientVersions(AgentServiceConnectionDetails.AgentProtocolVersion, clientProtocolVersion);

                if (comparison != 0)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Registration cancelled - incompatible Console Version: " + clientProtocolVersion + " > " + AgentServiceConnectionDetails.AgentProtocolVersion);
                    return Response.Map(AgentServiceReturnResult.ConnectionFailedProtocolIncompatibility);
                }

                // Register Connection
                lock (sessionList)
                {
                    // Only console and REST API registrations go through these session rules;
                    // other session types are added without looking at existing sessions or
                    // removing any.
                    if (agentServiceSessionType == AgentServiceSessionType.ManagementConsole || agentServiceSessionType == AgentServiceSessionType.RestApiSession)
                    {
                        //remove old management console sessions, which haven't been polling for over 20 secs
                        var listToBeRemoved = new List<string>();
                        foreach (var temp in sessionList.Values)
                        {
                            // The caller's own previous session, identified by oldSessionToken, is
                            // exempt from the live-console check, so a console reconnecting after
                            // a restart is not blocked by its own old session.
                            if (temp.SessionToken != oldSessionToken)
                            {
                                if (temp.SessionType == AgentServiceSessionType.ManagementConsole)
                                {
                                    // A console session with a null LastContactTime, or one last
                                    // polled 20 seconds or more ago, counts as stale. For example,
                                    // another console that polled 12 seconds ago blocks this
                                    // registration, while one that polled 25 seconds ago does not
                                    // block it and is dropped further down.
                                    if (temp.LastContactTime != null && DateTime.Now.Subtract((DateTime)temp.LastContactTime).TotalSeconds < 20)
                                    {
                                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Registration cancelled - A different console is already registered and last poll was less than 20 seconds ago.");
                                        // otherIpConnected reports the address of the session that
                                        // caused the refusal, so the caller can show who is
                                        // already connected.
                                        otherIpConnected = temp.IpAddress;
                                        return Response.Map(AgentServiceReturnResult.ConnectionFailedBecauseConsoleAlreadyConnected);
                                    }
                                }
                            }

                            // A new console may not start while any REST API session exists,
                            // whatever its last contact time, but a new REST API session is not
                            // blocked by other REST API sessions.
                            if (agentServiceSessionType == AgentServiceSessionType.ManagementConsole && temp.SessionType == AgentServiceSessionType.RestApiSession)
                            {
                                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Registration cancelled - Cannot start a mangement console session when there is an active REST API session");
                                otherIpConnected = temp.IpAddress;
                                return Response.Map(AgentServiceReturnResult.ConnectionFailedManagementConsoleAnotherRestApiSessionActive);
                            }
                            else
                            {
                                // For a console registration every session that got past the
                                // checks above is queued for removal, including the caller's old
                                // session and stale consoles; a REST API registration removes
                                // nothing.
                                if (agentServiceSessionType == AgentServiceSessionType.ManagementConsole)
                                {
                                    listToBeRemoved.Add(temp.SessionToken);
                                }
                            }
                        }

                        // Removal happens in a second loop because the dictionary cannot be
                        // changed while its values are being enumerated. An early return from the
                        // checks above leaves every session in place, including those already
                        // queued.
                        foreach (var s in listToBeRemoved)
                        {
                            sessionList.Remove(s);
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Removing old session token: " + s);
                        }
                    }

                    // Every successful registration clears pending callbacks and marks a console
                    // as connected, whatever the session type.
                    providerFactory.CallbackProvider.ClearCallbackQueue();
                    providerFactory.CallbackProvider.UpdateConsoleConnectionStatus(true);

                    // Both time fields start at now, so a session that has just registered counts
                    // as live for the 20-second rule until it stops polling.
                    agentServiceSessionData = new AgentServiceSessionData
                    {
                        LastContactTime = DateTime.Now,
                        ProtocolVersion = clientProtocolVersion,
                        RegistrationTime = DateTime.Now,
                        IpAddress = GetClientIpAddress(),
                        SessionToken = Guid.NewGuid().ToString(),
                        SessionType = agentServiceSessionType,
                        UserSid = ServiceSecurityContext.Current.WindowsIdentity.User.ToString()
                    };

                    // The new GUID token becomes the dictionary key, and clients must pass it to
                    // the other methods through VerifySessionToken.
                    sessionList.Add(agentServiceSessionData.SessionToken, agentServiceSessionData);
                }

                return Response.Map(AgentServiceReturnResult.ProcessedOk);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Exception: ", ex);
                return Response.Map(AgentServiceReturnResult.AgentServiceError, new Exception("ALTERR_AGENTSERVICE_075", ex));
            }
        }

        /// <summary>
        /// Removes the session without verifying the token; an unknown token removes nothing and
        /// still returns ProcessedOk.
        /// </summary>
        public AgentServiceReturn UnregisterConnection(string sessionToken)
        {
            try
            {
                lock (sessionList)
                {
                    sessionList.Remove(sessionToken);

                    // The console-connected flag is cleared only when no session of any type
                    // remains, so one leftover REST API session keeps it set.
                    if (sessionList.Count == 0)
                    {
                        providerFactory.CallbackProvider.UpdateConsoleConnectionStatus(false);
                    }
                }
                return Response.Map(AgentServiceReturnResult.ProcessedOk);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.AgentServiceError, new Exception("ALTERR_AGENTSERVICE_076", ex));
            }
        }

        /// <summary>
        /// Polling keeps a session live; RegisterConnection treats a console that has not polled
        /// for 20 seconds as replaceable.
        /// </summary>
        public AgentServiceReturn PollConnection(string sessionToken)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.ErrorSessionTokenNotVerified, new Exception("ALTERR_AGENTSERVICE_257"));
                }
                lock (sessionList)
                {
                    // The loop walks every entry and updates the one whose key equals the token; a
                    // verified token with no matching entry changes nothing.
                    foreach (var session in sessionList)
                    {
                        if (session.Key == sessionToken)
                        {
                            session.Value.LastContactTime = DateTime.Now;
                        }
                    }
                }

                return Response.Map(AgentServiceReturnResult.ProcessedOk);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.AgentServiceError, new Exception("ALTERR_AGENTSERVICE_077", ex));
            }
        }

        #endregion Connection Management

        #region Configuration

        /// <summary>
        /// Returns the agent's host name as reported by the Windows connection provider; on error
        /// the out value stays empty.
        /// </summary>
        public AgentServiceReturn GetAgentMachineName(string sessionToken, out string agentMachineName)
        {
            agentMachineName = string.Empty;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.ErrorSessionTokenNotVerified, new Exception("ALTERR_AGENTSERVICE_258"));
                }

                agentMachineName = providerFactory.WindowsConnectionProvider.GetHostname();

                return Response.Map(AgentServiceReturnResult.ProcessedOk);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.AgentServiceError, new Exception("ALTERR_AGENTSERVICE_078", ex));
            }
        }

        /// <summary>
        /// For a Hyper-V host the id is fetched from the sub-agent on that host; for any other host
        /// type it is copied from host.ID.
        /// </summary>
        public AgentServiceReturn GetHardwareIdFromSubAgent(string sessionToken, Host host, out string id)
        {
            id = string.Empty;

            try
            {
                // Only the Hyper-V branch checks the session token; the other branch returns
                // host.ID without calling VerifySessionToken, and a null host throws here and ends
                // up as ALTERR_AGENTSERVICE_405.
                if (host.HostType == HostType.HyperV)
                {
                    if (!VerifySessionToken(sessionToken))
                    {
                        return Response.Map(AgentServiceReturnResult.ErrorSessionTokenNotVerified, new Exception("ALTERR_AGENTSERVICE_403"));
                    }

                    // Both locals are captured by the lambda below and written inside it, then
                    // read once OpenConnection has run the call.
                    SubAgentServiceReturn subAgentServiceReturn = null;
                    var tmpId = string.Empty;
                    var subAgentServiceConnectionDetails = new SubAgentServiceConnectionDetails
                                                            {
                                                                ServerAddress = host.HostAddress,
                                                            };

                    if (host.Credentials is NetworkCredential && !string.IsNullOrEmpty(((NetworkCredential)(host.Credentials)).Username) &&
                        !string.IsNullOrEmpty(((NetworkCredential)(host.Credentials)).Password))
                    {
                        var nc = (NetworkCredential)host.Credentials;
                        subAgentServiceConnectionDetails.Username = !string.IsNullOrEmpty(nc.Domain) ? nc.Domain + "\\" + nc.Username : nc.Username;
                        subAgentServiceConnectionDetails.Password = nc.Password;
                    }
                    else if (!string.IsNullOrEmpty(host.AuthenticationToken))
                    {
                        subAgentServiceConnectionDetails.Password = host.AuthenticationToken;
                    }
                    else
                    {
                        // This and the later sub-agent errors are thrown and then caught below, so
                        // the caller always receives ALTERR_AGENTSERVICE_405 with the specific
                        // error as its inner exception.
                        throw new Exception("ALTERR_AGENTSERVICE_408");
                    }

                    // The sub-agent call uses the long timeout type; no callback is passed in the
                    // null position.
                    var subAgentServiceConnection = new ProxyHelper<ISubAgentService>();

                    subAgentServiceConnection.OpenConnection(subAgentServiceConnectionDetails, (subAgentService) =>
                                                                                      {
                                                                                          subAgentService.GetHardwareIdFromSubAgent(out tmpId, out subAgentServiceReturn);
                                                                                      }, null, SubAgentServiceClientManager.SubAgentServiceTimeoutType.Long);

                    // If the lambda never ran, subAgentServiceReturn is still null and this line
                    // throws, which is also caught and reported as ALTERR_AGENTSERVICE_405.
                    if (subAgentServiceReturn.ReturnResult != SubAgentServiceReturnResult.ProcessedOk)
                    {
                        // The sub-agent's result value is appended after the "|^|" separator in
                        // the error text.
                        throw new Exception($"ALTERR_AGENTSERVICE_404|^|{subAgentServiceReturn.ReturnResult}");
                    }

                    // id is assigned only after a successful sub-agent result, so every failure
                    // path leaves it empty.
                    id = tmpId;
                }
                else
                {
                    //Vmware hostAddress has an Id in it
                    id = host.ID;
                }
                return Response.Map(AgentServiceReturnResult.ProcessedOk);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.AgentServiceError, new Exception("ALTERR_AGENTSERVICE_405", ex));
            }
        }

        #endregion Configuration

        #region Drive Management

        /// <summary>
        /// driveList starts as an empty list, so every error return hands the caller an empty list
        /// rather than null.
        /// </summary>
        public AgentServiceReturn GetConnectedLocalDrives(string sessionToken, Host host, out List<LocalBackupLocation> driveList)
        {
            driveList = new List<LocalBackupLocation>();

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.ErrorSessionTokenNotVerified, new Exception("ALTERR_AGENTSERVICE_259"));
                }
                // A null host means the drives of the machine the agent runs on.
                if (host == null)
                {
                    driveList = providerFactory.AgentEnvironmentProvider.GetLocalLocationList();
                }
                else
                {
                    switch (host.HostType)
                    {
                        // Remote drive listing is available only for Hyper-V hosts; VMware and
                        // every other host type get the same NotSupportedException result.
                        case HostType.HyperV:
                            driveList = hyperVRemoteHostEnvironmentProvider.GetLocalLocationList(host);
                            break;
                        case HostType.VMware:
                            return Response.Map(AgentServiceReturnResult.AgentServiceError, new NotSupportedException());
                        default:
                            return Response.Map(AgentServiceReturnResult.AgentServiceError, new NotSupportedException());
                    }
                }

                return Response.Map(AgentServiceReturnResult.ProcessedOk);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.AgentServiceError, new Exception("ALTERR_AGENTSERVICE_079", ex));
            }
        }

        /// <summary>
        /// Shares a local backup location using the credentials of the last stored user for the
        /// host; updatedLocation is the passed location, unchanged here.
        /// </summary>
        public AgentServiceReturn ShareLocalBackupLocation(string sessionToken, Host host, LocalBackupLocation location, string shareName, string shareDescription, string ipAddress, bool isPrimary, bool isRestore, out LocalBackupLocation updatedLocation)
        {
            updatedLocation = location;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.ErrorSessionTokenNotVerified, new Exception("ALTERR_AGENTSERVICE_260"));
                }

                // The user lookup runs before the host type is checked, so it also runs for VMware
                // hosts that are then refused.
                var lastLannotoUser = providerFactory.LannotoUsersProvider.GetLastUserOrConstructNewIfNecessary(host);

                // A direct cast: if the stored credentials are not a UserAccountCredential this
                // throws and the call fails with ALTERR_AGENTSERVICE_080.
                var credentials = (UserAccountCredential) lastLannotoUser.Credentials;

                // The same user name, password, address and primary and restore flags are passed
                // on to the local and to the Hyper-V provider.
                if (host == null)
                {
                    providerFactory.AgentEnvironmentProvider.ShareLocalBackupLocation(location, credentials.Username, credentials.Password, ipAddress, isPrimary, isRestore);
                }
                else
                {
                    switch (host.HostType)
                    {
                        case HostType.HyperV:
                            hyperVRemoteHostEnvironmentProvider.ShareLocalBackupLocation(host, location, credentials.Username, credentials.Password, ipAddress, isPrimary, isRestore);
                            break;
                        case HostType.VMware:
                            return Response.Map(AgentServiceReturnResult.AgentServiceError, new NotSupportedException());
                        default:
                            return Response.Map(AgentServiceReturnResult.AgentServiceError, new NotSupportedException());
                    }
                }
                return Response.Map(AgentServiceReturnResult.ProcessedOk);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.AgentServiceError, new Exception("ALTERR_AGENTSERVICE_080", ex));
            }
        }

        /// <summary>
        /// isShared stays false whenever the call fails or the host type is not supported.
        /// </summary>
        public AgentServiceReturn IsLocalBackupLocationShared(string sessionToken, Host host, LocalBackupLocation location, out bool isShared)
        {
            isShared = false;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.ErrorSessionTokenNotVerified, new Exception("ALTERR_AGENTSERVICE_261"));
                }
                // A null host asks the local environment provider, a Hyper-V host the remote
                // provider.
                if (host == null)
                {
                    isShared = providerFactory.AgentEnvironmentProvider.IsLocalBackupLocationShared(location);
                }
                else
                {
                    switch (host.HostType)
                    {
                        case HostType.HyperV:
                            isShared = hyperVRemoteHostEnvironmentProvider.IsLocalBackupLocationShared(host, location);
                            break;
                        case HostType.VMware:
                            return Response.Map(AgentServiceReturnResult.AgentServiceError, new NotSupportedException());
                        default:
                            return Response.Map(AgentServiceReturnResult.AgentServiceError, new NotSupportedException());
                    }
                }
                return Response.Map(AgentServiceReturnResult.ProcessedOk);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.AgentServiceError, new Exception("ALTERR_AGENTSERVICE_081", ex));
            }
        }

        /// <summary>
        /// Removes the share of a local backup location, locally for a null host or on a Hyper-V
        /// host.
        /// </summary>
        public AgentServiceReturn DeleteDriveShare(string sessionToken, Host host, LocalBackupLocation location)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.ErrorSessionTokenNotVerified, new Exception("ALTERR_AGENTSERVICE_262"));
                }
                // Only Hyper-V hosts are supported remotely; VMware and other types return
                // NotSupportedException without touching any share.
                if (host == null)
                {
                    providerFactory.AgentEnvironmentProvider.DeleteDriveShare(location);
                }
                else
                {
                    switch (host.HostType)
                    {
                        case HostType.HyperV:
                            hyperVRemoteHostEnvironmentProvider.DeleteDriveShare(host, location);
                            break;
                        case HostType.VMware:
                            return Response.Map(AgentServiceReturnResult.AgentServiceError, new NotSupportedException());
                        default:
                            return Response.Map(AgentServiceReturnResult.AgentServiceError, new NotSupportedException());
                    }
                }
                return Response.Map(AgentServiceReturnResult.ProcessedOk);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.AgentServiceError, new Exception("ALTERR_AGENTSERVICE_082", ex));
            }
        }

        /// <summary>
        /// Chooses a provider from the concrete location type and then from the host;
        /// backupLocationStatus stays null on every failure path.
        /// </summary>
        public AgentServiceReturn GetBackupLocationStatus(string sessionToken, Host host, BackupLocation backupLocation, out BackupLocationStatus backupLocationStatus)
        {
            backupLocationStatus = null;
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.ErrorSessionTokenNotVerified, new Exception("ALTERR_AGENTSERVICE_263"));
                }
                // A null location throws here and comes back as ALTERR_AGENTSERVICE_083 like any
                // other failure.
                if (backupLocation == null)
                {
                    throw new NullReferenceException("backupLocation");
                }

                if (backupLocation is LocalBackupLocation)
                {
                    var location = (LocalBackupLocation)backupLocation;
                    // For a local location an explicit host wins over the location's own
                    // ConnectedToHost; only when both are null is the agent machine queried.
                    if (host != null)
                    {
                        switch (host.HostType)
                        {
                            case HostType.HyperV:
                                backupLocationStatus = hyperVRemoteHostEnvironmentProvider.GetLocalLocationStatus(host, location);
                                break;
                            case HostType.VMware:
                                return Response.Map(AgentServiceReturnResult.AgentServiceError, new NotSupportedException());
                            default:
                                // Unlike the network and server branches, an unknown host type for
                                // a local location throws, which is caught and reported as
                                // ALTERR_AGENTSERVICE_083 instead of NotSupportedException.
                                throw new ArgumentOutOfRangeException();
                        }
                    }
                    else if (location.ConnectedToHost != null)
                    {
                        switch (location.ConnectedToHost.HostType)
                        {
                            case HostType.HyperV:
                                // The location's parent host is converted with CopyAsHost, because
                                // the Hyper-V provider takes a Host.
                                backupLocationStatus = hyperVRemoteHostEnvironmentProvider.GetLocalLocationStatus(BackupLocationParentHost.CopyAsHost(location.ConnectedToHost), location);
                                break;
                            case HostType.VMware:
                                return Response.Map(AgentServiceReturnResult.AgentServiceError, new NotSupportedException());
                            default:
                                throw new ArgumentOutOfRangeException();
                        }
                    }
                    else
                    {
                        backupLocationStatus = providerFactory.AgentEnvironmentProvider.GetLocalLocationStatus(location);
                    }
                }
                else if (backupLocation is NetworkBackupLocation)
                {
                    var location = (NetworkBackupLocation)backupLocation;
                    if (host == null)
                    {
                        backupLocationStatus = providerFactory.AgentEnvironmentProvider.GetNetworkLocationStatus(location);
                    }
                    else
                    {
                        switch (host.HostType)
                        {
                            case HostType.HyperV:
                                backupLocationStatus = hyperVRemoteHostEnvironmentProvider.GetNetworkLocationStatus(host, location);
                                break;
                            case HostType.VMware:
                                return Response.Map(AgentServiceReturnResult.AgentServiceError, new NotSupportedException());
                            default:
                                return Response.Map(AgentServiceReturnResult.AgentServiceError, new NotSupportedException());
                        }
                    }
                }
                else if (backupLocation is ServerBackupLocation)
                {
                    var location = (ServerBackupLocation)backupLocation;
                    if (host == null)
                    {
                        backupLocationStatus = providerFactory.AgentEnvironmentProvider.GetServerLocationStatus(location);
                    }
                    else
                    {
                        switch (host.HostType)
                        {
                            case HostType.HyperV:
                                backupLocationStatus = hyperVRemoteHostEnvironmentProvider.GetServerLocationStatus(host, location);
                                break;
                            case HostType.VMware:
                                return Response.Map(AgentServiceReturnResult.AgentServiceError, new NotSupportedException());
                            default:
                                return Response.Map(AgentServiceReturnResult.AgentServiceError, new NotSupportedException());
                        }
                    }
                }
                else
                {
                    // A location of any other type throws here and fails with
                    // ALTERR_AGENTSERVICE_083.
                    throw new ArgumentOutOfRangeException();
                }

                return Response.Map(AgentServiceReturnResult.ProcessedOk);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.AgentServiceError, new Exception("ALTERR_AGENTSERVICE_083", ex));
            }
        }

        #endregion Drive Management
    }
}
