/*
 * Builds the heartbeat snapshot that the user interface polls. GetHeartbeat checks the session
 * token and opens an agent service connection. After a successful poll it gathers activity,
 * restore progress, pending callbacks and other status into one HeartbeatResult, serialized to
 * JSON inside a SimpleResponse. The helpers shown here each turn one part of the pending callback
 * dictionary, or one agent query, into a result object, and they catch their own exceptions so one
 * failing part does not fail the whole heartbeat. State is shared through Session.Instance (token,
 * connection details, discovery list, one-shot flags) and through HostIssue, and callbacks are
 * only fetched after the poll succeeds.
 */
namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.ServiceModel;
    using System.ServiceModel.Security;

    using Lannoto.Contracts;
    using Lannoto.Contracts.Data.BackupAgents;
    using Lannoto.Contracts.Data.Callbacks;
    using Lannoto.Contracts.Data.Services;
    using Lannoto.Contracts.Interfaces.Logging;
    using Lannoto.Contracts.Interfaces.Proxy;
    using Lannoto.Services.Agent.Interface;
    using Lannoto.Services.UserInterface.Interface;
    using Lannoto.Services.UserInterface.Interface.Dto;
    using Lannoto.Services.UserInterface.Worker.Helpers;
    using Lannoto.Services.UserInterface.Worker.Mappers;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    using Data = Lannoto.Vmb.SharedContracts.Data.Config;

    public partial class UserInterfaceService :
        IUserInterfaceService,
        IUserInterfaceProduct,
        IUserInterfaceConnectivity,
        IUserInterfaceJobHandling,
        IUserInterfaceDashboard,
        IUserInterfaceHosts,
        IUserInterfaceVirtualMachineSummary,
        IUserInterfaceReporting,
        IUserInterfaceNotifications,
        IUserInterfaceBackupScheduling,
        IUserInterfaceSandboxRestore,
        IUserInterfaceBackupLocationPools,
        IUserInterfaceBackupLocations,
        IUserInterfaceBackupRetention,
        IUserInterfaceDriveExclusion,
        IUserInterfaceFileExplorer,
        IUserInterfaceMasterEncryptionKey,
        IUserInterfaceRestore,
        IUserInterfaceFileLevelRestore,
        IUserInterfaceInstantBoot,
        IUserInterfaceExchangeItemLevelRestore,
        IUserInterfaceNotificationSettings,
        IUserInterfaceOffsiteCopySettings,
        IUserInterfaceStartFromScratch,
        IUserInterfaceFreeSpaceWizard,
        IUserInterfaceRdfShrink,
        IUserInterfaceLicensing,
        IUserInterfaceCentralMonitoringConsole,
        IUserInterfaceLiveChat,
        IUserInterfaceErrorReporting,
        IUserInterfaceAdvancedSettings,
        IUserInterfaceCloudManagementConsole,
        IUserInterfaceDataVerification,
        IUserInterfaceMaintenance,
        IUserInterfaceReplication,
        IUserInterfaceProxySettings,
        IUserInterfaceProfileMigration
    {
        /// <summary>
        /// Returns MapFail only when the token is null or an exception escapes; a failed poll still
        /// returns MapSuccess carrying the partial JSON, with AgentConnectionTestResult marked
        /// false. The getMountedDriveStatusResult flag only decides whether the mounted drive query
        /// is made.
        /// </summary>
        public SimpleResponse GetHeartbeat(bool getMountedDriveStatusResult)
        {
            // Assigned inside the connection callback and read again after OpenConnection returns,
            // so it is declared outside the closure.
            ServiceReturn pollResult;
            HeartbeatResult finalResult;

            try
            {
                // The nested initializer sets Result on the AgentConnectionTestResult the
                // constructor already created; it starts as true and is turned to false later if
                // the poll fails. The error report upload fields are filled before any token
                // check, so they are present in every serialized result.
                finalResult = new HeartbeatResult
                {
                    AgentConnectionTestResult = { Result = true },
                    ErrorReportUploadResult = this.GetErrorReportUploadCallbackResult(),
                    ErrorReportUploadProgress = this.GetErrorReportUploadCallbackProgress()
                };

                // Starts as Fail so that, if the callback never assigns a poll result, the check
                // after the connection treats the heartbeat as a failed connection.
                pollResult = new ServiceReturn
                {
                    ReturnResult = ServiceReturnResult.Fail
                };

                // A null token means there is no session at all, so the caller is told to
                // reconnect and no JSON is produced.
                if (Session.Instance.SessionToken == null)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_009",
                        ServiceReturnResult.CommunicationFailed,
                        ErrorDisplayType.AttemptReconnect);
                }

                // An empty token skips all agent work, including HostDisconnectedResult, and falls
                // through to return the base result built above.
                if (!string.IsNullOrEmpty(Session.Instance.SessionToken))
                {
                    // The lambda writes into the captured pollResult and finalResult; the High
                    // timeout type applies to this whole block of agent calls.
                    this.proxy.OpenConnection(
                        Session.Instance.AgentServiceConnectionDetails,
                        serviceProxy =>
                            {
                                // Polling with the current token decides the branch below.
                                pollResult = serviceProxy.PollConnection(Session.Instance.SessionToken);
                                // Filled before the success check, so the token status is reported
                                // even when the poll fails.
                                finalResult.SessionTokenStatusResult = this.GetSessionTokenStatusResult(pollResult);

                                // Check Agent Connection Result
                                if (pollResult.ReturnResult == ServiceReturnResult.Success)
                                {
                                    // These agent queries run before the callbacks are fetched, so
                                    // the completed jobs found below can be appended to this
                                    // activity stream.
                                    finalResult.ActivityStreamResult = this.GetActivityStream(serviceProxy);
                                    finalResult.FileLevelRestoreHeartbeatResult =
                                        this.GetFileLevelRestoreProgress(serviceProxy);
                                    finalResult.ExchangeLevelRestoreHeartbeatResult =
                                        this.GetExchangeLevelRestoreProgress(serviceProxy);
                                    finalResult.AgentConnectionTestResult.SimpleResponse =
                                        ResponseMapper.MapSuccess(string.Empty);
                                    // HostDiscoveryResult is not created here, so this relies on
                                    // the HeartbeatResult constructor having created it.
                                    finalResult.HostDiscoveryResult.SimpleResponse =
                                        ResponseMapper.MapSuccess(string.Empty);
                                    // ToList copies the session's discovery list at this moment
                                    // into the result.
                                    finalResult.HostDiscoveryResult.HostDiscoveryStatus =
                                        Session.Instance.DiscoveryList.ToList();
                                    // Queried here rather than after the callbacks, so it runs
                                    // even when fetching the callbacks fails.
                                    finalResult.ImmutableBackupLocationsAtRiskResult = this.GetImmutableBackupLocationsAtRisk(serviceProxy);

                                    // Get pending callbacks
                                    Dictionary<string, CallbackArgument> callbacks;
                                    // The dictionary filled here is the single input for every
                                    // callback-based helper below.
                                    ServiceReturn callbacksRet = serviceProxy.GetPendingCallbacks(Session.Instance.SessionToken, out callbacks);

                                    // Check Agent Connection Result
                                    if (callbacksRet.ReturnResult == ServiceReturnResult.Success)
                                    {
                                        // Must run before HostDisconnectedResult and
                                        // HostRequiresUpdate are read further down, so host
                                        // disconnections or recoveries reported in this heartbeat
                                        // are already reflected in them.
                                        this.HandleBackupAgentConnectionStatusCallbacks(callbacks);

                                        // The tuple splits completed jobs: Item1 holds ordinary
                                        // jobs and Item2 CDP jobs; both are materialized with
                                        // ToList.
                                        var completedJobCallbacks = this.GetCompletedJobCallbacks(callbacks, serviceProxy);
                                        var completedJobs = completedJobCallbacks.Item1.ToList();
                                        var completedCdpJobs = completedJobCallbacks.Item2.ToList();

                                        // Job Progress
                                        if (finalResult.ActivityStreamResult != null && completedJobs.Any())
                                        {
                                            // Completed jobs are only merged when an activity
                                            // stream was obtained; otherwise they are dropped from
                                            // this heartbeat.
                                            finalResult.ActivityStreamResult.Jobs.AddRange(completedJobs);
                                        }

                                        // complete cdp job callbacks result
                                        finalResult.CdpCompletedJobCallbackResult = new CdpJobCompletedCallbackResult()
                                        {
                                            CompletedCdpJobs = completedCdpJobs.ToList()
                                        };

                                        // Error Callbacks
                                        finalResult.ErrorCallbacksResult = this.GetErrorCallbacks(callbacks);

                                        // Agent Installer Callbacks
                                        finalResult.AgentInstallerProgressCallbacksResult = this.GetAgentInstallerProgressCallbacks(callbacks);
                                        // Progress and completion callbacks go into separate
                                        // results.
                                        finalResult.AgentInstallerCompletedCallbacksResult = this.GetAgentInstallerCompleteCallbacks(callbacks);

                                        // Start From Scratch Callbacks
                                        finalResult.StartFromScratchCallbacksResult = this.GetStartFromScratchCallbacks(callbacks);

                                        // Update Available Callback
                                        finalResult.UpdateAvailableCallbackResult = this.GetUpdateAvailableCallbackResult(callbacks, serviceProxy);

                                        // Sql Maintenance Job Callback
                                        finalResult.SmaStatusCallbackResult = this.GetSmaStatusCallbackResult(callbacks);

                                        // Autostart error report dialog
                                        finalResult.ErrorReportGenerationResult =
                                            this.GetErrorReportGenerationCallbackResult(callbacks);

                                        // Show agent conflict link on the Dashboard
                                        finalResult.VssAgentInstallerCompletedCallbacksResult =
                                            GetVssAgentInstallerCompleteCallbacks(callbacks);

                                        // Instance and static helpers are mixed here; the static
                                        // ones take only the callbacks or the proxy.
                                        finalResult.MspAgentConflictCallbackResult = this.GetMspAgentConflictCallbacks(callbacks);

                                        // Static helper that reads only the callbacks.
                                        finalResult.ReplicationBootStatusResult =
                                            UserInterfaceService.GetReplicationBootStatus(callbacks);

                                        // Queried through the proxy, not from the callbacks.
                                        finalResult.MspPortalLinkStatusResult =
                                            UserInterfaceService.GetMspPortalLinkStatusResult(serviceProxy);

                                        // Static helper that reads only the callbacks.
                                        finalResult.InstantBootCallbackResult =
                                            UserInterfaceService.GetInstantBootCallbacks(callbacks);

                                        // Kept apart from the instance boot callbacks just above.
                                        finalResult.InstantBootStatusResult =
                                            UserInterfaceService.GetInstantBootStatusCallbacks(callbacks);

                                        // Also reports a corruption flag held in the session,
                                        // which it clears.
                                        finalResult.CorruptionDetectedCallbackResult =
                                            this.GetVerificationCorruptionCallbacks(callbacks);

                                        // Reports only whether any such callback is pending.
                                        finalResult.ConfigurationSyncIssueResult =
                                            this.GetConfigSyncIssueCallbacks(callbacks);

                                        // Reports only whether any such callback is pending.
                                        finalResult.FileConsistentNotificationResult =
                                            this.GetFileConsistentNotificationCallbacks(callbacks);

                                        // Does not use the callbacks; it reads and clears a
                                        // session flag.
                                        finalResult.ExchangeRefsNotifyResult =
                                            this.GetRefsNotificationResult();

                                        // Mounted drive status is an extra agent call made only
                                        // when the caller asks for it.
                                        if (getMountedDriveStatusResult)
                                        {
                                            finalResult.MountedDriveStatusResult =
                                                this.GetMountedDriveStatusResult(serviceProxy);
                                        }

                                        // Last agent query in the success branch; its own failures
                                        // yield a false result instead of throwing.
                                        finalResult.NewSubscriptionLicenseCheckResult =
                                            this.GetNewSubscriptionLicenseCheckResult(serviceProxy);
                                    }
                                    else
                                    {
                                        // When the callbacks cannot be fetched, only a trace is
                                        // written; the callback-based fields keep whatever the
                                        // HeartbeatResult constructor gave them, while the update
                                        // notification below is still filled.
                                        this.logProvider.Trace(
                                            MethodBase.GetCurrentMethod().Name,
                                            callbacksRet.ReturnMessage);
                                    }

                                    // Update Notification
                                    finalResult.UpdateNotificationHeartbeatResult =
                                        new UpdateNotificationHeartbeatResult
                                        {
                                            UpdateNotificationSeen = Session.Instance.UpdateNotificationSeen,
                                            HostRequiresUpdate = HostIssue.AnyIssues(),
                                            SimpleResponse = ResponseMapper.MapSuccess(string.Empty)
                                        };
                                    // Leaves the lambda only, skipping the trace below that is
                                    // meant for a failed poll.
                                    return;
                                }

                                // Reached only when the poll did not succeed; the poll's message
                                // is logged.
                                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, pollResult.ReturnMessage);
                            },
                        timeoutType: ServiceTimeoutType.High);

                    // Filled after the connection block whenever the token is non-empty, whatever
                    // the poll result, using HostIssue state that the callbacks may just have
                    // updated.
                    finalResult.HostDisconnectedResult = new HostDisconnectedResult
                    {
                        HostIds = HostIssue.GetHostIdsWithDisconnectionIssues()
                    };

                    // For any non-success poll result the connection test is marked false with a
                    // page alert, but the response stays a success wrapper so the UI still
                    // receives the rest of the snapshot.
                    if (pollResult.ReturnResult != ServiceReturnResult.Success)
                    {
                        finalResult.AgentConnectionTestResult.Result = false;
                        finalResult.AgentConnectionTestResult.SimpleResponse = ResponseMapper.MapFail(
                            "ALTERR_USERINTERFACESERVICE_008",
                            pollResult.ReturnResult,
                            ErrorDisplayType.PageAlert);
                        return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(finalResult));
                    }
                }

                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(finalResult));
            }
            catch (SecurityNegotiationException e)
            {
                // Caught before CommunicationException, which it derives from; a failed security
                // negotiation is reported as an invalid session token and the UI logs out.
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_009",
                    ServiceReturnResult.InvalidSessionToken,
                    ErrorDisplayType.LogOut);
            }
            catch (CommunicationException e)
            {
                // Other communication failures ask the UI to reconnect instead of logging out.
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_010",
                    ServiceReturnResult.CommunicationFailed,
                    ErrorDisplayType.AttemptReconnect);
            }
            catch (Exception e)
            {
                // Any other error becomes a generic page alert.
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_011",
                    ServiceReturnResult.Fail,
                    ErrorDisplayType.PageAlert);
            }
        }

        /// <summary>
        /// Result is false when the agent call fails or throws. It is true with no key when the
        /// call succeeds without license details. Otherwise it is true with the availability flag
        /// and key copied. A null ReturnData would throw here and land in the catch, giving false.
        /// </summary>
        public NewSubscriptionLicenseCheckResult GetNewSubscriptionLicenseCheckResult(IAgentService agentService)
        {
            try
            {
                ServiceReturn<NewSubscriptionLicenseDetailsBrief> newSubLicense = null;
                newSubLicense = agentService.GetNewSubscriptionLicense(Session.Instance.SessionToken);
                if (newSubLicense.ReturnResult != ServiceReturnResult.Success)
                {
                    return new NewSubscriptionLicenseCheckResult(false);
                }

                if (newSubLicense.ReturnData.LicenseDetails == null)
                {
                    // success without license details
                    return new NewSubscriptionLicenseCheckResult(true);
                }

                return new NewSubscriptionLicenseCheckResult(true)
                {
                    NewSubscriptionLicenseAvailable = newSubLicense.ReturnData.NewSubscriptionLicenseAvailable,
                    NewSubscriptionLicenseKey = newSubLicense.ReturnData.LicenseDetails.LicenseKey
                };
            }
            catch (Exception e)
            {
                this.logProvider.Trace(
                    this.logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Heartbeat Failure: Failed to Process GetNewSubscriptionLicenseCheckResult",
                    e);
                return new NewSubscriptionLicenseCheckResult(false);
            }
        }

        /// <summary>
        /// Result is true only when the agent reports success; the returned statuses are mapped to
        /// brief objects by VirtualDiskRestoreMapper. Exceptions are logged and give false.
        /// </summary>
        public MountedDriveStatusResult GetMountedDriveStatusResult(IAgentService agentService)
        {
            try
            {
                ServiceReturn<List<Vmb.SharedContracts.Data.VirtualDiskRestore.MountedDriveStatus>>
                    mountedDriveStatus =
                        null;
                mountedDriveStatus = agentService.GetMountedDriveStatus(Session.Instance.SessionToken);
                if (mountedDriveStatus.ReturnResult != ServiceReturnResult.Success)
                {
                    return new MountedDriveStatusResult(false);
                }

                return new MountedDriveStatusResult(true)
                {
                    MountedDriveStatuses = VirtualDiskRestoreMapper.ToBrief(mountedDriveStatus.ReturnData)
                };
            }
            catch (Exception e)
            {
                this.logProvider.Trace(
                    this.logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Heartbeat Failure: Failed to Process GetMountedDriveStatusResult",
                    e);
                return new MountedDriveStatusResult(false);
            }
        }

        /// <summary>
        ///     Gets the exchange ReFS notification's results.
        /// </summary>
        public ExchangeRefsNotifyResult GetRefsNotificationResult()
        {
            try
            {
                // One-shot flag: when set it is cleared below and true is returned, so the
                // notification appears on one heartbeat only until the flag is set again.
                if (!Session.Instance.ExchangeNotifyRefsFileSystem)
                {
                    return new ExchangeRefsNotifyResult
                    {
                        ShowRefsNotification = false
                    };
                }

                // Cleared before the result is returned, so the next heartbeat reports false.
                Session.Instance.ExchangeNotifyRefsFileSystem = false;
                return new ExchangeRefsNotifyResult
                {
                    ShowRefsNotification = true
                };
            }
            catch (Exception e)
            {
                // Any exception reports the notification as not shown.
                this.logProvider.Trace(
                    this.logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Heartbeat Failure: Failed to Process Maintenance Mode Result",
                    e);
                return new ExchangeRefsNotifyResult
                {
                    ShowRefsNotification = false
                };
            }
        }

        /// <summary>
        /// Gets the maintenance Mode results.
        /// </summary>
        public MaintenanceModeResult GetMaintenanceModeResult()
        {
            // Built before the try so the catch can return the same default state.
            MaintenanceModeStateBrief state = MaintenanceMapper.MapDefault();

            try
            {
                return new MaintenanceModeResult { MaintenanceModeState = state };
            }
            catch (Exception e)
            {
                this.logProvider.Trace(
                    this.logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                    "Heartbeat Failure: Failed to Process Maintenance Mode Result",
                    e);
                return new MaintenanceModeResult { MaintenanceModeState = state };
            }
        }

        /// <summary>
        /// Returns true when at least one pending callback has the
        /// InvalidTaskConfigurationBootStatus type; an empty dictionary gives false.
        /// </summary>
        public ConfigurationSyncIssueResult GetConfigSyncIssueCallbacks(
            Dictionary<string, CallbackArgument> callbacks)
        {
            try
            {
                // Where is lazy; the query only runs at the Any call below, which keeps any
                // failure inside the try.
                var c = callbacks.Where(
                    x => x.Value.CallbackType == CallbackArgumentType.InvalidTaskConfigurationBootStatus);

                return new ConfigurationSyncIssueResult
                {
                    ConfigurationSyncIssue = c.Any(),
                    SimpleResponse = ResponseMapper.MapSuccess(string.Empty)
                };
            }
            catch (Exception exception)
            {
                // On failure the result still carries a success response with the issue set to
                // false, so an error looks the same to the UI as no issue.
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);
                return new ConfigurationSyncIssueResult
                {
                    ConfigurationSyncIssue = false,
                    SimpleResponse = ResponseMapper.MapSuccess(string.Empty)
                };
            }
        }

        /// <summary>
        /// Same pattern as the configuration sync check: true when any pending callback has the
        /// FileConsistentNotification type.
        /// </summary>
        public FileConsistentNotificationResult GetFileConsistentNotificationCallbacks(Dictionary<string, CallbackArgument> callbacks)
        {
            try
            {
                var c = callbacks.Where(x => x.Value.CallbackType == CallbackArgumentType.FileConsistentNotification);

                return new FileConsistentNotificationResult
                {
                    FileConsistentNotification = c.Any(),
                    SimpleResponse = ResponseMapper.MapSuccess(string.Empty)
                };
            }
            catch (Exception exception)
            {
                // Failure is reported as no notification, with a success response.
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);
                return new FileConsistentNotificationResult
                {
                    FileConsistentNotification = false,
                    SimpleResponse = ResponseMapper.MapSuccess(string.Empty)
                };
            }
        }

        /// <summary>
        /// Checks a session flag first, then the callbacks.
        /// </summary>
        public CorruptionDetectedCallbackResult GetVerificationCorruptionCallbacks(
            Dictionary<string, CallbackArgument> callbacks)
        {
            try
            {
                // The session flag is consumed: with the flag true and no callbacks, this
                // heartbeat returns true and the next returns false unless a
                // CorruptionDetectedCallback is pending.
                if (Session.Instance.DataCorruptionDetected)
                {
                    Session.Instance.DataCorruptionDetected = false;
                    return new CorruptionDetectedCallbackResult
                    {
                        CorruptionDetected = true,
                        SimpleResponse =
                            ResponseMapper.MapSuccess(
                                string.Empty)
                    };
                }

                // Without the session flag, corruption is reported when any pending callback has
                // the CorruptionDetectedCallback type.
                var c = callbacks.Where(x => x.Value.CallbackType == CallbackArgumentType.CorruptionDetectedCallback);

                return new CorruptionDetectedCallbackResult
                {
                    CorruptionDetected = c.Any(),
                    SimpleResponse =
                        ResponseMapper.MapSuccess(
                            string.Empty)
                };
            }
            catch (Exception exception)
            {
                // Failure reports no corruption with a success response.
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);
                return new CorruptionDetectedCallbackResult
                {
                    CorruptionDetected = false,
                    SimpleResponse =
                        ResponseMapper.MapSuccess(
                            string.Empty)
                };
            }
        }

        #region Private helper methods

        /// <summary>
        /// Only the first BackupAgentConnectionchanged callback is used; any others in the same
        /// heartbeat are ignored. Its host status pairs update HostIssue, and GetHeartbeat reads
        /// that state afterwards.
        /// </summary>
        private void HandleBackupAgentConnectionStatusCallbacks(Dictionary<string, CallbackArgument> callbacks)
        {
            try
            {
                // FirstOrDefault on a dictionary returns a default KeyValuePair (null key, null
                // value) when nothing matches, which the check below detects.
                var backupAgentConnectionStatusCallback = callbacks.FirstOrDefault(
                    x => x.Value.CallbackType == CallbackArgumentType.BackupAgentConnectionchanged);

                // If there is no backup agent connection status callback then we skip this part
                if (backupAgentConnectionStatusCallback.Equals(default(KeyValuePair<string, CallbackArgument>)))
                {
                    return;
                }

                // The as cast gives null when the argument is of another type, and that case is
                // skipped.
                var data = backupAgentConnectionStatusCallback.Value.Argument as BackupAgentConnectionStatusCallback;

                if (data == null)
                {
                    return;
                }

                // An empty pair collection changes nothing.
                if (!data.HostAccessibilityPairs.Any())
                {
                    return;
                }

                foreach (var hostAccessibilityPair in data.HostAccessibilityPairs)
                {
                    // Accessible and Incompatible both count as connected. Any other status raises
                    // a Disconnected issue for that host. For example, {A: Accessible, B: any
                    // other status} resolves the issue for A and raises it for B.
                    if (hostAccessibilityPair.Value != Data.HostAccessibilityStatus.Accessible
                        && hostAccessibilityPair.Value != Data.HostAccessibilityStatus.Incompatible)
                    {
                        HostIssue.Handle(
                            hostAccessibilityPair.Key,
                            HostIssueType.Disconnected,
                            this.logProvider);
                        continue;
                    }

                    // Connected hosts get their Disconnected issue marked resolved.
                    HostIssue.Handle(
                        hostAccessibilityPair.Key,
                        HostIssueType.Disconnected,
                        this.logProvider,
                        HostIssueFlag.Resolved);
                }
            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown, so the heartbeat goes on building the rest
                // of its result.
                this.logProvider.Trace(
                    MethodBase.GetCurrentMethod().Name,
                    "Failed to Handle Backup Agent Connection Status Callbacks",
                    e);
            }
        }

        #endregion
    }
}
