/*
 * Implements AgentService operations on backup locations, error history and error reports.
 * GetBackupLocationStatus picks an environment provider by the location's subtype and the host
 * type. ShareLocation asks a backup agent proxy to share a local location, then stores the
 * returned credentials and shared path. The error-history calls page through the error repository
 * provider using a query token from BeginErrorMessageQuery. GenerateErrorReport stores a new
 * errorReportManager in a field that GetNextErrorReportBytes and AbortErrorReport read, so it must
 * run first. Every public method except GetBackupLocationStatus checks the session token first,
 * and every public method turns exceptions into an Error ServiceReturn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LannotoUser = Lannoto.Contracts.Data.Config.LannotoUser;
using Lannoto.Contracts.Data.Callbacks;
using Lannoto.Contracts.Data.DriveSharing;
using Lannoto.Contracts.Data.ErrorReport;
using Lannoto.Contracts.Data.LocationManagement;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Mappers.Service;
using Lannoto.Providers.ErrorReport;
using Lannoto.Services.Agent.Interface;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;
using LocalBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.LocalBackupLocation;
using CloudBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.CloudBackupLocation;
using S3BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.S3BackupLocation;
using ServerBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.ServerBackupLocation;
using NetworkBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.NetworkBackupLocation;
using BackupLocationParentHost = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationParentHost;
using HostBase = Lannoto.Vmb.SharedContracts.Data.Config.HostBase;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
    public partial class AgentService : IAgentService
	{
        /// <summary>
        /// Get the Backup Location Status
        /// </summary>
        /// <param name="host"> Can be null </param>
        /// <param name="CanDoPartialValidation">if the storage server is not available, will still let the local ones to be validated</param>
        public ServiceReturn GetBackupLocationStatus(HostBase host, BackupLocation backupLocation, out BackupLocationStatus backupLocationStatus, bool CanDoPartialValidation = false)
        {
            // The out value is cleared before any check, so the NotSupported and catch paths
            // return with it null unless a provider already assigned it.
            backupLocationStatus = null;
            try
            {
                // Throwing here sends a null location through the catch, so the caller gets Error
                // wrapped in this method's code rather than an unhandled exception.
                if (backupLocation == null) throw new NullReferenceException("backupLocation");

                // Subtypes are tested in order: local, network, server, then cloud or S3. Any
                // other subtype throws ArgumentException carrying its type name, which the catch
                // maps to Error.
                if (backupLocation is LocalBackupLocation)
                {
                    // For a local location, an explicit host takes precedence over
                    // ConnectedToHost. Only when both are null does this machine's environment
                    // provider check the location, with partial validation turned off.
                    if (host != null)
                    {
                        switch (host.HostType)
                        {
                            case HostType.HyperV:
                                {
                                    backupLocationStatus = providerFactory.GetHyperVRemoteEnvironmentProvider(logProvider).GetLocationStatus(host, backupLocation);
                                    break;
                                }
                            // ESXI returns an Error with NotSupportedException directly instead of
                            // throwing, so the result is not wrapped in this method's error code.
                            case HostType.ESXI:
                                {
                                    return Response.Map(ServiceReturnResult.Error, new NotSupportedException());
                                }
                            default:
                                {
                                    // Any host type other than HyperV or ESXI throws, and the
                                    // catch converts that into Error with this method's code.
                                    throw new ArgumentOutOfRangeException();
                                }
                        }
                    }
                    else if (((LocalBackupLocation)backupLocation).ConnectedToHost != null)
                    {
                        // With no host passed, the host the location is attached to is used.
                        // CopyAsHost turns that parent-host record into the HostBase the Hyper-V
                        // provider expects.
                        switch (((LocalBackupLocation)backupLocation).ConnectedToHost.HostType)
                        {
                            case HostType.HyperV:
                                {
                                    backupLocationStatus = providerFactory.GetHyperVRemoteEnvironmentProvider(logProvider).GetLocationStatus(BackupLocationParentHost.CopyAsHost(((LocalBackupLocation)backupLocation).ConnectedToHost), backupLocation);
                                    break;
                                }
                            case HostType.ESXI:
                                {
                                    return Response.Map(ServiceReturnResult.Error, new NotSupportedException());
                                }
                            default:
                                {
                                    throw new ArgumentOutOfRangeException();
                                }
                        }
                    }
                    else backupLocationStatus = providerFactory.AgentEnvironmentProvider.GetLocationStatus(backupLocation, false);
                }
                else if (backupLocation is NetworkBackupLocation)
                {
                    // A network location with no host is checked from this machine, and a HyperV
                    // host is checked remotely. Every other host type, ESXI included, gets an
                    // Error with NotSupportedException.
                    if (host == null) backupLocationStatus = providerFactory.AgentEnvironmentProvider.GetNetworkLocationStatus((NetworkBackupLocation)backupLocation);
                    else
                    {
                        switch (host.HostType)
                        {
                            case HostType.HyperV:
                                {
                                    backupLocationStatus = providerFactory.GetHyperVRemoteEnvironmentProvider(logProvider).GetNetworkLocationStatus(host, (NetworkBackupLocation)backupLocation);
                                    break;
                                }
                            default:
                                {
                                    return Response.Map(ServiceReturnResult.Error, new NotSupportedException());
                                }
                        }
                    }
                }
                else if (backupLocation is ServerBackupLocation)
                {
                    if (host == null)
                    {
                        backupLocationStatus = providerFactory.AgentEnvironmentProvider.GetServerLocationStatus((ServerBackupLocation)backupLocation);
                        // The provider's status is what the caller receives in every case. The
                        // pool lookup below never changes backupLocationStatus; it can only start
                        // an account refresh.
                        if (backupLocationStatus.BackupLocationAvailablity == BackupLocationAvailablityStatus.Pending ||
                            backupLocationStatus.BackupLocationAvailablity == BackupLocationAvailablityStatus.NotConnected)
                        {
                            // check if the folder is placed on CMC storage server and the CMC is managed
                            bool isCMCManagedBackupLocation = false;
                            // The pool is fetched by the location's BackupLocationPoolId, and only
                            // IsCMCManaged is read before the unit of work is disposed. The
                            // argument is true here and in the other read-only lookups in this
                            // part, while ShareLocation's update passes false and calls
                            // SaveChanges.
                            using (var uow = providerFactory.Config.GetConfigUow(true))
                                isCMCManagedBackupLocation = uow.BackupLocationPools.Get(((ServerBackupLocation)backupLocation).BackupLocationPoolId).IsCMCManaged; 

                            if (isCMCManagedBackupLocation)
                            {
                                // check if CMC licensing is working properly - if the CMC account is invalid the 
                                // 'GetServerLocationStatus' will keep returning 'Online' because at some point
                                // there is a 'USER AUTHENTICATED' value that is true - in order to avoid false 
                                // Cloud credential expired alerts we are making a License check for CMC
                                mspProvider.SafeRefreshAccountsDetailsManagedByCmcAsync();
                            }
                        }
                    }
                    else
                    {
                        switch (host.HostType)
                        {
                            case HostType.HyperV:
                                {
                                    backupLocationStatus = providerFactory.GetHyperVRemoteEnvironmentProvider(logProvider).GetServerLocationStatus(host, (ServerBackupLocation)backupLocation);
                                    break;
                                }
                            default:
                                {
                                    return Response.Map(ServiceReturnResult.Error, new NotSupportedException());
                                }
                        }
                    }
                }
                else if (backupLocation is CloudBackupLocation || backupLocation is S3BackupLocation)
                {
                    // Cloud and S3 locations ignore host. This is the only branch that passes
                    // CanDoPartialValidation through; local locations with no host always pass
                    // false.
                    backupLocationStatus = providerFactory.AgentEnvironmentProvider.GetLocationStatus(backupLocation, CanDoPartialValidation);
                }
                else throw new ArgumentException(backupLocation.GetType().Name);

                // Reached only when a branch has assigned backupLocationStatus without returning
                // or throwing.
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exc)
            {
                // Every exception, including the explicit throws above, is wrapped in an exception
                // carrying this method's code, with the original kept as the inner exception.
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_083", exc));
            }
        }

        /// <summary>
        /// Shares a local backup location through the backup agent of the machine it is located on
        /// </summary>
        /// <param name="sessionToken"></param>
        /// <param name="localBackupLocation"></param>
        /// <param name="isRestore"></param>
        /// <param name="includeRootFolderName"></param>
        public ServiceReturn<ShareDetails> ShareLocation(string sessionToken, LocalBackupLocation localBackupLocation, bool isRestore, bool includeRootFolderName)
        {
            try
            {
                // The token check runs before logging or any config access, so a rejected session
                // touches nothing.
                if (!VerifySessionToken(sessionToken)) return Response.Map<ShareDetails>(ServiceReturnResult.IncompatibleVersion, new Exception("ALTERR_AGENTSERVICE_314"));

                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(this.GetType().FullName, MethodBase.GetCurrentMethod().Name),
                    $"ShareLocation localBackupLocation: {localBackupLocation}, isRestore: {isRestore}, includeRootFolderName: {includeRootFolderName}");

                bool isPrimary;
                // isPrimary comes from the pool the location belongs to and is sent to the agent,
                // which receives it as a separate argument.
                using (var uow = providerFactory.Config.GetConfigUow(true))
                {
                    var backupLocationPool = uow.BackupLocationPools
                        .Get(localBackupLocation.BackupLocationPoolId);
                    isPrimary = backupLocationPool.IsPrimary;
                }

                // This is assigned only inside the proxy callback. If the callback never runs, it
                // stays null, the null-conditional tests below fail, and the final else returns it
                // as it is.
                ServiceReturn<ShareDetails> serviceResult = null;

                // An empty or missing ConnectedToHost ID means the location is on this machine, so
                // the local agent is reached with local-authentication details. Otherwise the
                // agent on that host is reached by its ID. In both cases the last saved user is
                // looked up with the same key that SaveLannotoUser uses below: String.Empty for
                // local, or the host ID.
                if (string.IsNullOrWhiteSpace(localBackupLocation.ConnectedToHost?.ID))
                {
                    logProvider.Trace(
                        logProvider.GetTypeMethodLabel(this.GetType().FullName, MethodBase.GetCurrentMethod().Name),
                        "Backup location is located On this Machine. Sending to Local Backup Agent");

                    LannotoUser lastUserAccount = providerFactory.LannotoUsersProvider.GetLast(String.Empty);
                    if (lastUserAccount?.Credentials == null)
                    {
                        // There is no credential for a local backup agent or its empty.
                        lastUserAccount = null;
                    }

                    IServiceConnectionDetails ConnectionDetails = connectionManager.GetConnectionDetailsForLocalAuthentication();
                    // OpenConnection hands a proxy to the lambda. The lambda's result reaches
                    // serviceResult only through the closure.
                    backupAgentProxyHelper.OpenConnection(
                        ConnectionDetails,
                        proxy => serviceResult = proxy.ShareLocation(localBackupLocation, lastUserAccount, isPrimary, isRestore, includeRootFolderName));
                }
                else
                {
                    logProvider.Trace(
                        logProvider.GetTypeMethodLabel(this.GetType().FullName, MethodBase.GetCurrentMethod().Name),
                        "Backup location is located On another Hyper V. Sending to Local Backup Agent");

                    // Unlike the local branch, this user is passed to the proxy even if its
                    // Credentials are null.
                    LannotoUser lastUserAccount = providerFactory.LannotoUsersProvider.GetLast(localBackupLocation.ConnectedToHost.ID);

                    IServiceConnectionDetails connectionDetails = connectionManager.GetConnectionByHostId(localBackupLocation.ConnectedToHost.ID);
                    backupAgentProxyHelper.OpenConnection(
                        connectionDetails,
                        proxy => serviceResult = proxy.ShareLocation(localBackupLocation, lastUserAccount, isPrimary, isRestore, includeRootFolderName));
                }

                // The Success path stores credentials, updates the database and triggers sync,
                // depending on the SaveCredentials and isRestore flags, and then returns the
                // agent's ShareDetails.
                if (serviceResult?.ReturnResult == ServiceReturnResult.Success)
                {
                    ShareDetails data = serviceResult.ReturnData;

                    // Credentials are stored under the same host key that GetLast reads above, so
                    // a later ShareLocation for the same host sends them back to the agent.
                    if (serviceResult.ReturnData.SaveCredentials)
                    {
                        // Save Credentials Locally
                        providerFactory.LannotoUsersProvider.SaveLannotoUser(serviceResult.ReturnData.SharedAsCredentials, String.IsNullOrWhiteSpace(localBackupLocation.ConnectedToHost?.ID) ? String.Empty : localBackupLocation.ConnectedToHost.ID);
                    }

                    // A restore share leaves the stored location untouched. Otherwise the stored
                    // entity gets the shared path and credentials, and the update is committed
                    // through a writable unit of work.
                    if (!isRestore)
                    {
                        // Update SharedAs Path In Database
                        using (IConfigUow configUow = providerFactory.Config.GetConfigUow(false))
                        {
                            // The cast requires the stored entity with this ID to be a
                            // LocalBackupLocation. Any other type raises InvalidCastException,
                            // which the catch returns as Error.
                            var parentEntity = (LocalBackupLocation)configUow.BackupLocations.Get(localBackupLocation.ID);

                            parentEntity.SharedAsPath = serviceResult.ReturnData.SharedAsPath;
                            parentEntity.SharedAsCredentials.ID = serviceResult.ReturnData.SharedAsCredentials.ID;
                            parentEntity.SharedAsCredentials = serviceResult.ReturnData.SharedAsCredentials;

                            configUow.BackupLocations.SetSharingDetails(parentEntity);
                            configUow.SaveChanges();
                        }

                        logProvider.Trace(
                            logProvider.GetTypeMethodLabel(this.GetType().FullName, MethodBase.GetCurrentMethod().Name),
                            "Shared As Path Updated in Database");
                    }

                    // Example: isRestore true with SaveCredentials false skips saving, the
                    // database update and the sync, and only returns the data. isRestore false
                    // with SaveCredentials false still updates the database and triggers the sync.
                    if (serviceResult.ReturnData.SaveCredentials || !isRestore)
                    {
                        // Trigger Sync to Local Agent Side when 
                        // We Need to Save Credential or When the 
                        // Share was Created by Us.

                        OnConfigurationUpdateTrigger();

                        logProvider.Trace(
                           logProvider.GetTypeMethodLabel(this.GetType().FullName, MethodBase.GetCurrentMethod().Name),
                           "Config Sync Triggered.");
                    }

                    return Response.MapSuccess(data);
                }
                else if (serviceResult?.ReturnResult == ServiceReturnResult.EmptyCredentialsAndPath && serviceResult.ReturnData.SaveCredentials)
                {
                    // When only credentials were created, they are still saved locally, but the
                    // agent's own result object is changed to Error and returned. The caller
                    // therefore sees a failure that still carries ReturnData.
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Only Credentials Created Saving username: " + serviceResult.ReturnData.SharedAsCredentials.Username);
                    // Save Credentials Locally
                    providerFactory.LannotoUsersProvider.SaveLannotoUser(serviceResult.ReturnData.SharedAsCredentials, String.IsNullOrWhiteSpace(localBackupLocation.ConnectedToHost?.ID) ? String.Empty : localBackupLocation.ConnectedToHost.ID);
                    serviceResult.ReturnResult = ServiceReturnResult.Error;
                    return serviceResult;
                }
                else
                {
                    // Any other result, including a null result, goes back exactly as the proxy
                    // produced it, with nothing saved.
                    return serviceResult;
                }
            }
            catch (Exception exc)
            {
                logProvider.Trace(
                    logProvider.GetTypeMethodLabel(this.GetType().FullName, MethodBase.GetCurrentMethod().Name),
                    exc);

                // Unlike the other methods here, the caught exception is logged and returned as it
                // is, not wrapped in an error code.
                return Response.Map<ShareDetails>(ServiceReturnResult.Error, exc);
            }
        }

        #region Error History

        /// <summary>
        /// The date range and VM GUID filters are optional and go to the provider unchanged. The
        /// returned queryToken is what the other error-history methods take.
        /// </summary>
        public ServiceReturn BeginErrorMessageQuery(string sessionToken, out string queryToken, DateTime? from = null, DateTime? to = null, IEnumerable<string> vmGuids = null)
        {
            queryToken = null;
            try
            {
                if (!VerifySessionToken(sessionToken)) return Response.Map(ServiceReturnResult.IncompatibleVersion, new Exception("ALTERR_AGENTSERVICE_264"));
                queryToken = providerFactory.ErrorRepositoryProvider.BeginErrorMessageQuery(from, to, vmGuids);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exc)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_084", exc));
            }
        }

        public ServiceReturn IsErrorHistoryQueryTokenValid(string sessionToken, string queryToken, out bool isValid)
        {
            // The default of false is what the caller sees when the session check fails or the
            // provider throws.
            isValid = false;
            try
            {
                if (!VerifySessionToken(sessionToken)) return Response.Map(ServiceReturnResult.IncompatibleVersion, new Exception("ALTERR_AGENTSERVICE_265"));
                isValid = providerFactory.ErrorRepositoryProvider.IsQueryTokenValid(queryToken);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exc)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_085", exc));
            }
        }

        /// <summary>
        /// maxItems defaults to Int32.MaxValue, so a caller that omits it places no limit of its
        /// own on the batch. moreErrorsAvailable tells the caller whether to call again with the
        /// same token.
        /// </summary>
        public ServiceReturn GetNextErrorMessages(string sessionToken, string queryToken, out List<ErrorMessage> errorMessages, out bool moreErrorsAvailable, int maxItems = Int32.MaxValue)
        {
            errorMessages = null;
            moreErrorsAvailable = false;
            try
            {
                if (!VerifySessionToken(sessionToken)) return Response.Map(ServiceReturnResult.IncompatibleVersion, new Exception("ALTERR_AGENTSERVICE_266"));
                errorMessages = providerFactory.ErrorRepositoryProvider.GetNextErrorMessages(queryToken, out moreErrorsAvailable, maxItems);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exc)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_086", exc));
            }
        }

        /// <summary>
        /// Has the same shape and defaults as GetNextErrorMessages; only the provider method it
        /// calls differs.
        /// </summary>
        public ServiceReturn GetNewErrorMessages(string sessionToken, string queryToken, out List<ErrorMessage> errorMessages, out bool moreErrorsAvailable, int maxItems = Int32.MaxValue)
        {
            errorMessages = null;
            moreErrorsAvailable = false;
            try
            {
                if (!VerifySessionToken(sessionToken)) return Response.Map(ServiceReturnResult.IncompatibleVersion, new Exception("ALTERR_AGENTSERVICE_267"));
                errorMessages = providerFactory.ErrorRepositoryProvider.GetNewErrorMessages(queryToken, out moreErrorsAvailable, maxItems);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exc)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_087", exc));
            }
        }

        /// <summary>
        /// The job ID comes back in the generic ServiceReturn rather than through an out parameter.
        /// The error codes here follow a different naming pattern from the other history calls.
        /// </summary>
        public ServiceReturn<string> GetErrorJobIdFromId(string sessionToken, string queryToken, string id)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map<string>(ServiceReturnResult.IncompatibleVersion, new Exception("ALTERR_AGENTSERVICE_ERR_001"));
                }

                return Response.MapSuccess(providerFactory.ErrorRepositoryProvider.GetJobIdFromErrorId(queryToken, id));
            }
            catch (Exception exc)
            {
                return Response.Map<string>(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_ERR_002", exc));
            }
        }

        /// <summary>
        /// Selects full messages by job IDs within the query token's scope. GetFullErrorMessages
        /// below selects by error IDs and reports the same error codes.
        /// </summary>
        public ServiceReturn GetFullErrorMessagesForJobs(string sessionToken, string queryToken, IEnumerable<string> jobIds, out List<ErrorMessage> errorMessages)
        {
            errorMessages = null;
            try
            {
                if (!VerifySessionToken(sessionToken)) return Response.Map(ServiceReturnResult.IncompatibleVersion, new Exception("ALTERR_AGENTSERVICE_269"));
                errorMessages = providerFactory.ErrorRepositoryProvider.GetFullErrorMessagesForJobs(queryToken, jobIds);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exc)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_089", exc));
            }
        }

        /// <summary>
        /// Selects full messages by error IDs, using the same queryToken as the paging calls.
        /// </summary>
        public ServiceReturn GetFullErrorMessages(string sessionToken, string queryToken, IEnumerable<string> errorIds, out List<ErrorMessage> errorMessages)
        {
            errorMessages = null;
            try
            {
                if (!VerifySessionToken(sessionToken)) return Response.Map(ServiceReturnResult.IncompatibleVersion, new Exception("ALTERR_AGENTSERVICE_269"));
                errorMessages = providerFactory.ErrorRepositoryProvider.GetFullErrorMessages(queryToken, errorIds);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exc)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_089", exc));
            }
        }

        #endregion Error History

        #region Error Report

        /// <summary>
        /// A null hostIds means every host whose type is in supportedHostTypes. Otherwise an ID
        /// must match exactly with string.Equals, which is ordinal and case-sensitive. Example:
        /// hostIds ["h1"] with supported hosts h1 and h2 selects only h1, while "H1" selects none.
        /// </summary>
        public ServiceReturn GenerateErrorReport(string sessionToken, List<string> hostIds, ReportSettings reportSettings, ReportUserDetails reportUserDetails)
        {
            try
            {
                if (!VerifySessionToken(sessionToken)) return Response.Map(ServiceReturnResult.IncompatibleVersion, new Exception("ALTERR_AGENTSERVICE_429"));

                List<HostBase> hostsAffected;
                using (IConfigUow configUow = providerFactory.Config.GetConfigUow(true))
                {
                    // ToList runs the query while the unit of work is still open, so the list
                    // stays usable after the using block disposes it.
                    hostsAffected = configUow.Hosts.GetBase(false, true)
                        .Where(host => supportedHostTypes.Contains(host.HostType))
                        .Where(host => hostIds == null || hostIds.Any(id => id.Equals(host.ID)))
                        .ToList();
                }

                // Each call builds a fresh manager and overwrites the field. Later
                // GetNextErrorReportBytes and AbortErrorReport calls act on the report from the
                // most recent call.
                errorReportManager = new ErrorReportManager(logProvider,
                    providerFactory.ProfileFolderProvider,
                    providerFactory.ErrorReportProvider,
                    backupAgentProxyHelper,
                    connectionManager);

                // The handler is attached to the new manager before generation starts, so a
                // completion raised during GenerateErrorReport is still queued as a callback.
                errorReportManager.ReportCompletedHandler += ErrorReportManager_ReportCompletedHandler;

                errorReportManager.GenerateErrorReport(sessionToken, hostsAffected, reportSettings, reportUserDetails);

                // Success means GenerateErrorReport returned without throwing. Completion is
                // reported separately, through ErrorReportManager_ReportCompletedHandler.
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exc)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_433", exc));
            }

        }

        /// <summary>
        /// Runs as an event handler with no caller to report to, so any failure to queue the
        /// callback is only logged and never thrown.
        /// </summary>
        private void ErrorReportManager_ReportCompletedHandler(object sender, ReportCompletedEventArgs e)
        {
            try
            {
                ReportCompletedSerializable reportCompletedSerializable = new ReportCompletedSerializable(e.ReportDetails);

                // The report details are wrapped in ReportCompletedSerializable before being
                // queued. A false return from the queue is logged instead of being raised.
                if (!providerFactory.CallbackProvider.AddArgumentToCallbackQueue(
                    new CallbackArgument(CallbackArgumentType.ErrorReportCompleteCallback, reportCompletedSerializable), true))
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Error Adding Error Report Completed Callback");
                };
            }
            catch (Exception exc)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Error Adding Error Report Completed Callback", exc);
            }
        }

        public ServiceReturn GetNextErrorReportBytes(string sessionToken, out SegmentTransport segmentTransport)
        {
            // A new instance is assigned instead of null, so the out value is non-null on the
            // token-failure and catch paths.
            segmentTransport = new SegmentTransport();
            try
            {
                if (!VerifySessionToken(sessionToken)) return Response.Map(ServiceReturnResult.IncompatibleVersion, new Exception("ALTERR_AGENTSERVICE_429"));
                // Reads from the manager stored by the last GenerateErrorReport call, so that call
                // must come first. The manager's result is cast to SegmentTransport.
                segmentTransport = (SegmentTransport)errorReportManager.GetNextErrorReportBytes();
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exc)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_433", exc));
            }
        }

        public ServiceReturn AbortErrorReport(string sessionToken)
        {
            try
            {
                if (!VerifySessionToken(sessionToken)) return Response.Map(ServiceReturnResult.IncompatibleVersion, new Exception("ALTERR_AGENTSERVICE_429"));
                // The session token is passed on to the manager, just as GenerateErrorReport
                // passed it when starting the report.
                errorReportManager.AbortErrorReport(sessionToken);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception exc)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_433", exc));
            }
        }

        #endregion Error Report
    }
}
