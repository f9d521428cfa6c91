/*
 * Forwards user interface requests about hosts to the agent service and turns each service return
 * into a simple response for the UI. Each method opens a proxy connection with the session's agent
 * connection details and makes its service calls inside the callback using the session token.
 * Results and out values are written from inside that callback into captured locals, which are
 * then read once the connection call returns. A non-Success return maps to a failure response with
 * one resource key, and a caught exception maps to a different key with GeneralError.
 * Helpers.HostIssue holds per-host state: discovery-in-progress flags are set and cleared around
 * connection testing, and license issues are raised or resolved during the status refresh.
 */
namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    #region Using Directives


    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Config = Lannoto.Vmb.SharedContracts.Data.Config;
    using Interfaces = Lannoto.Contracts.Interfaces;
    using Licensing = Lannoto.Vmb.SharedContracts.Data.Licensing;
    using Proxies = Lannoto.Contracts.Interfaces.Proxy;

    #endregion
    public partial class UserInterfaceService : Interface.IUserInterfaceService
    {
        #region Connectivity
        /// <summary>
        /// Sends the edited host brief and push notification list to the agent service with the
        /// FileOperation timeout. The success payload is the out flag as text, "True" or "False",
        /// so a Success return can still tell the UI that nothing was updated.
        /// </summary>
        public Interface.Dto.SimpleResponse UpdateHostAddress(Interface.Dto.HostBrief hostBrief, List<string> pushNotifications)
        {
            try
            {
                // Declared outside the lambda so the callback can assign them and the code after
                // OpenConnection can read them.
                var result = default(Contracts.Data.Services.ServiceReturn);
                var updateSuccess = false;
                proxy.OpenConnection(
                    Helpers.Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        result = serviceProxy.UserInterfaceUpdateHostAddress(
                            Helpers.Session.Instance.SessionToken,
                            hostBrief,
                            pushNotifications,
                            out updateSuccess);
                    },
                    (string)null,
                    Contracts.Data.Services.ServiceTimeoutType.FileOperation);
                // A service-reported failure uses key 055 as an error-level page alert and passes
                // the service return as the exception for logging. Key 056 is reserved for
                // exceptions, so the UI can tell the two cases apart.
                return result.ReturnResult != Contracts.Data.Services.ServiceReturnResult.Success
                    ? Mappers.ResponseMapper.MapFail(
                        nameof(Resources.Strings.UiExceptions.ALTERR_USERINTERFACESERVICE_055),
                        result.ReturnResult,
                        Helpers.ErrorDisplayType.PageAlert,
                        Helpers.ErrorMessageSeverity.Error,
                        logProvider: logProvider,
                        loggingMethodName: System.Reflection.MethodBase.GetCurrentMethod().Name,
                        exception: result)
                    : Mappers.ResponseMapper.MapSuccess(updateSuccess.ToString());
            }
            catch (Exception ex)
            {
                // Any exception thrown while connecting, calling or mapping is traced under this
                // method's name and reported as GeneralError instead of propagating to the caller.
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                return Mappers.ResponseMapper.MapFail(
                    nameof(Resources.Strings.UiExceptions.ALTERR_USERINTERFACESERVICE_056),
                    Contracts.Data.Services.ServiceReturnResult.GeneralError);
            }
        }

        /// <summary>
        /// Renames a host through the agent service and follows the same pattern as
        /// UpdateHostAddress, including its 055/056 keys. The UI therefore shows the same messages
        /// for a failed label change as for a failed address change.
        /// </summary>
        public Interface.Dto.SimpleResponse UpdateHostLabel(string hostId, string newLabel)
        {
            try
            {
                var updateRequest = default(Contracts.Data.Services.ServiceReturn);
                var updatedHost = false;
                proxy.OpenConnection(
                    Helpers.Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        updateRequest = serviceProxy.UserInterfaceUpdateHostLabel(
                            Helpers.Session.Instance.SessionToken,
                            hostId,
                            newLabel,
                            out updatedHost);
                    },
                    (string)null,
                    Contracts.Data.Services.ServiceTimeoutType.FileOperation);
                return updateRequest.ReturnResult != Contracts.Data.Services.ServiceReturnResult.Success
                    ? Mappers.ResponseMapper.MapFail(
                        nameof(Resources.Strings.UiExceptions.ALTERR_USERINTERFACESERVICE_055),
                        updateRequest.ReturnResult,
                        Helpers.ErrorDisplayType.PageAlert,
                        Helpers.ErrorMessageSeverity.Error,
                        logProvider: logProvider,
                        loggingMethodName: System.Reflection.MethodBase.GetCurrentMethod().Name,
                        exception: updateRequest)
                    : Mappers.ResponseMapper.MapSuccess(updatedHost.ToString());
            }
            catch (Exception ex)
            {
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                return Mappers.ResponseMapper.MapFail(
                    nameof(Resources.Strings.UiExceptions.ALTERR_USERINTERFACESERVICE_056),
                    Contracts.Data.Services.ServiceReturnResult.GeneralError);
            }
        }
        #endregion
        #region JobHandling

        /// <summary>
        /// Asks the agent service to start discovery on the given hosts with the LongOperation
        /// timeout. The service fills a sorted list of error messages keyed by string. That list is
        /// serialized to JSON for both outcomes, so per-host errors reach the UI even when the
        /// overall call succeeds.
        /// </summary>
        public Interface.Dto.SimpleResponse DiscoverUnconfiguredVirtualMachines(
            System.Collections.Generic.List<string> hostIds, bool isManuallyTriggered)
        {
            try
            {
                var errorList = new SortedList<string,
                    Contracts.Data.Messages.ErrorMessage>();
                var result = new Contracts.Data.Services.ServiceReturn();
                // Logs the requested ids joined by commas, for example "Discover Called h1,h2".
                logProvider.Trace(
                    System.Reflection.MethodBase.GetCurrentMethod().Name,
                    "Discover Called " + string.Join(",", hostIds));
                proxy.OpenConnection(
                    Helpers.Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        result = serviceProxy.StartDiscovery(
                            Helpers.Session.Instance.SessionToken, hostIds, isManuallyTriggered, out errorList);
                    },
                    (string)null,
                    Contracts.Data.Services.ServiceTimeoutType.LongOperation);
                // Failure here is a Warning rather than an Error, and the serialized error list is
                // passed as the message details. The later arguments are passed by position: log
                // provider, method name and the service return.
                return result.ReturnResult != Contracts.Data.Services.ServiceReturnResult.Success
                    ? Mappers.ResponseMapper.MapFail(
                        nameof(Resources.Strings.UiExceptions.ALTERR_USERINTERFACESERVICE_057),
                        result.ReturnResult,
                        Helpers.ErrorDisplayType.PageAlert,
                        Helpers.ErrorMessageSeverity.Warning,
                        Newtonsoft.Json.JsonConvert.SerializeObject(errorList),
                        logProvider,
                        System.Reflection.MethodBase.GetCurrentMethod().Name,
                        result)
                    : Mappers.ResponseMapper.MapSuccess(Newtonsoft.Json.JsonConvert.SerializeObject(errorList));
            }
            catch (Exception ex)
            {
                // Only the exception path clears the discovery-in-progress flag for these hosts in
                // this method; a normal return leaves the flag as it was.
                Helpers.HostIssue.DiscoveryInProgress(hostIds, false);
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                return Mappers.ResponseMapper.MapFail(
                    nameof(Resources.Strings.UiExceptions.ALTERR_USERINTERFACESERVICE_058),
                    Contracts.Data.Services.ServiceReturnResult.GeneralError);
            }
        }

        #endregion

        #region Dashboard
        /// <summary>
        /// Refreshes license and connectivity issue state for every host the service reports, all
        /// inside one long-running connection. Nothing is returned; the results land only in
        /// Helpers.HostIssue and in the session's UpdateNotificationSeen value.
        /// </summary>
        public void GetHostStatuses()
        {
            try
            {
                var serviceReturn = default(
                    Contracts.Data.Services.ServiceReturn<
                    List<(Config.HostBase host, Licensing.CannotUseLicenseKeyReason reason,
                    Licensing.LicenseDetails license)>>);
                proxy.OpenConnection(
                    Helpers.Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        // These three locals live across loop iterations. The VM list and
                        // subscription licenses are fetched the first time a host needs them and
                        // reused for later hosts, unless the VM list came back null.
                        System.Collections.Generic.IEnumerable<Config.VirtualMachineBase> serviceVms = default;
                        var subscriptionLicences = default(List<Licensing.LicenseDetails>);
                        var vmsResult = default(Contracts.Data.Services.ServiceReturn);
                        serviceReturn = serviceProxy.GetLicenseDetailsForHosts(
                            Helpers.Session.Instance.SessionToken, true);
                        // The returned status of this read is not checked; whatever the out value
                        // holds is copied into the session.
                        serviceProxy.ConfigGetGlobalState(
                            Helpers.Session.Instance.SessionToken,
                            "UpdateNotificationSeen",
                            out var updateNotificationSeen);
                        Helpers.Session.Instance.UpdateNotificationSeen = updateNotificationSeen;
                        foreach (var results in serviceReturn?.ReturnData)
                        {
                            // Each host starts as valid, and every failing check below flips this
                            // flag and raises a Discontinued license issue. Tracing the branches,
                            // each host ends up with exactly one License call: either one
                            // Discontinued call or the Resolved call below.
                            var hostHasValidLicense = true;
                            // Any reason other than HasValidLicense discontinues the host without
                            // looking at VMs or license details.
                            if (results.reason != Licensing.CannotUseLicenseKeyReason.HasValidLicense)
                            {
                                hostHasValidLicense = false;
                                Helpers.HostIssue.Handle(
                                    results.host, Interface.Dto.HostIssueType.License, logProvider,
                                    Interface.Dto.HostIssueFlag.Discontinued);
                            }
                            else
                            {
                                // A valid reason with no license attached means validity is judged
                                // from the licenses assigned to the host's VMs.
                                if (results.license == null)
                                {
                                    if (vmsResult == null
                                        || serviceVms == null)
                                    {
                                        vmsResult = serviceProxy.ConfigGetVirtualMachines(
                                            Helpers.Session.Instance.SessionToken, out serviceVms);
                                        // Only subscription-type licenses are kept. If this call
                                        // fails or returns no data, subscriptionLicences stays
                                        // null and the checks below are skipped.
                                        var licensesResult = serviceProxy
                                            .GetLicenses(
                                                Helpers.Session.Instance.SessionToken,
                                                false);
                                        if (licensesResult.ReturnResult == Contracts.Data.Services.ServiceReturnResult.Success
                                           && licensesResult.ReturnData != null)
                                        {
                                            subscriptionLicences = licensesResult
                                                .ReturnData
                                                .Where(x => x.Type == Licensing.LicenseType.Subscription).ToList();
                                        }
                                    }
                                    // If the VM fetch failed or no subscription list was built, no
                                    // check runs and the host keeps hostHasValidLicense true, so
                                    // it is marked Resolved.
                                    if (vmsResult.ReturnResult == Contracts.Data.Services.ServiceReturnResult.Success && serviceVms != null
                                        && subscriptionLicences != null)
                                    {
                                        // Collects distinct non-empty license ids of VMs on this
                                        // host, matching the host id case-insensitively. For
                                        // example, VMs carrying "L1", "L1" and "" yield just
                                        // {"L1"}. Distinct itself compares case-sensitively.
                                        var licenseIds = serviceVms.Where(x => x.HostId.Equals(results.host.ID, StringComparison.OrdinalIgnoreCase))
                                            .Where(y => !string.IsNullOrEmpty(y.LicenseId))
                                            .Select(z => z.LicenseId)
                                            .Distinct();
                                        // A host with no licensed VMs at all is discontinued.
                                        if (!licenseIds.Any())
                                        {
                                            hostHasValidLicense = false;
                                            Helpers.HostIssue.Handle(
                                                results.host, Interface.Dto.HostIssueType.License, logProvider,
                                                Interface.Dto.HostIssueFlag.Discontinued);
                                        }
                                        else if (licenseIds.Select(x => subscriptionLicences
                                            .Single(y => y.LicenseId.Equals(x, StringComparison.OrdinalIgnoreCase))).Any(
                                                x => x.SubscriptionStatus == Licensing.SubscriptionStatus.Cancelled
                                                     || x.SubscriptionStatus == Licensing.SubscriptionStatus.Expired
                                                     || x.SubscriptionStatus == Licensing.SubscriptionStatus.Abandoned
                                                     || x.RefreshKeyExpiryDate < DateTime.UtcNow.Date))
                                        {
                                            hostHasValidLicense = false;
                                            Helpers.HostIssue.Handle(
                                                results.host, Interface.Dto.HostIssueType.License, logProvider,
                                                Interface.Dto.HostIssueFlag.Discontinued);
                                        }
                                    }
                                }
                                else
                                {
                                    // When a license is attached, only the Unknown edition is
                                    // checked: the mapped TrialDaysLeft must be above zero, so 0
                                    // or a negative count discontinues. Other editions pass
                                    // unchanged.
                                    if (results.license.Edition == Licensing.LicenseKeyEdition.Unknown
                                        && Mappers.LicenseMapper.Map(results.license, results.reason).TrialDaysLeft <= 0)
                                    {
                                        hostHasValidLicense = false;
                                        Helpers.HostIssue.Handle(
                                            results.host, Interface.Dto.HostIssueType.License, logProvider,
                                            Interface.Dto.HostIssueFlag.Discontinued);

                                    }
                                }
                            }
                            if (hostHasValidLicense)
                            {
                                Helpers.HostIssue.Handle(
                                    results.host, Interface.Dto.HostIssueType.License, logProvider,
                                    Interface.Dto.HostIssueFlag.Resolved);

                            }

                            // Connectivity is checked for every host whatever its license outcome,
                            // reusing the open proxy; its out value is discarded.
                            HandleHostConnectivityIssues(results.host, serviceProxy, out _, true);
                        }
                    },
                    (string)null,
                    Contracts.Data.Services.ServiceTimeoutType.LongOperation);
            }
            catch (Exception ex)
            {
                // The exception is swallowed after tracing, so callers get no signal. Hosts
                // processed before the failure keep the issue state already set.
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
            }
        }

        #endregion

        #region Host management

        /// <summary>
        /// Tests whether a host can be reached and authenticated, then returns the caller's host
        /// brief, updated, as JSON. The host is flagged as discovery-in-progress for the duration,
        /// and every return path and the catch clear that flag again. A second connection tests the
        /// role only when the first test reports no failure reason.
        /// </summary>
        public Interface.Dto.SimpleResponse TestMachineConnectionStatus(Interface.Dto.HostBrief hostBrief)
        {
            try
            {
                Helpers.HostIssue.DiscoveryInProgress(new System.Collections.Generic.List<string> { hostBrief.Id }, true);
                var connectionResult = default(Contracts.Data.Services.ServiceReturn);
                // For a local address, the hypervisor address sent to the service is replaced with
                // "LOCALHOST". isLocalHost also suppresses the install and update prompts below.
                var isLocalHost = Lannoto.Base.Utilities.Networking.NetworkingUtilities.IsLocalIpAddress(hostBrief.HostAddress);
                if (isLocalHost)
                {
                    hostBrief.HypervisorAddress = "LOCALHOST";
                }
                var hostConnection = new
                    Lannoto.Contracts.Data.HostManagement.HostConnectionResponse();
                proxy.OpenConnection(
                    Helpers.Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        connectionResult = serviceProxy.TestHostConnection(
                            Helpers.Session.Instance.SessionToken, hostBrief, out hostConnection);
                    },
                    (string)null,
                    Contracts.Data.Services.ServiceTimeoutType.LongOperation);
                // A Success return only means the test ran; the actual connection outcome is
                // carried in FailedHostConnectionReason.
                if (connectionResult.ReturnResult == Contracts.Data.Services.ServiceReturnResult.Success)
                {
                    if (hostConnection.FailedHostConnectionReason !=
                        Lannoto.Vmb.SharedContracts.Data.HostManagement.FailedHostConnectionReason.None)
                    {
                        // A reason not listed here leaves the brief's fields as they were but
                        // still falls through to the success response below.
                        switch (hostConnection.FailedHostConnectionReason)
                        {
                            // An invalid or unreachable host address means the host was not
                            // connected, so every follow-up prompt and the authenticated state are
                            // turned off.
                            case Lannoto.Vmb.SharedContracts.Data.HostManagement.FailedHostConnectionReason.HostAddressInvalid:
                            case Lannoto.Vmb.SharedContracts.Data.HostManagement.FailedHostConnectionReason.HostAddressUnreachable:
                                hostBrief.ConnectionSuccess = false;
                                hostBrief.ConnectionFailedReason =
                                    Helpers.Utilities.GetResource(
                                        typeof(Resources.Strings.UiExceptions),
                                        nameof(Resources.Strings.UiExceptions.ALTERR_USERINTERFACESERVICE_290));
                                hostBrief.ShowInstall = false;
                                hostBrief.ShowUpdate = false;
                                hostBrief.Authenticated = false;
                                break;

                            // The host answered but its hypervisor did not, so the connection
                            // counts as successful while authentication stays false.
                            case Lannoto.Vmb.SharedContracts.Data.HostManagement.FailedHostConnectionReason
                              .HypervisorAddressUnreachable:
                                hostBrief.ConnectionSuccess = true;
                                hostBrief.ConnectionFailedReason =
                                    Helpers.Utilities.GetResource(
                                        typeof(Resources.Strings.UiExceptions),
                                        nameof(Resources.Strings.UiExceptions.ALTERR_USERINTERFACESERVICE_064));
                                hostBrief.ShowInstall = false;
                                hostBrief.ShowUpdate = false;
                                hostBrief.Authenticated = false;
                                break;

                            // Here ShowUpdate is offered only for remote hosts; a local host never
                            // gets the prompt.
                            case Lannoto.Vmb.SharedContracts.Data.HostManagement.FailedHostConnectionReason
                              .HostAgentNotInstalled:
                                hostBrief.ConnectionSuccess = true;
                                hostBrief.ConnectionFailedReason =
                                    Helpers.Utilities.GetResource(
                                        typeof(Resources.Strings.UiExceptions),
                                        nameof(Resources.Strings.UiExceptions.ALTERR_USERINTERFACESERVICE_292));
                                hostBrief.ShowInstall = false;
                                hostBrief.ShowUpdate = !isLocalHost;
                                hostBrief.Authenticated = true;
                                break;

                            // ShowInstall is offered only for remote hosts, mirroring the previous
                            // case.
                            case Lannoto.Vmb.SharedContracts.Data.HostManagement.FailedHostConnectionReason
                              .AuthenticationFailure:
                                hostBrief.ConnectionSuccess = true;
                                hostBrief.ConnectionFailedReason = Helpers.Utilities.GetResource(typeof(Resources.Strings.UiExceptions), nameof(Resources.Strings.UiExceptions.ALTERR_USERINTERFACESERVICE_290));
                                hostBrief.ShowInstall = !isLocalHost;
                                hostBrief.ShowUpdate = false;
                                hostBrief.Authenticated = true;
                                break;
                        }
                        Helpers.HostIssue.DiscoveryInProgress(new System.Collections.Generic.List<string> { hostBrief.Id }, false);
                        // Known failure reasons are still returned as a success response; the UI
                        // reads the outcome from the serialized brief fields.
                        return Mappers.ResponseMapper.MapSuccess(Newtonsoft.Json.JsonConvert.SerializeObject(hostBrief));
                    }
                    // A separate connection tests the role on a host that passed the first test.
                    // On success, the returned token is stored in the brief.
                    var backupAgentTest = default(Contracts.Data.Services.ServiceReturn);
                    var authenticationToken = string.Empty;
                    proxy.OpenConnection(
                        Helpers.Session.Instance.AgentServiceConnectionDetails,
                        serviceProxy =>
                        {
                            backupAgentTest = serviceProxy.TestRoleConnection(
                                Helpers.Session.Instance.SessionToken, hostBrief, out authenticationToken);
                        },
                        (string)null,
                        Contracts.Data.Services.ServiceTimeoutType.LongOperation);
                    // A failed role test does not fail the response. Authenticated simply keeps
                    // whatever value the incoming brief carried.
                    if (backupAgentTest.ReturnResult == Contracts.Data.Services.ServiceReturnResult.Success)
                    {
                        hostBrief.Authenticated = true;
                        hostBrief.AuthenticationToken = authenticationToken;
                    }
                    // These values overwrite anything the incoming brief carried, marking a clean
                    // connection with no prompts.
                    hostBrief.ConnectionSuccess = true;
                    hostBrief.ConnectionFailedReason = string.Empty;
                    hostBrief.ShowInstall = false;
                    hostBrief.ShowUpdate = false;
                    Helpers.HostIssue.DiscoveryInProgress(new System.Collections.Generic.List<string> { hostBrief.Id }, false);
                    return Mappers.ResponseMapper.MapSuccess(Newtonsoft.Json.JsonConvert.SerializeObject(hostBrief));
                }
                // Only a failed TestHostConnection call reaches this point, and it is reported
                // under key 060 with the service return attached for logging.
                Helpers.HostIssue.DiscoveryInProgress(new System.Collections.Generic.List<string> { hostBrief.Id }, false);
                return Mappers.ResponseMapper.MapFail(
                    nameof(Resources.Strings.UiExceptions.ALTERR_USERINTERFACESERVICE_060),
                    connectionResult.ReturnResult,
                    Helpers.ErrorDisplayType.PageAlert,
                    Helpers.ErrorMessageSeverity.Error,
                    logProvider: logProvider,
                    loggingMethodName: System.Reflection.MethodBase.GetCurrentMethod().Name,
                    exception: connectionResult);
            }
            catch (Exception ex)
            {
                // The catch clears the flag set at the start before tracing, so the host is not
                // left shown as busy after an exception.
                Helpers.HostIssue.DiscoveryInProgress(new System.Collections.Generic.List<string> { hostBrief.Id }, false);
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                return Mappers.ResponseMapper.MapFail(
                    nameof(Resources.Strings.UiExceptions.ALTERR_USERINTERFACESERVICE_061),
                    Contracts.Data.Services.ServiceReturnResult.GeneralError);
            }
        }

        #endregion
    }
}
