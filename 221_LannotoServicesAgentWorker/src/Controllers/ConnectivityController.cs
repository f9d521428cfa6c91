/*
 * Serves the management console's api/Connectivity routes: a polled heartbeat, console sign-in and
 * sign-out, small lookups, and error-report generation, download and upload. GetHeartbeat fetches
 * the agent's pending callbacks once and passes that same dictionary to extractor methods. Each
 * extractor filters by callback type, catches its own errors and fills one section of a single
 * JSON reply. State that spans requests lives on the session provider: one-shot flags, restore
 * counters, queued instant-boot callbacks and archived jobs. Several extractors clear a flag after
 * reporting it, so an event is shown once. Error reports start in InitiateErrorReportGeneration,
 * finish through heartbeat callbacks, and may upload automatically.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Authentication;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.Web.Http;
using Newtonsoft.Json;
using Lannoto.Base.IO;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.BackupAgents;
using Lannoto.Contracts.Data.Callbacks;
using Lannoto.Contracts.Data.ErrorReport;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Data.Installers;
using Lannoto.Contracts.Data.InstantBoot;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.Data.ProfileMigration;
using Lannoto.Contracts.Data.ReplicationSummary;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Data.Updates;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Mappers.Errors;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Worker.Attributes;
using Lannoto.Services.Agent.Worker.Helpers;
using Lannoto.Services.Agent.Worker.Mappers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using Global = Lannoto.Resources.Strings.Globals;
using Tracer = Lannoto.Common.Tracing.Tracer;
using Utilities = Lannoto.Services.Agent.Worker.Helpers.Utilities;
using ErrorMessageSeverity = Lannoto.Services.Agent.Worker.Helpers.ErrorMessageSeverity;

namespace Lannoto.Services.Agent.Worker.Controllers
{

    /// <summary>
    /// Apart from the transfer-completed event, every value that must carry from one request to the
    /// next is read from or written to the session provider. Because of that, a fresh controller
    /// instance for each request still sees the same progress counters, one-shot flags, queues and
    /// error-report state that earlier requests left behind.
    /// </summary>
    [RoutePrefix("api/Connectivity")]
    public class ConnectivityController : BaseController
    {
        /// <summary>
        /// Agent-side service through which every agent query in this controller goes: activity,
        /// callbacks, restore progress, licensing, configuration globals, connection registration,
        /// error-report generation and error-report bytes. Most calls return a ServiceReturn whose
        /// ReturnResult is compared with ServiceReturnResult.OK before the returned data is used.
        /// </summary>
        private readonly IAgentService agentService;
        private readonly Contracts.Interfaces.Config.IConfig config;
        private readonly Contracts.Interfaces.ErrorReport.IErrorReportUiManager errorReport;
        private readonly Contracts.Interfaces.PathBuilders.IProfileFolderProvider profileFolderProvider;
        private readonly Contracts.Interfaces.ErrorReport.IErrorReportProvider errorReportProvider;
        /// <summary>
        /// Shared store for state that spans requests: session tokens, one-shot flags that the
        /// heartbeat clears after reporting, file-level restore counters, queued instant-boot
        /// callbacks, the archived job list and error-report progress. Several methods write a
        /// value here that a later heartbeat reads, so both requests must see the same provider for
        /// those hand-offs to work.
        /// </summary>
        private readonly Contracts.Interfaces.ISessionProvider sessionProvider;
        /// <summary>
        /// Tracks per-host problems. The heartbeat feeds it backup-agent connection statuses and
        /// installer completions, then reads back whether any issue exists and which host ids have
        /// disconnection issues.
        /// </summary>
        public IHostIssue HostIssue { get; }

        public ConnectivityController(IAgentService agentService, Contracts.Interfaces.Config.IConfig config, Contracts.Interfaces.ErrorReport.IErrorReportUiManager errorReport, Contracts.Interfaces.PathBuilders.IProfileFolderProvider profileFolderProvider, Contracts.Interfaces.ErrorReport.IErrorReportProvider errorReportProvider, Contracts.Interfaces.ISessionProvider sessionProvider, IHostIssue hostIssue)
        {
            this.agentService = agentService;
            this.config = config;
            this.errorReport = errorReport;
            this.profileFolderProvider = profileFolderProvider;
            this.errorReportProvider = errorReportProvider;
            this.sessionProvider = sessionProvider;
            // Routes finished background error-report downloads to the session provider's handler.
            // The cast means the injected provider must be a SessionProvider; any other
            // implementation throws InvalidCastException here, and the controller cannot be
            // constructed.
            TransferCompletedHandler += ((SessionProvider)sessionProvider).ErrorReportTransferCompleted;
            HostIssue = hostIssue;
        }

        #region Connecion / Heartbeat
        /// <summary>
        ///     Checks connection to agent, and returns results from UI updates
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [JsonWebToken(false)]
        [Route("GetHeartbeat/{getMountedDriveStatusResult}")]
        public IHttpActionResult GetHeartbeat(bool getMountedDriveStatusResult)
        {
            // Builds one HeartbeatResult per poll. Every section comes from a helper that catches
            // its own exceptions and returns a failed, empty or null section, so one broken
            // section does not fail the whole reply. Only exceptions thrown directly in this body
            // reach the three catch blocks below. The getMountedDriveStatusResult route value
            // decides whether the mounted-drive query is made at all.
            try
            {
                // The upload result and upload progress are read in the initializer, before any
                // callback is processed. GetErrorReportUploadCallbackResult clears the ready flag
                // as it reads it, so a finished upload appears in exactly one heartbeat; a null
                // section means nothing to report. The connection-test and session-token sections
                // are set to true unconditionally.
                var heartbeatResult = new HeartbeatResult()
                {
                    AgentConnectionTestResult = { Result = true },
                    ErrorReportUploadResult = GetErrorReportUploadCallbackResult(),
                    ErrorReportUploadProgress = GetErrorReportUploadCallbackProgress(),
                    SessionTokenStatusResult = new SessionTokenStatusResult(true)
                    {
                        SessionTokenValid = true
                    },
                };

                #region Populate Result
                // Activity, file-level restore and exchange restore sections query the agent
                // directly and do not use the callback dictionary. The two restore sections make
                // no agent call unless the session says an extraction is running.
                heartbeatResult.ActivityStreamResult = GetActivityStream(agentService);
                heartbeatResult.FileLevelRestoreHeartbeatResult = GetFileLevelRestoreProgress(agentService);
                heartbeatResult.ExchangeLevelRestoreHeartbeatResult = GetExchangeLevelRestoreProgress(agentService);
                heartbeatResult.AgentConnectionTestResult.SimpleResponse = new SimpleResponse() { Success = true };
                heartbeatResult.HostDiscoveryResult.SimpleResponse = new SimpleResponse() { Success = true };
                // ToList takes a snapshot of the provider's discovery list for the reply.
                heartbeatResult.HostDiscoveryResult.HostDiscoveryStatus = sessionProvider.DiscoveryList.ToList();
                heartbeatResult.ImmutableBackupLocationsAtRiskResult = GetImmutableBackupLocationsAtRisk(agentService);

                Dictionary<string, CallbackArgument> callbacks;
                // Fetches the pending callbacks once. The same dictionary is handed to every
                // extractor below, and each picks out only its own CallbackArgumentType. What
                // matters to the extractors is each value's type and Argument; only the
                // instant-boot extractor carries the keys forward.
                agentService.GetPendingCallbacks(out callbacks); //Get all callbacks

                // Runs before HostDisconnectedResult and UpdateNotificationHeartbeatResult are
                // built further down. The host-issue tracker read there therefore already holds
                // the connection statuses carried by this heartbeat's callbacks.
                HandleBackupAgentConnectionStatusCallbacks(callbacks);

                // Item1 holds archived job briefs for completed jobs and Item2 holds Cdp job
                // briefs; both come from the JobReady callbacks in this dictionary.
                var callbackResult = GetCompletedJobCallbacks(callbacks, agentService);


                var jobCallbacks = callbackResult.Item1.ToList();
                var cdpJobCallbacks = callbackResult.Item2.ToList();

                // When GetActivityStream hit an exception, its Jobs is null. In that case
                // completed-job briefs are left out of this reply, even though
                // GetCompletedJobCallbacks has already stored the archived jobs in the session's
                // ArchiveList.
                if (heartbeatResult.ActivityStreamResult != null && heartbeatResult.ActivityStreamResult.Jobs != null && jobCallbacks.Any()) //If the progress stream is null, the job is now a callback (as it is complete), so we need to add it here.
                {
                    heartbeatResult.ActivityStreamResult.Jobs.AddRange(jobCallbacks);
                }

                // Cdp completions go in their own section rather than into the activity stream.
                heartbeatResult.CdpCompletedJobCallbackResult = new CdpJobCompletedCallbackResult { CompletedCdpJobs = cdpJobCallbacks.ToList() };


                heartbeatResult.ErrorCallbacksResult = GetErrorCallbacks(callbacks);

                heartbeatResult.AgentInstallerProgressCallbacksResult = GetAgentInstallerProgressCallbacks(callbacks);
                heartbeatResult.AgentInstallerCompletedCallbacksResult = GetAgentInstallerCompleteCallbacks(callbacks);

                heartbeatResult.StartFromScratchCallbacksResult = GetStartFromScratchCallbacks(callbacks);

                heartbeatResult.UpdateAvailableCallbackResult = GetUpdateAvailableCallbackResult(callbacks, agentService);
                heartbeatResult.SmaStatusCallbackResult = GetSmaStatusCallbackResult(callbacks);
                // Besides building its section, this call may start an automatic error-report
                // upload when a completed agent report arrives and the user asked for automatic
                // submission.
                heartbeatResult.ErrorReportGenerationResult = GetErrorReportGenerationCallbackResult(callbacks);

                heartbeatResult.VssAgentInstallerCompletedCallbacksResult = GetVssAgentInstallerCompleteCallbacks(callbacks);

                heartbeatResult.MspAgentConflictCallbackResult = GetMspAgentConflictCallbacks(callbacks);

                //replication related callbacks
                heartbeatResult.ReplicationBootStatusResult = GetReplicationBootStatus(callbacks);

                heartbeatResult.MspPortalLinkStatusResult = GetMspPortalLinkStatusResult(agentService);

                //cdp Related callbacks
                heartbeatResult.InstantBootCallbackResult = GetInstantBootCallbacks(callbacks);
                heartbeatResult.InstantBootStatusResult = GetInstantBootStatusCallbacks(callbacks);
                heartbeatResult.CorruptionDetectedCallbackResult = GetVerificationCorruptionCallbacks(callbacks);
                heartbeatResult.ConfigurationSyncIssueResult = GetConfigSyncIssueCallbacks(callbacks);
                heartbeatResult.FileConsistentNotificationResult = GetFileConsistentNotificationCallbacks(callbacks);
                heartbeatResult.ExchangeRefsNotifyResult = GetRefsNotificationResult();
                // When the caller does not ask for mounted drives, no agent call is made. The
                // section is still marked successful and holds an empty list, so the client always
                // finds a list rather than null.
                if (getMountedDriveStatusResult)
                {
                    heartbeatResult.MountedDriveStatusResult = GetMountedDriveStatusResult(agentService);
                }
                else
                {
                    heartbeatResult.MountedDriveStatusResult = new MountedDriveStatusResult(true) { MountedDriveStatuses = new List<MountedDriveStatusBrief>() };
                }

                heartbeatResult.NewSubscriptionLicenseCheckResult = GetNewSubscriptionLicenseCheckResult(agentService);
                // HostRequiresUpdate takes HostIssue.AnyIssues(), read after
                // HandleBackupAgentConnectionStatusCallbacks and the installer-completion handling
                // have updated the tracker in this heartbeat.
                heartbeatResult.UpdateNotificationHeartbeatResult = new UpdateNotificationHeartbeatResult()
                {
                    UpdateNotificationSeen = sessionProvider.UpdateNotificationSeen,
                    HostRequiresUpdate = HostIssue.AnyIssues(),
                    SimpleResponse = new SimpleResponse { Success = true }
                };


                // Only virtual-machine names are sent. A null or empty list in the session gives
                // an empty list, never null, so the client can always iterate it.
                if (sessionProvider.V8ConfiguredVirtualMachines != null && sessionProvider.V8ConfiguredVirtualMachines.Count > 0)
                {
                    heartbeatResult.UpdateNotificationHeartbeatResult.VMsConfiguredOnPreviousVMBInstallation =
                        sessionProvider.V8ConfiguredVirtualMachines.Select(x => x.Name).ToList();
                }
                else
                {
                    heartbeatResult.UpdateNotificationHeartbeatResult.VMsConfiguredOnPreviousVMBInstallation =
                        new List<string>();
                }

                heartbeatResult.HostDisconnectedResult = new HostDisconnectedResult()
                {
                    HostIds = HostIssue.GetHostIdsWithDisconnectionIssues()
                };

                #endregion

                // The whole result is serialized to a JSON string and passed to MapSuccess, so the
                // client receives that JSON text as the success payload.
                return MapSuccess(JsonConvert.SerializeObject(heartbeatResult));
            }
            catch (SecurityNegotiationException ex)
            {
                // Each catch traces the exception and maps it to a code and display type: a
                // security-negotiation failure asks the client to log out, other ServiceModel
                // communication failures ask it to reconnect, and anything else shows a page
                // alert. SecurityNegotiationException derives from CommunicationException, so its
                // catch must stay first to be reached.
                Tracer.Info(string.Empty, ex, this);
                return MapFail("ALTERR_USERINTERFACESERVICE_009", ServiceReturnResult.UserNotAllowed, ErrorDisplayType.LogOut, ErrorMessageSeverity.Error);
            }
            catch (CommunicationException ex)
            {
                Tracer.Info(string.Empty, ex, this);
                return MapFail("ALTERR_USERINTERFACESERVICE_010", ServiceReturnResult.OperationTimedOut, ErrorDisplayType.AttemptReconnect, ErrorMessageSeverity.Error);
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
                return MapFail("ALTERR_USERINTERFACESERVICE_011", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// A non-OK agent return or any exception gives an unsuccessful section with no fields set.
        /// A successful return without LicenseDetails is still successful but carries no
        /// availability flag or key. Only when details exist are NewSubscriptionLicenseAvailable
        /// and the licence key copied across.
        /// </summary>
        private NewSubscriptionLicenseCheckResult GetNewSubscriptionLicenseCheckResult(IAgentService agentService)
        {
            try
            {
                ServiceReturn<NewSubscriptionLicenseDetailsBrief> result = null;
                result = agentService.GetNewSubscriptionLicense();
                if (result.ReturnResult != ServiceReturnResult.OK)
                {
                    return new NewSubscriptionLicenseCheckResult(false);
                }

                if (result.ReturnData.LicenseDetails == null)
                {
                    return new NewSubscriptionLicenseCheckResult(true);
                }
                

                return new NewSubscriptionLicenseCheckResult(true)
                {
                    NewSubscriptionLicenseAvailable = result.ReturnData.NewSubscriptionLicenseAvailable,
                    NewSubscriptionLicenseKey = result.ReturnData.LicenseDetails.LicenseKey
                };

            }
            catch (Exception e)
            {
                Tracer.Info("Heartbeat Failure: Failed to Process GetNewSubscriptionLicenseCheckResult", e);
                return new NewSubscriptionLicenseCheckResult(false);
            }

        }
        /// <summary>
        /// Queries the agent with an empty string as its first argument and converts the returned
        /// statuses with ToBrief. A non-OK return or an exception yields a failed section with no
        /// statuses. This differs from the skipped case in GetHeartbeat, which is successful and
        /// holds an empty list.
        /// </summary>
        private MountedDriveStatusResult GetMountedDriveStatusResult(IAgentService agentService)
        {
            try
            {
                ServiceReturn<List<Vmb.SharedContracts.Data.VirtualDiskRestore.MountedDriveStatus>> result = null;
                result = agentService.GetMountedDriveStatus(string.Empty);
                if (result.ReturnResult != ServiceReturnResult.OK)
                {
                    return new MountedDriveStatusResult(false);
                }

                return new MountedDriveStatusResult(true)
                {
                    MountedDriveStatuses = result.ReturnData.ToBrief(),
                };
            }
            catch (Exception e)
            {
                Tracer.Info("Heartbeat Failure: Failed to Process GetMountedDriveStatusResult", e);
                return new MountedDriveStatusResult(false);
            }
        }

        /// <summary>
        /// One-shot notice. When the session flag is set, it is cleared and the section asks the
        /// client to show the notification, so the notice appears in a single heartbeat. When the
        /// flag is clear, or when any exception occurs, no notification is reported.
        /// </summary>
        private ExchangeRefsNotifyResult GetRefsNotificationResult()
        {
            try
            {
                if (sessionProvider.ExchangeNotifyRefsFileSystem == false)
                {
                    return new ExchangeRefsNotifyResult { ShowRefsNotification = false };
                }

                sessionProvider.ExchangeNotifyRefsFileSystem = false;
                return new ExchangeRefsNotifyResult { ShowRefsNotification = true };
            }
            catch (Exception e)
            {
                Tracer.Info("Heartbeat Failure: Failed to Process Maintenance Mode Result", e);
                return new ExchangeRefsNotifyResult { ShowRefsNotification = false };
            }
        }

        /// <summary>
        /// True when at least one pending callback is of type MspPortalPPConfigChanged. The section
        /// is always marked successful, even on an exception; in that case the flag is reported as
        /// false.
        /// </summary>
        public ConfigurationSyncIssueResult GetConfigSyncIssueCallbacks(Dictionary<string, CallbackArgument> callbacks)
        {
            try
            {
                var callbackPairs = callbacks.Where(x => x.Value.CallbackType == CallbackArgumentType.MspPortalPPConfigChanged);
                return new ConfigurationSyncIssueResult() { ConfigurationSyncIssue = callbackPairs.Any(), SimpleResponse = MapEmptySuccess() };
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this);
                return new ConfigurationSyncIssueResult() { ConfigurationSyncIssue = false, SimpleResponse = MapEmptySuccess() };
            }

        }

        /// <summary>
        /// Same pattern as GetConfigSyncIssueCallbacks, applied to
        /// FileConsistentByDefaultNotification callbacks. Any such callback sets the flag; an error
        /// reports false with a success response.
        /// </summary>
        private FileConsistentNotificationResult GetFileConsistentNotificationCallbacks(Dictionary<string, CallbackArgument> callbacks)
        {
            try
            {
                var callbackPairs = callbacks.Where(x => x.Value.CallbackType == CallbackArgumentType.FileConsistentByDefaultNotification);
                return new FileConsistentNotificationResult { FileConsistentNotification = callbackPairs.Any(), SimpleResponse = MapEmptySuccess() };

            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this);
                return new FileConsistentNotificationResult { FileConsistentNotification = false, SimpleResponse = MapEmptySuccess() };
            }
        }

        /// <summary>
        /// Two sources can raise the corruption flag. The session flag, set by AttemptConnect from
        /// the agent's corruption check, is reported once and then cleared; in that case the
        /// callbacks are not inspected. Otherwise the flag is true when any
        /// DataVerificationCorruptionDetectedCallback is pending.
        /// </summary>
        private CorruptionDetectedCallbackResult GetVerificationCorruptionCallbacks(Dictionary<string, CallbackArgument> callbacks)
        {
            try
            {
                if (sessionProvider.DataCorruptionDetected)
                {
                    sessionProvider.DataCorruptionDetected = false;
                    return new CorruptionDetectedCallbackResult() { CorruptionDetected = true, SimpleResponse = MapEmptySuccess() };
                }
                var callbackPairs = callbacks.Where(x => x.Value.CallbackType == CallbackArgumentType.DataVerificationCorruptionDetectedCallback);
                return new CorruptionDetectedCallbackResult() { CorruptionDetected = callbackPairs.Any(), SimpleResponse = MapEmptySuccess() };
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this);
                return new CorruptionDetectedCallbackResult() { CorruptionDetected = false, SimpleResponse = MapEmptySuccess() };
            }
        }



        /// <summary>
        /// Only the first BackupAgentConnectionStatusCallback enumerated is used. When nothing
        /// matches, FirstOrDefault on a dictionary yields a default pair with null key and value,
        /// which the Equals check detects. A callback with a wrong argument type or no host pairs
        /// changes nothing. Exceptions are traced and swallowed, so the heartbeat continues.
        /// </summary>
        private void HandleBackupAgentConnectionStatusCallbacks(Dictionary<string, CallbackArgument> callbacks)
        {
            try
            {
                var backupConnectionCallbackPair = callbacks.FirstOrDefault(x => x.Value.CallbackType == CallbackArgumentType.BackupAgentConnectionStatusCallback);
                if (backupConnectionCallbackPair.Equals(default(KeyValuePair<string, CallbackArgument>)))
                {
                    return;
                }

                var backupAgentConnectionStatusCallback = backupConnectionCallbackPair.Value.Argument as BackupAgentConnectionStatusCallback;

                if (backupAgentConnectionStatusCallback == null || !backupAgentConnectionStatusCallback.HostAccessibilityPairs.Any())
                {
                    return;
                }

                foreach (var pair in backupAgentConnectionStatusCallback.HostAccessibilityPairs)
                {
                    // Connected and BackupAgentDoesNotSupportStatusCalls both count as resolved.
                    // For example, {h1: Connected, h2: BackupAgentDoesNotSupportStatusCalls, h3:
                    // any other value} marks h1 and h2 resolved and h3 disconnected.
                    if (pair.Value != HostAccessibilityStatus.Connected && pair.Value != HostAccessibilityStatus.BackupAgentDoesNotSupportStatusCalls)
                    {
                        HostIssue.Handle(pair.Key, HostIssueType.BackupAgentIssue, HostIssueFlag.Disconnected);
                    }
                    else
                    {
                        HostIssue.Handle(pair.Key, HostIssueType.BackupAgentIssue, HostIssueFlag.Disconnection_Resolved);   
                    }
                }
            }
            catch (Exception e)
            {
                Tracer.Info("Failed to Handle Backup Agent Connection Status Callbacks", e);
            }

        }


        /// <summary>
        /// Returns at most one ready instant-boot callback per heartbeat and queues the rest on the
        /// session. This heartbeat's ready callbacks are merged with those left in
        /// InstantBootReadyCallbacks, the first pair enumerated is taken, and the remainder is
        /// written back. Later heartbeats therefore drain the queue one at a time. Example: two new
        /// callbacks plus one queued make three; one is delivered now and two are stored.
        /// </summary>
        private InstantBootCallbackResult GetInstantBootCallbacks(Dictionary<string, CallbackArgument> callbacks)
        {
            try
            {
                var instantBootCallbackPair = callbacks.FirstOrDefault(x => x.Value.CallbackType == CallbackArgumentType.InstantBootCallReadyCallback);

                var manualShutdown = false;
                string sessionId = null;
                string clusterId = null;
                string vmUniqueId = null;
                // The first InstantBootCallReadyCallback may carry an InstantBootShutdownCallback
                // instead of a ready payload. When it does, its shutdown-failure flag and ids are
                // copied. When the argument is some other type, the cast gives null,
                // ManualShutdown stays false and the ids stay null.
                if (instantBootCallbackPair.Value != null)
                {
                    var iniatializeCallback = instantBootCallbackPair.Value.Argument as InstantBootShutdownCallback;
                    manualShutdown = (iniatializeCallback != null &&
                                      instantBootCallbackPair.Value != null &&
                                      iniatializeCallback.ShutdownFailure);
                    sessionId = iniatializeCallback?.SessionId;
                    clusterId = iniatializeCallback?.ClusterId;
                    vmUniqueId = iniatializeCallback?.VmSystemId;
                }
                // Default section, returned when no usable ready callback exists. It still carries
                // the shutdown fields gathered above.
                var instantBootCallbackResult = new InstantBootCallbackResult()
                {
                    InstantBootCallback = null,
                    SimpleResponse = MapEmptySuccess(),
                    ManualShutdown = manualShutdown,
                    SessionId = sessionId,
                    ClusterId = clusterId,
                    VirtualMachineSystemId = vmUniqueId,
                };


                var pairList = callbacks.Where(x =>
                        x.Value.CallbackType == CallbackArgumentType.InstantBootCallReadyCallback)
                    .ToList();

                var instantBootCallbackDictionary = new Dictionary<string, CallbackArgument>();

                if (pairList.Any())
                {
                    instantBootCallbackDictionary = pairList.ToDictionary(x => x.Key, x => x.Value);
                }

                foreach (var keyValuePair in sessionProvider.InstantBootReadyCallbacks)
                {
                    // Add throws ArgumentException if a queued key is also among this heartbeat's
                    // callbacks. The catch below then returns a section without any callback, and
                    // the session queue stays as it was, because it is only reassigned after this
                    // loop.
                    instantBootCallbackDictionary.Add(keyValuePair.Key, keyValuePair.Value);
                }

                // Dictionary enumeration order is not a documented contract, so the pair delivered
                // is whichever the dictionary yields first. A null key means the merged dictionary
                // was empty.
                var serializableCallback = instantBootCallbackDictionary.FirstOrDefault();
                if (serializableCallback.Key != null)
                {
                    instantBootCallbackDictionary.Remove(serializableCallback.Key);
                }


                // Stores the remainder on the session by replacing the queue with this dictionary
                // rather than editing the old one in place.
                sessionProvider.InstantBootReadyCallbacks = instantBootCallbackDictionary.Count > 0
                    ? instantBootCallbackDictionary
                    : new Dictionary<string, CallbackArgument>();

                // The chosen pair has already been removed from the queue. If its argument is not
                // an InstantBootCallReadySerializable, it is dropped rather than kept for a later
                // heartbeat.
                if (serializableCallback.Equals(default(KeyValuePair<string, CallbackArgument>)))
                {
                    return instantBootCallbackResult;
                }

                var jobCallback = serializableCallback.Value.Argument as InstantBootCallReadySerializable;
                if (jobCallback == null)
                {
                    return instantBootCallbackResult;
                }

                ErrorNotificationBrief errorMessage = null;
                // Error text is mapped only for failed boots; a null mapping result leaves
                // ErrorMessage null.
                if (!jobCallback.Success)
                {
                    var errorNotification = ErrorNotificationMapper.Map(jobCallback.ErrorMessage, Utilities.ProductName);
                    if (errorNotification != null)
                    {
                        errorMessage = errorNotification;
                    }
                }
                var instantBootCallback = new InstantBootCallbackBrief()
                {
                    ActiveInstantBootSessionId = jobCallback.ActiveInstantBootSessionId,
                    ClusterId = jobCallback.ClusterId,
                    ErrorMessage = errorMessage,
                    Success = jobCallback.Success,
                    VirtualMachineSystemId = jobCallback.VirtualMachineSystemId
                };
                return new InstantBootCallbackResult()
                {
                    InstantBootCallback = instantBootCallback,
                    SimpleResponse = MapEmptySuccess(),
                    ManualShutdown = manualShutdown,
                    SessionId = sessionId,
                    ClusterId = clusterId,
                    VirtualMachineSystemId = vmUniqueId
                };
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this);
                return new InstantBootCallbackResult()
                {
                    InstantBootCallback = null,
                    SimpleResponse = MapEmptySuccess()
                };
            }
        }

        /// <summary>
        /// Converts the first InstantBootStatusesReadyCallback into one brief per entry of its
        /// Data. Each key is an instant-boot session id, and the status enum is sent as its integer
        /// value. A missing callback or an unexpected argument type gives a successful section with
        /// null statuses. An exception gives code 424 with null statuses.
        /// </summary>
        private InstantBootStatusResult GetInstantBootStatusCallbacks(Dictionary<string, CallbackArgument> callbacks)
        {
            try
            {
                var callbackBrief = new InstantBootStatusResult() { InstantBootStatuses = null, SimpleResponse = MapEmptySuccess() };
                var jobCallbackPair = callbacks.FirstOrDefault(x => x.Value.CallbackType == CallbackArgumentType.InstantBootStatusesReadyCallback);
                if (jobCallbackPair.Equals(default(KeyValuePair<string, CallbackArgument>)))
                {
                    return callbackBrief;
                }

                var jobCallback = jobCallbackPair.Value.Argument as InstantBootStatusesReadySerializable;
                if (jobCallback == null)
                {
                    return callbackBrief;
                }
                var callbackStatuses = new List<InstantBootStatusBrief>();
                foreach (var instantBootCallbackStatus in jobCallback.Data)
                {
                    // Error messages are mapped only when present, so a session without an error
                    // has a null ErrorMessage in its brief.
                    callbackStatuses.Add(new InstantBootStatusBrief() { SessionId = instantBootCallbackStatus.Key, Status = (int)instantBootCallbackStatus.Value.InstantBootStatus, ErrorMessage = instantBootCallbackStatus.Value.ErrorMessage != null ? ErrorNotificationMapper.Map(instantBootCallbackStatus.Value.ErrorMessage, Utilities.ProductName) : null });
                }
                return new InstantBootStatusResult() { InstantBootStatuses = callbackStatuses, SimpleResponse = MapEmptySuccess() };
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this);
                return new InstantBootStatusResult() { SimpleResponse = MapBaseFail("ALTERR_USERINTERFACESERVICE_424", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error), InstantBootStatuses = null };
            }
        }


        /// <summary>
        /// For each JobReady callback, the job ids in its List&lt;JobReadyCallback&gt; argument are
        /// fetched in one GetMultipleJobResults call. Cdp results become Cdp briefs, and archived
        /// results are stored in the session's ArchiveList and mapped to job briefs. Both lists are
        /// declared outside the try, so an exception partway through still returns briefs from
        /// earlier callbacks. A non-OK return is traced and skipped.
        /// </summary>
        private Tuple<IEnumerable<JobBrief>, IEnumerable<CdpJobBrief>> GetCompletedJobCallbacks(Dictionary<string, CallbackArgument> callbacks, IAgentService agentService)
        {
            var callbackBriefs = new List<JobBrief>();
            var cdpCallbackBriefs = new List<CdpJobBrief>();
            try
            {
                var jobCallbackPairs = callbacks.Where(pair => pair.Value.CallbackType == CallbackArgumentType.JobReady).ToList();
                foreach (var jobCallback in jobCallbackPairs)
                {
                    var jobIds = ((List<JobReadyCallback>)jobCallback.Value.Argument).Select(readyCallback => readyCallback.JobId).ToList();
                    List<ArchivedJob> archivedJobs;
                    List<Contracts.Data.HostManagement.VirtualMachineSummaryBackup> cdpJobs;
                    if (agentService.GetMultipleJobResults(string.Empty, jobIds, out archivedJobs, out cdpJobs).ReturnResult == ServiceReturnResult.OK)
                    {
                        if (cdpJobs != null)
                        {
                            cdpCallbackBriefs.AddRange(cdpJobs.Select(cdpResult => cdpResult.ToCdpJobBrief()));
                        }
                        // ArchiveList is shared across requests. Locking on the list itself makes
                        // the remove-then-add for each job one step with respect to any other code
                        // that locks the same list.
                        lock (sessionProvider.ArchiveList)
                        {
                            if (archivedJobs != null && archivedJobs.Any())
                            {
                                foreach (var archivedJob in archivedJobs)
                                {
                                    var jobId = archivedJob.ID;
                                    //First, remove any duplicate job. This will happen if this job has been queued twice. Both clients will be sent the archive, but not until we reached here.
                                    var duplicates = sessionProvider.ArchiveList.Where(x => x.ID.Equals(jobId, StringComparison.OrdinalIgnoreCase));
                                    // The duplicate ids are copied into a list before RemoveAll,
                                    // because the Where query is lazy and would otherwise be
                                    // evaluated over the list being modified. Matching is
                                    // case-insensitive. Example: with "ab12" stored and "AB12"
                                    // arriving, "ab12" is removed and the new job added, leaving
                                    // one entry.
                                    var duplicateJobIds = duplicates.Select(duplicateJob => duplicateJob.ID).ToList();
                                    sessionProvider.ArchiveList.RemoveAll(x => duplicateJobIds.Contains(x.ID));
                                    sessionProvider.ArchiveList.Add(archivedJob);
                                    callbackBriefs.Add(JobMapper.MapArchived(archivedJob));
                                }
                            }
                        }
                    }
                    else
                    {
                        Tracer.Info("Could not retrieve Archived Job for Job IDs " + Base.Utilities.String.StringUtilities.Join(",", jobIds), this);
                    }
                }
                return new Tuple<IEnumerable<JobBrief>, IEnumerable<CdpJobBrief>>(callbackBriefs, cdpCallbackBriefs);
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this);
                return new Tuple<IEnumerable<JobBrief>, IEnumerable<CdpJobBrief>>(callbackBriefs, cdpCallbackBriefs);
            }
        }

        /// <summary>
        /// Flattens every Error callback's List&lt;ErrorMessage&gt; into one list of mapped
        /// notifications. An argument of another type throws during the cast, and the whole section
        /// then fails with code 012 and null notifications. One bad callback therefore hides every
        /// error notification in that heartbeat.
        /// </summary>
        private ErrorCallbacksResult GetErrorCallbacks(Dictionary<string, CallbackArgument> callbacks)
        {
            try
            {
                return new ErrorCallbacksResult()
                {
                    SimpleResponse = MapEmptySuccess(),
                    ErrorNotifications = callbacks.Where(pair => pair.Value.CallbackType == CallbackArgumentType.Error).SelectMany(pair => ((List<ErrorMessage>)pair.Value.Argument).Select(x => ErrorNotificationMapper.Map(x, Utilities.ProductName))).ToList()
                };
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this);
                return new ErrorCallbacksResult()
                {
                    SimpleResponse = MapBaseFail("ALTERR_USERINTERFACESERVICE_012", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error),
                    ErrorNotifications = null
                };
            }
        }

        /// <summary>
        /// One-shot upload result. When the ready flag is set, it is cleared and the stored success
        /// value is reported. Null means no finished upload to report, which also covers an
        /// exception. UploadErrorReport and AbortErrorReportUpload clear both flags, so a new or
        /// aborted upload does not surface the earlier outcome.
        /// </summary>
        private ErrorReportUploadResult GetErrorReportUploadCallbackResult()
        {
            try
            {
                if (sessionProvider.ErrorReportUploadReady)
                {
                    sessionProvider.ErrorReportUploadReady = false;
                    return new ErrorReportUploadResult()
                    {
                        SimpleResponse = MapEmptySuccess(),
                        Result = sessionProvider.ErrorReportUploadSuccess
                    };
                }
                return null;
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this);
                return null;
            }
        }

        /// <summary>
        /// Reports progress only while an upload is in progress and clears nothing, so every
        /// heartbeat during the upload repeats the latest values. The session pair stores the
        /// percentage as Key and the activity text as Value; AbortErrorReportUpload resets it to
        /// (0, empty).
        /// </summary>
        private ErrorReportUploadProgress GetErrorReportUploadCallbackProgress()
        {
            try
            {
                if (sessionProvider.ErrorReportUploadInProgress)
                {
                    return new ErrorReportUploadProgress()
                    {
                        SimpleResponse = MapEmptySuccess(),
                        ProgressPercentage = sessionProvider.ErrorReportUploadProgress.Key,
                        Activity = sessionProvider.ErrorReportUploadProgress.Value
                    };
                }
                return null;
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this);
                return null;
            }
        }


        /// <summary>
        /// Two sources are checked in order. First, a locally produced result, which this
        /// controller sets only when starting the background transfer fails. It is reported once:
        /// its path, result and ready flag are cleared before returning. Otherwise the agent's
        /// ErrorReportCompleteCallback is used, and an Incomplete status yields null so the client
        /// keeps waiting.
        /// </summary>
        private ErrorReportGenerationResult GetErrorReportGenerationCallbackResult(Dictionary<string, CallbackArgument> callbacks)
        {
            try
            {
                if (sessionProvider.LocalErrorReportReady)
                {
                    var localFullPath = sessionProvider.LocalErrorReportPath;
                    var localResult = sessionProvider.LocalErrorReportResult;
                    sessionProvider.LocalErrorReportReady = false;
                    sessionProvider.LocalErrorReportPath = null;
                    sessionProvider.LocalErrorReportResult = false;
                    string localDirectory = null;
                    // DirectoryPath is the parent of the stored path; for example,
                    // C:\Reports\r1.zip gives C:\Reports. A null or empty path leaves
                    // DirectoryPath null.
                    if (!string.IsNullOrEmpty(localFullPath))
                    {
                        localDirectory = Paths.GetDirectoryName(localFullPath);
                    }
                    return new ErrorReportGenerationResult()
                    {
                        SimpleResponse = MapEmptySuccess(),
                        Result = localResult,
                        DirectoryPath = localDirectory,
                        FullPath = localFullPath,
                    };
                }


                var jobIdCallbackPair = callbacks.FirstOrDefault(x => x.Value.CallbackType == CallbackArgumentType.ErrorReportCompleteCallback);
                if (jobIdCallbackPair.Value == null)
                {
                    return null;
                }
                // The argument is cast directly, so a callback of this type carrying another
                // argument type throws, and the section becomes null through the catch.
                var errorReportCompleted = (ReportCompletedSerializable)jobIdCallbackPair.Value.Argument;

                if (errorReportCompleted.ReportDetails.Status == ReportStatus.Incomplete)
                {
                    return null;
                }

                // Kept on the session because TransferErrorReport builds its .partial and .zip
                // file names from this Directory.
                sessionProvider.AgentErrorReportDetails = errorReportCompleted.ReportDetails;

                var reportDetails = errorReportCompleted.ReportDetails;
                string directory = null;
                if (!string.IsNullOrEmpty(reportDetails.Directory))
                {
                    directory = Paths.GetDirectoryName(reportDetails.Directory);
                }
                // Generation counts as finished for any status other than Incomplete. Automatic
                // upload runs only for Complete, and only when the request that started generation
                // set AndSubmit. The IHttpActionResult that UploadErrorReport returns is discarded
                // here.
                sessionProvider.ErrorReportGenerationInProgress = false;
                if (reportDetails.Status == ReportStatus.Complete && sessionProvider.AutomaticallySubmitErrorReport)
                {
                    UploadErrorReport(reportDetails.Directory);
                }

                // Result is true for every status except Failed. The full path is passed through
                // unchanged alongside its parent directory.
                return new ErrorReportGenerationResult()
                {
                    SimpleResponse = MapEmptySuccess(),
                    Result = reportDetails.Status != ReportStatus.Failed,
                    DirectoryPath = directory,
                    FullPath = reportDetails.Directory
                };
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this);
                return null;
            }
        }

        /// <summary>
        /// Uses SingleOrDefault, so more than one UpdateAvailable callback in a heartbeat throws,
        /// and the catch reports code 347 with no update brief. With exactly one callback, the
        /// user's two global update preferences are read from the agent. If either read is not OK,
        /// the update is not shown at all.
        /// </summary>
        private UpdateAvailableCallbackResult GetUpdateAvailableCallbackResult(Dictionary<string, CallbackArgument> callbacks, IAgentService agentService)
        {
            try
            {
                var updateCallbackResult = new UpdateAvailableCallbackResult() { CheckForUpdatesBrief = null, SimpleResponse = MapEmptySuccess() };
                var updateCallbackPair = callbacks.SingleOrDefault(x => x.Value.CallbackType == CallbackArgumentType.UpdateAvailable);
                if (updateCallbackPair.Equals(default(KeyValuePair<string, CallbackArgument>)))
                {
                    return updateCallbackResult;
                }

                var updateDetails = updateCallbackPair.Value.Argument as CheckForUpdateDetails;
                if (updateDetails == null)
                {
                    Tracer.Info("A new update is available but it's arguments casted as null", this);
                    return updateCallbackResult;
                }
                ServiceReturn userSelection = new ServiceReturn();
                bool checkForFuture = false;
                bool waitSevenDays = false;
                var selectionCheckResult = agentService.ConfigGetGlobalState(Global.ProductUpdate_CheckForFuture, out checkForFuture);
                userSelection = agentService.ConfigGetGlobalState(Global.ProductUpdate_WaitSevenDays, out waitSevenDays);

                if (selectionCheckResult.ReturnResult != ServiceReturnResult.OK || userSelection.ReturnResult != ServiceReturnResult.OK)
                {
                    Tracer.Info("A new update is available but user selection retrieval failed", this);
                    return updateCallbackResult;
                }

                // RequiresUpdate is always true here. The current version comes from the session;
                // the candidate version, link, description and manual-check flag come from the
                // callback; the two preferences read above are attached.
                var checkForUpdatesBrief = new CheckForUpdatesBrief()
                {
                    CurrentVersion = sessionProvider.ProductVersion,
                    VersionCandidate = updateDetails.LatestProductVersion,
                    RequiresUpdate = true,
                    DownloadLink = updateDetails.DownloadURL,
                    Description = updateDetails.Description,
                    ManualCheck = updateDetails.ManualCheck,
                    UpdateGlobals = new UpdateGlobalsBrief()
                    {
                        CheckForFuture = checkForFuture,
                        WaitSevenDays = waitSevenDays
                    }
                };
                Tracer.Info("A new update is available and the object was populated successfully", this);
                return new UpdateAvailableCallbackResult() { CheckForUpdatesBrief = checkForUpdatesBrief, SimpleResponse = MapEmptySuccess() };
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this);
                return new UpdateAvailableCallbackResult() { CheckForUpdatesBrief = null, SimpleResponse = MapBaseFail("ALTERR_USERINTERFACESERVICE_347", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error) };
            }
        }

        /// <summary>
        /// Parses through the callback dictionary and filters out callbacks of SmaCallbackResultCallback type and extracts the current data for the result (if it exists)
        /// </summary>
        /// <param name="callbacks">Callback dictionary from the heartbeat/route call</param>
        /// <returns>SmaStatusCallbackResult containing the current data status</returns>
        private SmaStatusCallbackResult GetSmaStatusCallbackResult(Dictionary<string, CallbackArgument> callbacks)
        {
            // SingleOrDefault means two SmaStatusCallback entries throw, and the section fails
            // with code 472. A missing callback, or an argument that is not a list of
            // SmaStatusDetails, gives a successful section with null details. Otherwise each
            // detail is copied field by field into a brief.
            try
            {
                var smaStatusCallbackResult = new SmaStatusCallbackResult() { SmaStatusDetails = null, SimpleResponse = MapEmptySuccess() };
                var smaCallbackPair = callbacks.SingleOrDefault(x => x.Value.CallbackType == CallbackArgumentType.SmaStatusCallback);
                if (smaCallbackPair.Equals(default(KeyValuePair<string, CallbackArgument>)))
                {
                    return smaStatusCallbackResult;
                }

                var smaDetails = smaCallbackPair.Value.Argument as List<Contracts.Data.Licensing.SmaStatusDetails>;
                if (smaDetails == null)
                {
                    Tracer.Info("An sma check was performed succesfully but returned null as a result", this);
                    return smaStatusCallbackResult;
                }
                var smaStatusBrief = new List<SmaStatusBrief>();
                foreach (var details in smaDetails)
                {
                    smaStatusBrief.Add(new SmaStatusBrief()
                    {
                        HostId = details.HostId,
                        LicenseId = details.LicenseId,
                        Active = details.Active,
                        DaysLeft = details.DaysLeft,
                        RenewalUrl = details.RenewalUrl
                    }) ;
                }
                return new SmaStatusCallbackResult()
                {
                    SmaStatusDetails = smaStatusBrief,
                    SimpleResponse = MapEmptySuccess()
                };
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this);
                return new SmaStatusCallbackResult()
                {
                    SmaStatusDetails = null,
                    SimpleResponse = MapBaseFail("ALTERR_USERINTERFACESERVICE_472", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error)
                };
            }
        }

        /// <summary>
        /// Collects one (host address, activity) pair per progress entry of every
        /// AgentInstallProgressChangedCallback. It then adds the generic configuring text for hosts
        /// the session marks as installing that had no progress entry. Example: progress for A and
        /// InstallingList {A: true, B: true, C: false} give A with its activity and B with the
        /// configuring text; C is left out.
        /// </summary>
        private AgentInstallerProgressCallbacksResult GetAgentInstallerProgressCallbacks(Dictionary<string, CallbackArgument> callbacks)
        {
            try
            {
                var progress = new List<KeyValuePair<string, string>>();
                foreach (var pair in callbacks)
                {
                    if (pair.Value.CallbackType == CallbackArgumentType.AgentInstallProgressChangedCallback)
                    {
                        foreach (var callback in (List<InstallProgressSerializable>)pair.Value.Argument)
                        {
                            progress.Add(new KeyValuePair<string, string>(callback.HostAddress, callback.Activity));
                        }
                    }
                }
                foreach (var installing in sessionProvider.InstallingList)
                {
                    if (installing.Value && progress.All(x => x.Key != installing.Key))
                    {
                        progress.Add(new KeyValuePair<string, string>(installing.Key, UiStrings.str_Configuring_Host));
                    }
                }
                return new AgentInstallerProgressCallbacksResult() { SimpleResponse = MapEmptySuccess(), InstallerProgress = progress };
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this);
                return new AgentInstallerProgressCallbacksResult() { SimpleResponse = MapBaseFail("ALTERR_USERINTERFACESERVICE_013", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error), InstallerProgress = null };
            }
        }


        /// <summary>
        /// Maps each InstallCompletedSerializable of every AgentInstalledCallback to an outcome.
        /// When an error is present, the mapped notification becomes Error and its first item
        /// supplies Details and Solution. Without an error, both come from a newly created item and
        /// Error is a newly created brief, not null. Each completed host is then reported to
        /// HostIssue as no longer installing.
        /// </summary>
        private AgentInstallerCompletedCallbacksResult GetAgentInstallerCompleteCallbacks(Dictionary<string, CallbackArgument> callbacks)
        {
            try
            {
                var outcome = new List<InstallerOutcomeBrief>();
                foreach (var pair in callbacks)
                {
                    if (pair.Value.CallbackType == CallbackArgumentType.AgentInstalledCallback)
                    {
                        foreach (var callback in (List<InstallCompletedSerializable>)pair.Value.Argument)
                        {
                            var errorNotificationItemBrief = new ErrorNotificationItemBrief();
                            var errorNotificationBrief = new ErrorNotificationBrief();
                            if (callback.Error != null)
                            {
                                errorNotificationBrief = ErrorNotificationMapper.Map(callback.Error, Utilities.ProductName);
                                if (errorNotificationBrief.ErrorNotificationItems.Any())
                                {
                                    errorNotificationItemBrief = errorNotificationBrief.ErrorNotificationItems.First();
                                }
                            }

                            outcome.Add(new InstallerOutcomeBrief()
                            {
                                HostAddress = callback.HostAddress,
                                Success = callback.Outcome,
                                Details = errorNotificationItemBrief.ErrorText,
                                Solution = errorNotificationItemBrief.SolutionText,
                                Error = errorNotificationBrief
                            });
                            // note that if it is, at any point on heartbeat ping, it will always be set to true
                            HostIssue.InstallingInProgress(new List<string>() {callback.HostAddress}, false);
                        }
                    }
                }

                return new AgentInstallerCompletedCallbacksResult() { SimpleResponse = MapEmptySuccess(), InstallerOutcome = outcome };
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this);
                return new AgentInstallerCompletedCallbacksResult() { SimpleResponse = MapBaseFail("ALTERR_USERINTERFACESERVICE_014", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error), InstallerOutcome = null };
            }
        }

        /// <summary>
        /// Same mapping as GetAgentInstallerCompleteCallbacks, for VssAgentInstalledCallback
        /// entries keyed by host id and virtual machine system id. Details falls back to the
        /// generic push-failed text whenever the mapped error text is null or empty, a check that
        /// looks only at ErrorText, not Success. Installing state in HostIssue is not touched here.
        /// </summary>
        private VssAgentInstallerCompletedCallbacksResult GetVssAgentInstallerCompleteCallbacks(Dictionary<string, CallbackArgument> callbacks)
        {
            try
            {
                var outcome = new List<VssAgentInstallerOutcomeBrief>();
                foreach (var pair in callbacks)
                {
                    if (pair.Value.CallbackType == CallbackArgumentType.VssAgentInstalledCallback)
                    {
                        foreach (var callback in (List<VssAgentInstallCompletedSerializable>)pair.Value.Argument)
                        {
                            var errorNotificationItemBrief = new ErrorNotificationItemBrief();
                            var errorNotificationBrief = new ErrorNotificationBrief();
                            if (callback.Error != null)
                            {
                                errorNotificationBrief = ErrorNotificationMapper.Map(callback.Error, Utilities.ProductName);
                                if (errorNotificationBrief.ErrorNotificationItems.Any())
                                {
                                    errorNotificationItemBrief = errorNotificationBrief.ErrorNotificationItems.First();
                                }
                            }

                            outcome.Add(new VssAgentInstallerOutcomeBrief()
                            {
                                HostId = callback.HostId,
                                VirtualMachineSystemId = callback.VirtualMachineSystemId,
                                Success = callback.Outcome,
                                Details = string.IsNullOrEmpty(errorNotificationItemBrief.ErrorText)?UiStrings.str_Failed_to_Push_Guest_Agent:errorNotificationItemBrief.ErrorText,
                                Solution = errorNotificationItemBrief.SolutionText,
                                Error = errorNotificationBrief
                            });
                        }
                    }
                }
                return new VssAgentInstallerCompletedCallbacksResult() { SimpleResponse = MapEmptySuccess(), InstallerOutcome = outcome };

            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this);
                return new VssAgentInstallerCompletedCallbacksResult() { SimpleResponse = MapBaseFail("ALTERR_USERINTERFACESERVICE_404", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error), InstallerOutcome = null };
            }
        }

        /// <summary>
        /// Keeps ResetParameters items whose reason is not ResetBackupReason.None, whose
        /// ResetLocationBase is set, and which the mapper turns into a non-null brief. On an
        /// exception the section fails with code 015 but still carries an empty list rather than
        /// null.
        /// </summary>
        private StartFromScratchCallbacksResult GetStartFromScratchCallbacks(Dictionary<string, CallbackArgument> callbacks)
        {
            try
            {
                var outcome = new List<ResetParametersUiBrief>();
                foreach (var pair in callbacks)
                {
                    if (pair.Value.CallbackType == CallbackArgumentType.ResetParameters)
                    {
                        foreach (var item in (List<ResetParametersBrief>)pair.Value.Argument)
                        {
                            if (item.ResetBackupReason != (int)Store.Contracts.ResetBackupReason.None && item.ResetLocationBase != null)
                            {
                                var result = ResetParametersMapper.Map(item);
                                if (result != null)
                                {
                                    outcome.Add(result);
                                }
                            }
                        }
                    }
                }
                return new StartFromScratchCallbacksResult()
                {
                    SimpleResponse = MapEmptySuccess(),
                    ResetParametersList = outcome
                };
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this);
                return new StartFromScratchCallbacksResult() { SimpleResponse = MapBaseFail("ALTERR_USERINTERFACESERVICE_015", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error), ResetParametersList = new List<ResetParametersUiBrief>() };
            }
        }

        /// <summary>
        /// Uses the first MspAgentConflict callback enumerated and stops there. With no such
        /// callback, or on an exception, the section is null rather than an empty success, so the
        /// heartbeat field is null.
        /// </summary>
        private MspAgentConflictCallbackResult GetMspAgentConflictCallbacks(Dictionary<string, CallbackArgument> callbacks)
        {
            try
            {
                MspAgentConflictCallbackResult callbackBrief = null;
                foreach (var pair in callbacks)
                {
                    if (pair.Value.CallbackType == CallbackArgumentType.MspAgentConflict)
                    {
                        var serializable = (MspAgentConflict)pair.Value.Argument;
                        callbackBrief = new MspAgentConflictCallbackResult() { SimpleResponse = MapEmptySuccess(), Conflict = serializable.InfrastructureConflict};
                        break;
                    }
                }
                return callbackBrief;
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this);
                return null;
            }
        }

        /// <summary>
        /// Maps every entry of all ReplicationBootStatus callbacks into the result's list, passing
        /// the product name to the mapper. An exception returns null for the whole section.
        /// </summary>
        private ReplicationBootStatusCallbackResult GetReplicationBootStatus(Dictionary<string, CallbackArgument> callbacks)
        {
            try
            {
                var callbackResult = new ReplicationBootStatusCallbackResult();
                foreach (var pair in callbacks)
                {
                    if (pair.Value.CallbackType == CallbackArgumentType.ReplicationBootStatus)
                    {
                        foreach (var item in (List<ReplicationBootStatus>)pair.Value.Argument)
                        {
                            callbackResult.ReplicationBootStatus.Add(
                                ReplicationMapper.ToReplicationBootStatusBrief(item, Utilities.ProductName)
                            );
                        }
                    }
                }
                return callbackResult;

            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this);
                return null;
            }
        }

        /// <summary>
        /// Polls the agent for file-level restore extraction only while the session says an
        /// extraction is running; otherwise it returns success with no heartbeat data. Each poll
        /// turns the result lines the agent returns into file briefs. The session keeps success and
        /// failure totals across heartbeats until the end marker arrives.
        /// </summary>
        private FileLevelRestoreHeartbeatResult GetFileLevelRestoreProgress(IAgentService agentService)
        {
            try
            {
                if (!sessionProvider.FileLevelRestoreExtracting)
                {
                    return new FileLevelRestoreHeartbeatResult() { SimpleResponse = MapEmptySuccess(), HeartbeatResult = null };
                }

                //Get current extraction status
                FileLevelRestoreResult extractionResult = null;
                ServiceReturn getExtractionResultReturn = null;

                // The host id and virtual disk id come from the session, stored when extraction
                // started. An empty string is passed as the first argument, as in the other agent
                // calls here.
                getExtractionResultReturn = agentService.ItemLevelRestoreGetResults(string.Empty, sessionProvider.FlrConnectedToHostId, sessionProvider.FileLevelRestoreExtractRulesetBrief.VirtualDiskId, out extractionResult);

                if (extractionResult.ErrorMessage != null)
                {
                    return new FileLevelRestoreHeartbeatResult() { SimpleResponse = MapBaseFail("ALTERR_USERINTERFACESERVICE_016", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error), HeartbeatResult = null };
                }

                if (getExtractionResultReturn.ReturnResult != ServiceReturnResult.OK)
                {
                    return new FileLevelRestoreHeartbeatResult() { SimpleResponse = MapBaseFail("ALTERR_USERINTERFACESERVICE_017", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error), HeartbeatResult = null };
                }

                // Completion is signalled by EndOfResult together with an empty batch.
                // EndOperation then asks the agent to end the operation (its HTTP result is
                // discarded), the counters are reset, and the extracting flag is cleared so later
                // heartbeats skip the query. A batch with EndOfResult that still holds lines is
                // processed normally, and completion is seen on the next poll.
                if (extractionResult.EndOfResult && extractionResult.Result.Length == 0)
                {
                    EndOperation(sessionProvider.FileLevelRestoreExtractRulesetBrief.VirtualDiskId);
                    sessionProvider.FileLevelRestoreSuccessfulFiles = 0;
                    sessionProvider.FileLevelRestoreFailedFiles = 0;

                    sessionProvider.FileLevelRestoreExtracting = false;
                    return new FileLevelRestoreHeartbeatResult() { SimpleResponse = MapEmptySuccess(), HeartbeatResult = new FileLevelRestoreHeartbeatBrief() { Completed = true } };
                }
                // Overall percentage for this batch, truncated to an int and applied to every file
                // brief. Example: CurrentProgress 37 of MaxProgress 50 gives 37 / 50 × 100 = 74.
                var overallPercentProgress = (int)((double)extractionResult.CurrentProgress / extractionResult.MaxProgress * 100.0);

                var processedFileList = new List<ProcessedFileBrief>();
                foreach (var resultLine in extractionResult.Result)
                {
                    // Each line is a path, or a path and message separated by '|'; only the first
                    // two parts are used. Status is 0 for a line without a message, 1 for the
                    // message SkippedFileException, and 2 for any other message. Example:
                    // "C:\a.txt|SkippedFileException" becomes path C:\a.txt with status 1.
                    var result = string.Copy(resultLine);
                    var errorMessage = string.Empty;
                    if (result.Contains('|'))
                    {
                        var messageArray = result.Split('|');
                        result = messageArray[0];
                        errorMessage = messageArray[1];
                    }

                    if (errorMessage == string.Empty)
                    {
                        processedFileList.Add(new ProcessedFileBrief() { FilePath = result, Progress = overallPercentProgress, Status = 0 });
                    }
                    else if (errorMessage == "SkippedFileException")
                    {
                        processedFileList.Add(new ProcessedFileBrief() { FilePath = result, ErrorMessage = "You have chosen to skip this file", Progress = overallPercentProgress, Status = 1 });
                    }
                    else
                    {
                        processedFileList.Add(new ProcessedFileBrief() { FilePath = result, Progress = overallPercentProgress, ErrorMessage = errorMessage, Status = 2 });
                    }
                }
                // Only statuses 0 and 2 are counted, so skipped files add to neither total. The
                // totals live on the session and grow across heartbeats until completion or
                // EndOperation resets them.
                sessionProvider.FileLevelRestoreSuccessfulFiles += processedFileList.Count(x => x.Status.Equals(0));
                sessionProvider.FileLevelRestoreFailedFiles += processedFileList.Count(x => x.Status.Equals(2));
                return new FileLevelRestoreHeartbeatResult() { Progress = overallPercentProgress, SimpleResponse = MapEmptySuccess(), HeartbeatResult = new FileLevelRestoreHeartbeatBrief() { Completed = false, FileBriefList = processedFileList, SuccessfulFiles = sessionProvider.FileLevelRestoreSuccessfulFiles, FailedFiles = sessionProvider.FileLevelRestoreFailedFiles } };
            }

            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this);
                // An exception also clears the extracting flag, so the failed extraction is not
                // polled again.
                sessionProvider.FileLevelRestoreExtracting = false;
                return new FileLevelRestoreHeartbeatResult() { SimpleResponse = MapBaseFail("ALTERR_USERINTERFACESERVICE_018", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error), HeartbeatResult = null };
            }
        }

        [JsonWebToken(true)]
        [HttpGet]
        [Route("EndOperation")]
        public IHttpActionResult EndOperation([FromUri] string virtualDiskId)
        {
            // Clears the extracting flag before calling the agent, so heartbeats stop polling even
            // if the agent call fails or throws. The counters are reset only when the agent
            // returns OK, and the success payload is the agent's boolean as text.
            // GetFileLevelRestoreProgress also calls this method directly and ignores its result.
            try
            {
                sessionProvider.FileLevelRestoreExtracting = false;
                bool result = false;
                var ret = agentService.ItemLevelRestoreEndOperation(string.Empty, sessionProvider.FlrConnectedToHostId, virtualDiskId, out result);
                if (ret.ReturnResult != ServiceReturnResult.OK)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_231", ret.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }
                sessionProvider.FileLevelRestoreSuccessfulFiles = 0;
                sessionProvider.FileLevelRestoreFailedFiles = 0;
                return MapSuccess(result.ToString());
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this);
                return MapFail("ALTERR_USERINTERFACESERVICE_232", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }


        /// <summary>
        /// Same polling pattern for exchange item extraction, identified by the session's exchange
        /// session token. When the agent reports that extraction is no longer running, the flag is
        /// cleared but this last progress is still returned, so the client sees the final state. A
        /// non-OK return leaves the flag set, so the next heartbeat asks again; an exception clears
        /// it.
        /// </summary>
        private ExchangeLevelRestoreHeartbeatResult GetExchangeLevelRestoreProgress(IAgentService agentService)
        {
            try
            {
                if (!sessionProvider.ExchangeLevelRestoreExtracting)
                {
                    return new ExchangeLevelRestoreHeartbeatResult() { SimpleResponse = MapEmptySuccess(), ExchangeExtractionProgress = null };
                }

                //Get current extraction status
                ExchangeExtractionProgress extractionResult = null;
                ServiceReturn getExtractionResultReturn = null;

                getExtractionResultReturn = agentService.ExchangeItemLevelRestoreGetExtractionProgress(string.Empty, sessionProvider.FlrConnectedToHostId, out extractionResult, sessionProvider.ExchangeSessionToken);

                if (getExtractionResultReturn.ReturnResult != ServiceReturnResult.OK)
                {
                    return new ExchangeLevelRestoreHeartbeatResult() { ExchangeExtractionProgress = null, SimpleResponse = MapBaseFail("ALTERR_USERINTERFACESERVICE_019", getExtractionResultReturn.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error) };
                }

                if (!extractionResult.Running)
                {
                    sessionProvider.ExchangeLevelRestoreExtracting = false;
                }
                return new ExchangeLevelRestoreHeartbeatResult() { ExchangeExtractionProgress = extractionResult.Map(false), SimpleResponse = MapEmptySuccess() };
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this);
                sessionProvider.ExchangeLevelRestoreExtracting = false;
                return new ExchangeLevelRestoreHeartbeatResult() { ExchangeExtractionProgress = null, SimpleResponse = MapBaseFail("ALTERR_USERINTERFACESERVICE_020", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error) };
            }
        }

        /// <summary>
        /// Lists the agent's current operations, except those already Processed, as job briefs. On
        /// a non-OK return the section keeps an empty job list but carries code 021 and traces the
        /// agent's message. On an exception Jobs is null with code 022, which also stops
        /// GetHeartbeat from appending completed jobs.
        /// </summary>
        private ActivityStreamResult GetActivityStream(IAgentService agentService)
        {
            try
            {
                var jobs = new List<JobBrief>();
                var activityStreamResult = agentService.GetActivity();
                ActivityStreamResult result;
                if (activityStreamResult.ReturnResult == ServiceReturnResult.OK)
                {
                    var progressJobs = activityStreamResult.ReturnData;
                    jobs.AddRange((progressJobs.Where(progress => progress.Status != Contracts.Data.Controllers.OperationControllerStatus.Processed))
                                     .Select(progress => JobMapper.MapProgress(progress)));
                }

                result = new ActivityStreamResult() { Jobs = jobs, SimpleResponse = MapEmptySuccess() };
                if (activityStreamResult.ReturnResult == ServiceReturnResult.OK)
                {
                    return result;
                }
                result.SimpleResponse = MapBaseFail("ALTERR_USERINTERFACESERVICE_021", activityStreamResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                Tracer.Info(string.Empty, activityStreamResult.ReturnMessage, this);
                return result;
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this);
                return new ActivityStreamResult() { SimpleResponse = MapBaseFail("ALTERR_USERINTERFACESERVICE_022", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error), Jobs = null };
            }
        }

        /// <summary>
        /// Passes the agent's at-risk list through unchanged; an exception gives code 022 and a
        /// null list.
        /// </summary>
        private ImmutableBackupLocationsAtRiskResult GetImmutableBackupLocationsAtRisk(IAgentService agentService)
        {
            try
            {
                var immutableBackupLocationsAtRisk =agentService.GetImmutableBackupLocationsAtRisk();

                return new ImmutableBackupLocationsAtRiskResult()
                {
                    BackupLocationsAtRisk = immutableBackupLocationsAtRisk,
                    SimpleResponse = MapEmptySuccess()
                };
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this);
                return new ImmutableBackupLocationsAtRiskResult() { SimpleResponse = MapBaseFail("ALTERR_USERINTERFACESERVICE_022", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error), BackupLocationsAtRisk = null };
            }
        }

        /// <summary>
        /// Converts the agent's link status with MspMapper when the call returns OK. A non-OK
        /// return and an exception both give code 410 with a null status.
        /// </summary>
        private MspPortalLinkStatusResult GetMspPortalLinkStatusResult(IAgentService agentService)
        {
            try
            {
                MspStatus mspStatus = null;
                if (agentService.MspGetStatus(string.Empty, out mspStatus).ReturnResult == ServiceReturnResult.OK)
                {
                    var mspStatusBrief = MspMapper.Map(mspStatus);
                    return new MspPortalLinkStatusResult() { Status = mspStatusBrief, SimpleResponse = MapEmptySuccess() };
                }
                return new MspPortalLinkStatusResult()
                {
                    Status = null,
                    SimpleResponse = MapBaseFail("ALTERR_USERINTERFACESERVICE_410", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error)
                };

            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this);
                return new MspPortalLinkStatusResult() { SimpleResponse = MapBaseFail("ALTERR_USERINTERFACESERVICE_410", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error), Status = null };
            }
        }
        #endregion

        #region Control
        /// <summary>
        /// Attempts to connect the UI to back to an existing agent
        /// </summary>
        /// <param name="connection"></param>
        /// <returns></returns>
        [Route("AttemptConnect")]
        [HttpPost]
        public IHttpActionResult AttemptConnect([FromBody] ConnectionBrief connection)
        {
            var session = new ServiceSessionData();
            // There are two ways in. With RememberSettings, the Password field is treated as an
            // existing session token and reused if it passes the checks below, with no new
            // registration. Otherwise the credentials are registered with the agent as a
            // management-console session. On OK, the new token is stored with the caller's IP
            // before the corruption and profile checks run.
            try
            {
                GetJWT();
                if (connection.RememberSettings)
                {
                    // The remembered path succeeds only when the Password is non-blank, passes
                    // VerifySessionToken for this request's IP, and belongs to the same user name,
                    // compared case-insensitively. If any check fails, the request falls through
                    // to a normal registration that uses the same Password value as the password.
                    if (!string.IsNullOrWhiteSpace(connection.Password) && sessionProvider.VerifySessionToken(connection.Password, GetIp(), true) && sessionProvider.GetSessionToken(connection.Password).Username.Equals(connection.Username, StringComparison.OrdinalIgnoreCase))
                    {
                        agentService.UpdateConsoleConnectionStatus(true);
                        return MapSuccess(string.Empty, connection.Password, true);
                    }
                }
                session = new ServiceSessionData();

                string connectedTo;
                string errorHost;
                string errorMessage;
                // The password is passed as the remembered value only when RememberMe is set;
                // otherwise null is passed in its place.
                var returnValue = agentService.RegisterConnection(connection.Domain, connection.Username, connection.Password, "9.0.0.0", connection.RememberMe ? connection.Password : null, ServiceSessionType.ManagementConsole, connection.RememberMe, out session, out connectedTo, out errorHost, out errorMessage);
                if (returnValue.ReturnResult == ServiceReturnResult.OK)
                {

                    connection.ProductVersion = sessionProvider.ProductVersion;
                    connection.SessionToken = session.SessionToken;



                    session.IpAddress = GetIp();
                    sessionProvider.AddSessionToken(session);


                    //data verification
                    try
                    {
                        // The corruption and profile-migration checks sit in their own try, so a
                        // failure in either is traced and the connection still succeeds. The
                        // corruption result is stored only when no migration block occurs.
                        // GetVerificationCorruptionCallbacks then reports it once on a later
                        // heartbeat.
                        var dataCorruptionDetected = false;
                        ServiceReturn<ProfileMigrationSupport> v8ConfiguredHyperVSupportState = null;
                        var isRemoteSession = connection.Type == (int) Contracts.Dto.ConnectionType.Remote;
                        agentService.CheckIfCorruptionDetected(session.SessionToken, out dataCorruptionDetected);

                        //detect profile per connect on remote sessions only
                        try
                        {
                            if (isRemoteSession)
                            {
                                v8ConfiguredHyperVSupportState = agentService.GetV8ProfileMigrationStatus();
                            }
                        }
                        catch (Exception detectionException)
                        {
                            Tracer.Info("Error occurred while detecting V8 profile folder", detectionException);
                        }


                        // A remote connection is refused when the agent reports a supported V8
                        // profile that has not yet been migrated. Local connections skip this
                        // check, because the migration status is never fetched for them.
                        if (isRemoteSession && v8ConfiguredHyperVSupportState != null && v8ConfiguredHyperVSupportState.ReturnResult == ServiceReturnResult.OK)
                        {
                            var profileMigrationState = v8ConfiguredHyperVSupportState.ReturnData;
                            if (profileMigrationState != null && profileMigrationState.IsV8ProfileSupported && !profileMigrationState.ProfileAlreadyMigrated)
                            {
                                //Do not allow Remote connection if profile is not migrated.
                                Tracer.Info("Remote profile needs to be migrated, failing connect to remote", this);
                                return MapFail("ALTERR_USERINTERFACESERVICE_PROFILE_MIGRATION_REQUIRED", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                            }
                        }

                        sessionProvider.DataCorruptionDetected = dataCorruptionDetected;

                    }
                    catch (Exception ex)
                    {
                        Tracer.Info("Error whilst checking for backup corruption.", ex, this);
                    }
                    return MapSuccess(string.Empty, session.SessionToken, connection.RememberMe);
                }
                // Failed authentication is thrown rather than mapped here, so the catch below can
                // choose a message by connection type: code 514 for remote connections and 304
                // otherwise.
                if (returnValue.ReturnResult == ServiceReturnResult.FailedAuthentication)
                {
                    throw new AuthenticationException("ALTERR_USERINTERFACESERVICE_023");
                }
                var failureResult = MapBaseFail("ALTERR_USERINTERFACESERVICE_023", returnValue.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                if (!string.IsNullOrEmpty(connectedTo))
                {
                    failureResult.ErrorMessage += " (" + ((connectedTo.ToLower().Trim() == "localhost" || connectedTo.ToLower().Trim() == "127.0.0.1") ? UiStrings.str_Console_connected_locally : connectedTo) + ")";
                }

                // The failing host is appended only for IncompatibleVersion results.
                if (returnValue.ReturnResult == ServiceReturnResult.IncompatibleVersion && !string.IsNullOrEmpty(errorHost))
                {
                    failureResult.ErrorMessage += " (" + errorHost + ")";
                }

                Tracer.Info(string.Empty, failureResult.ErrorMessage, this);
                // The failure object is returned through Ok, so the HTTP status is success and the
                // client reads the error from the body.
                return Ok(failureResult);
            }
            catch (AuthenticationException e)
            {
                Tracer.Info(string.Empty, e, this);
                return MapFail(connection.Type == (int)Contracts.Dto.ConnectionType.Remote ? "ALTERR_USERINTERFACESERVICE_514" : "ALTERR_USERINTERFACESERVICE_304", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this);
                return MapFail("ALTERR_USERINTERFACESERVICE_025", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Removes any existing remembered connections
        /// </summary>
        /// <param name="toggle">Option to simply call this function</param>
        /// <returns></returns>        
        [JsonWebToken(true)]              
        [Route("ForgetConnection/{toggle}")]
        [HttpGet]
        public IHttpActionResult ForgetConnection(bool toggle)
        {
            // Removes the caller's session token when one is present, tells the agent the console
            // is disconnected, and expires the session. If any step throws, the error is traced
            // and the method still replies with success true.
            try
            {
                //Clear any Remember Me cookies:
                var currentSessionToken = GetJWT();
                if (!string.IsNullOrEmpty(currentSessionToken))
                {
                    sessionProvider.RemoveSessionToken(currentSessionToken);
                }

                agentService.UpdateConsoleConnectionStatus(false);
                return ExpireSession();
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this);
            }
            return MapSuccess(true.ToString());
        }

        /// <summary>
        /// Called by the agent to remove "Remember Me?" and allow new logins immediately.
        /// </summary>
        /// <param name="removePersistentConnections"></param>
        /// <returns></returns>
        [Route("ChangeConnection/{removePersistentConnections}")]
        [HttpGet]
        public IHttpActionResult ChangeConnection(bool removePersistentConnections = false)
        {
            // Same steps as ForgetConnection, but an exception is reported as failure code 028
            // instead of success.
            try
            {
                //Clear any Remember Me cookies:
                var currentSessionToken = GetJWT();
                if (!string.IsNullOrEmpty(currentSessionToken))
                {
                    sessionProvider.RemoveSessionToken(currentSessionToken);
                }

                agentService.UpdateConsoleConnectionStatus(false);
                return ExpireSession();
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this);
                return MapFail("ALTERR_USERINTERFACESERVICE_028", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Gets the language culture of the user interface
        /// </summary>
        /// <returns></returns>
        [Route("GetLanguage")]
        [HttpGet]
        public IHttpActionResult GetLanguage()
        {
            string languageCode;
            // Falls back to "en" when no language is set or when reading it throws.
            try
            {
                languageCode = sessionProvider.Language == null ? "en" : sessionProvider.Language.Code;
            }
            catch
            {
                languageCode = "en";
            }
            return MapSuccess(languageCode);
        }
        /// <summary>
        /// Gets the name of the server.
        /// </summary>
        /// <returns></returns>
        [Route("GetConnectionInfo")]
        [HttpGet]
        public IHttpActionResult GetConnectionInfo()
        {
            // Machine name and product version are joined by a fixed separator string into one
            // payload.
            return MapSuccess(Environment.MachineName + "[¦]" + sessionProvider.ProductVersion);
        }

        [Route("GetPathToLogs")]
        [HttpGet]
        public IHttpActionResult GetPathToLogs()
        {
            string contents;
            // Returns the log folder's parent from the profile provider, or a fixed built-in path
            // if the provider throws.
            try
            {
                contents = profileFolderProvider.LogFolderParent;
            }
            catch
            {
                contents = "C:\\ProgramData\\Vellarel\\VMBackup\\Logs";
            }
            return MapSuccess(contents);
        }
        #endregion

        #region Errors

        /// <summary>
        /// Raised when a background error-report transfer finishes; the constructor subscribes the
        /// session provider's ErrorReportTransferCompleted handler.
        /// </summary>
        private event EventHandler<TransferCompletedEventArgs> TransferCompletedHandler;


        /// <summary>
        /// Starts TransferErrorReport on a thread-pool thread through the delegate's BeginInvoke
        /// and returns at once; TransferErrorReportCallback completes the call. If starting fails,
        /// a failed local report is recorded on the session, and the next heartbeat's generation
        /// section reports that failure.
        /// </summary>
        private void TransferErrorReportAsync()
        {
            try
            {
                AsyncOperation asyncOp = AsyncOperationManager.CreateOperation(0);
                TransferErrorReportDelegate dlgt = TransferErrorReport;
                dlgt.BeginInvoke(asyncOp, TransferErrorReportCallback, dlgt);
            }
            catch (Exception e)
            {
                sessionProvider.LocalErrorReportReady = true;
                sessionProvider.LocalErrorReportPath = null;
                sessionProvider.LocalErrorReportResult = false;
                Tracer.Info(string.Empty, e, this);
            }
        }

        /// <summary>
        /// Downloads the agent's merged report in segments into a .partial file, then renames it to
        /// .zip and hands it to the UI report manager. The returned outcome is true only when every
        /// step succeeds. Abort is checked before the download and again before the move, so an
        /// abort during download leaves the downloaded file unmoved.
        /// </summary>
        private TransferCompletedSerializable TransferErrorReport(AsyncOperation async)
        {
            try
            {
                if (errorReport.IsAborted())
                {
                    Tracer.Info("Error Report Aborted - Cancelling UI Transfer.", this);
                    return new TransferCompletedSerializable(false, "");
                }

                if (!FolderOp.Exists(profileFolderProvider.ErrorReportFolderSegment))
                {
                    FolderOp.Create(profileFolderProvider.ErrorReportFolderSegment);
                }
                if (!FolderOp.Exists(profileFolderProvider.ErrorReportFolderMerged))
                {
                    FolderOp.Create(profileFolderProvider.ErrorReportFolderMerged);
                }

                // Both names come from the file name of the agent report's Directory without its
                // extension. Example: a Directory ending in Report_7.zip gives Report_7.partial in
                // the segment folder and Report_7.zip in the merged folder.
                var segmentLocation = Path.Combine(profileFolderProvider.ErrorReportFolderSegment, Path.GetFileNameWithoutExtension(sessionProvider.AgentErrorReportDetails.Directory) + ".partial");
                var fileLocation = Path.Combine(profileFolderProvider.ErrorReportFolderMerged, Path.GetFileNameWithoutExtension(sessionProvider.AgentErrorReportDetails.Directory) + ".zip");

                Tracer.Info("Downloading Merged Report From Agent.", this);
                SegmentTransport segment = null;
                // FileMode.Create empties any partial file left from an earlier attempt with the
                // same name.
                using (var writer = new FileStream(segmentLocation, FileMode.Create))
                {
                    // Segments are read until the agent returns null, a non-OK result, or a status
                    // other than Incomplete; only Incomplete segments are written. The last
                    // segment read decides the outcome below.
                    var getNextSegmentReturn = agentService.GetNextErrorReportBytes(string.Empty, out segment);
                    while (segment != null && getNextSegmentReturn.ReturnResult == ServiceReturnResult.OK && segment.Status == ReportStatus.Incomplete)
                    {
                        writer.Write(segment.Bytes, 0, segment.Bytes.Length);
                        getNextSegmentReturn = agentService.GetNextErrorReportBytes(string.Empty, out segment);
                    }
                }
                // A null final segment counts as failure without deleting the .partial file. A
                // non-null segment with any status other than Complete deletes that file first.
                if (segment == null)
                {
                    return new TransferCompletedSerializable(false, "");
                }
                if (segment.Status != ReportStatus.Complete)
                {

                    if (FileOp.Exists(segmentLocation))
                    {
                        Tracer.Info("Deleting Partial Report.", this);
                        FileOp.SafeDelete(segmentLocation);
                    }

                    return new TransferCompletedSerializable(false, "");
                }
                Tracer.Info("Download Complete.", this);

                if (errorReport.IsAborted())
                {
                    Tracer.Info("Error Report Aborted - Cancelling UI Transfer.", this);
                    return new TransferCompletedSerializable(false, "");
                }
                // After the move, the UI manager is pointed at the .zip, generation is marked
                // finished and, when AndSubmit was set, the upload is started from the merged
                // file.
                FileOp.SafeMove(segmentLocation, fileLocation, false);
                errorReport.UpdateAgentReport(fileLocation);
                sessionProvider.ErrorReportGenerationInProgress = false;
                if (sessionProvider.AutomaticallySubmitErrorReport)
                {
                    UploadErrorReport(fileLocation);
                }
                return new TransferCompletedSerializable(true, fileLocation);
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this);
                return new TransferCompletedSerializable(false, "");
            }
        }


        /// <summary>
        /// Raises TransferCompletedHandler; the null-conditional call makes a raise with no
        /// subscriber a no-op.
        /// </summary>
        void OnTransferCompleted(TransferCompletedEventArgs e)
        {
            TransferCompletedHandler?.Invoke(this, e);
        }

        /// <summary>
        /// Delegate matching TransferErrorReport, so it can be started with BeginInvoke and
        /// finished with EndInvoke.
        /// </summary>
        private delegate TransferCompletedSerializable TransferErrorReportDelegate(AsyncOperation async);

        /// <summary>
        /// Runs on the background thread after TransferErrorReport returns. AsyncState holds the
        /// delegate passed to BeginInvoke, and its EndInvoke yields the method's result.
        /// TransferErrorReport catches its own exceptions, so a result with an outcome and path
        /// reaches the event.
        /// </summary>
        private void TransferErrorReportCallback(IAsyncResult ar)
        {
            var result = ((TransferErrorReportDelegate)ar.AsyncState).EndInvoke(ar);
            OnTransferCompleted(new TransferCompletedEventArgs(result.Outcome, result.Path));
        }

        /// <summary>
        /// Called by the UI to request a report for the Agent. This can then be retrieved using the GenerateErrorReportCallback method.
        /// </summary>
        /// <param name="errorReportRequestBrief"></param>
        /// <returns></returns>
        [JsonWebToken(true)]
        [HttpPost]
        [Route("InitiateErrorReportGeneration")]
        public IHttpActionResult InitiateErrorReportGeneration([FromBody] ErrorReportRequestBrief errorReportRequestBrief)
        {
            // Resets abort and local-report state, gathers platform and licence facts for the
            // report details, builds the settings from the request, and asks the agent to generate
            // the report. The licence, country and override lookups each have their own try, so a
            // failure there keeps its defaults and generation still proceeds. On OK the details
            // are kept for a later upload, and generation is marked in progress.
            try
            {
                errorReport.SetAborted(false);
                sessionProvider.LocalErrorReportReady = false;
                sessionProvider.LocalErrorReportPath = null;
                // Remembered for later: when the finished report arrives,
                // GetErrorReportGenerationCallbackResult or TransferErrorReport starts the upload
                // only if this is true.
                sessionProvider.AutomaticallySubmitErrorReport = errorReportRequestBrief.AndSubmit;
                string countryCode = string.Empty;
                string licenseKeySigned = string.Empty;
                string platform = string.Empty;
                bool licenseIssue = false;
                // Starts as the Trial name and is replaced only when at least one host's licence
                // details were read.
                var licenseEdition = Enum.GetName(typeof(LicenseKeyEdition), LicenseKeyEdition.Trial);
                try
                {
                    var hosts = new List<LicenseDetailsBrief>();
                    IEnumerable<HostBase> hostsProper;
                    using (var cfg = config.GetConfigUow(true))
                    {
                        hostsProper = cfg.Hosts.GetHostDetailsOnly(HostType.Unknown);
                    }

                    // Reuses hostsProper directly when it is already a list, so it is not
                    // enumerated more than once by the checks below.
                    var hostsList = hostsProper as IList<HostBase> ?? hostsProper.ToList();

                    var containsVmWare = hostsList.Any(x => x.HostType == HostType.VMware);
                    var containsHyperV = hostsList.Any(x => x.HostType == HostType.HyperV);
                    var containsProxmox = hostsList.Any(x => x.HostType == HostType.Proxmox);


                    // Platform is a single name when exactly one host type is present and Mixed
                    // when two or three are. With no HyperV, VMware or Proxmox host, it stays
                    // empty. Example: HyperV and Proxmox hosts give 1 + 0 + 1 = 2, so Mixed;
                    // VMware alone gives VmWare.
                    if ((containsHyperV) && !containsVmWare && !containsProxmox)
                    {
                        platform = "HyperV";
                    }

                    if (!containsHyperV && containsVmWare && !containsProxmox)
                    {
                        platform = "VmWare";
                    }

                    if (!containsHyperV && !containsVmWare && (containsProxmox))
                    {
                        platform = "Proxmox";
                    }

                    if (Convert.ToInt32(containsHyperV) + Convert.ToInt32(containsVmWare) + Convert.ToInt32(containsProxmox) >= 2)
                    {
                        platform = "Mixed";
                    }

                    // A host whose licence lookup is not OK, or returns no details, sets
                    // licenseIssue and is left out of hosts.
                    foreach (var hostBase in hostsList)
                    {//collect license details for each host
                        LicenseDetails licenseDetailsForHost;
                        CannotUseLicenseKeyReason reason;
                        if (agentService.GetLicenseDetailsForHost(hostBase.ID, true, out licenseDetailsForHost, out reason).ReturnResult == ServiceReturnResult.OK && licenseDetailsForHost != null)
                        {
                            hosts.Add(LicenseMapper.Map(licenseDetailsForHost, reason));
                        }//if any failed create an error file instead
                        else
                        {
                            licenseIssue = true;
                        }
                    }

                    //if all hosts are ok collect license info
                    if (hosts.Any())
                    {
                        // The edition name is taken from the host with the highest Edition value;
                        // for example, hosts with Edition 1 and 3 give the name of the one with 3.
                        // The signed keys of all hosts are joined with '|'. Without an earlier
                        // failure, licenseIssue becomes true if any host is unverified,
                        // disconnected, or has Edition 0 with no trial days left.
                        licenseEdition = hosts.OrderByDescending(x => x.Edition).First().EditionName;
                        licenseKeySigned = Base.Utilities.String.StringUtilities.Join("|",hosts.Select(x => x.SignedLicenseKey));
                        if (!licenseIssue)
                        {
                            licenseIssue = hosts.Any(x => (!x.Verified || x.Disconnected || (x.Edition == 0 && x.TrialDaysLeft <= 0)));
                        }
                    }

                }
                catch (Exception ex)
                {
                    Tracer.Info(string.Empty, ex, this);
                }

                try
                {
                    // Region comes from the current culture's LCID. A culture without a region
                    // makes RegionInfo throw, and the country code then stays empty.
                    countryCode = new RegionInfo(CultureInfo.CurrentCulture.LCID).TwoLetterISORegionName;
                }
                catch (Exception ex)
                {
                    Tracer.Info(string.Empty, ex, this);
                }

                var includeSystemInfo = errorReportRequestBrief.IncludeMsInfo;


                try
                {
                    // The presence of the OverrideErrorReport file turns system info off, whatever
                    // the request asked for.
                    if (FileOp.Exists(profileFolderProvider.OverrideErrorReport))
                    {
                        includeSystemInfo = false;
                    }

                }
                catch (Exception ex)
                {
                    Tracer.Info(string.Empty, ex, this);
                }

                // All four temp-folder switches follow the single IncludeTempFolders flag. The
                // package name is the trimmed e-mail address, so a null Email throws here and the
                // request fails with code 352.
                var settings = new ReportSettings()
                {
                    Excludes = null,
                    IncludeSystemInfo = includeSystemInfo,
                    IncludeTempAbs = errorReportRequestBrief.IncludeTempFolders,
                    IncludeTempFlr = errorReportRequestBrief.IncludeTempFolders,
                    IncludeTransferTemp = errorReportRequestBrief.IncludeTempFolders,
                    IncludeTroubleshooterScripts = errorReportRequestBrief.IncludeTroubleshooterScripts,
                    IncludeTemp = errorReportRequestBrief.IncludeTempFolders,
                    PackageFileName = errorReportRequestBrief.Email.Trim()
                };

                var details = new ReportUserDetails()
                {
                    Description = errorReportRequestBrief.Description,
                    Email = errorReportRequestBrief.Email,
                    FullName = errorReportRequestBrief.Name,
                    Phone = errorReportRequestBrief.Phone,
                    Ticket = errorReportRequestBrief.TicketNumber,
                    CountryCode = countryCode,
                    Platform = platform,
                    LicenseEdition = licenseEdition,
                    LicenseIssue = licenseIssue,
                    LicenseKeys = licenseKeySigned,
                    ProductVersion = sessionProvider.ProductVersion
                };

                // The details are kept only when the agent accepts the request; UploadErrorReport
                // later sends them. AbortErrorReportGeneration acts only while the in-progress
                // flag set here is true.
                ServiceReturn ret = agentService.GenerateErrorReport(string.Empty, null, settings, details);
                if (ret.ReturnResult == ServiceReturnResult.OK)
                {
                    sessionProvider.ErrorReportUserDetails = details;
                    sessionProvider.ErrorReportGenerationInProgress = true;
                }

                // On a non-OK return, the failure carries the resolved resource text for code 352
                // as its message; on success, the JSON literal true is sent.
                return ret.ReturnResult != ServiceReturnResult.OK ? MapFail("ALTERR_USERINTERFACESERVICE_352", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(UiExceptions.ResourceManager, "ALTERR_USERINTERFACESERVICE_352")) : MapSuccess(JsonConvert.SerializeObject(true));
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this);
                return MapFail("ALTERR_USERINTERFACESERVICE_352", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(UiExceptions.ResourceManager, "ALTERR_USERINTERFACESERVICE_352"));
            }
        }

        /// <summary>
        /// Called by the UI when the user chooses to submit the report on their end.
        /// </summary>
        /// <param name="pathToErrorReport"></param>
        /// <returns></returns>
        [JsonWebToken(true)]
        [HttpPost]
        [Route("UploadErrorReport")]
        public IHttpActionResult UploadErrorReport([FromBody] string pathToErrorReport)
        {
            try
            {
                // Clears the previous upload outcome first, so the heartbeat does not report it
                // for this upload. Success here means UploadErrorReportAsync returned true; the
                // outcome is later read from the session flags by
                // GetErrorReportUploadCallbackResult. The user details sent are those saved by the
                // last accepted InitiateErrorReportGeneration.
                sessionProvider.ErrorReportUploadReady = false;
                sessionProvider.ErrorReportUploadSuccess = false;
                return errorReportProvider.UploadErrorReportAsync(sessionProvider.ErrorReportUserDetails, pathToErrorReport) ? MapSuccess(JsonConvert.SerializeObject(true)) : MapFail("ALTERR_USERINTERFACESERVICE_353", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_353"));
            }
            catch (Exception e)
            {
                Tracer.Info(string.Empty, e, this);
                return MapFail("ALTERR_USERINTERFACESERVICE_353", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_353"));
            }
        }

        /// <summary>
        /// Called by the UI to abort an error report upload in progress.
        /// </summary>
        /// <returns></returns>
        [JsonWebToken(true)]
        [HttpGet]
        [Route("AbortErrorReportUpload")]
        public IHttpActionResult AbortErrorReportUpload()
        {
            try
            {
                // Resets every upload and local-report field on the session before asking the
                // provider to abort, so the heartbeat stops showing progress even if the abort
                // call throws. The reply is success true in every case.
                sessionProvider.ErrorReportUploadInProgress = false;
                sessionProvider.ErrorReportUploadProgress = new KeyValuePair<int, string>(0, string.Empty);
                sessionProvider.ErrorReportUploadReady = false;
                sessionProvider.ErrorReportUploadSuccess = false;
                sessionProvider.LocalErrorReportPath = null;
                sessionProvider.LocalErrorReportReady = false;
                sessionProvider.LocalErrorReportResult = false;
                errorReportProvider.AbortErrorReportUpload();
            }
            catch (Exception e)
            {
                Tracer.Info("Failed to abort error report upload.", e);
            }
            return MapSuccess(JsonConvert.SerializeObject(true));
        }

        /// <summary>
        /// Called if the user changes their page while report is generating.
        /// </summary>
        /// <returns></returns>
        [JsonWebToken(true)]
        [HttpGet]
        [Route("AbortErrorReportGeneration")]
        public IHttpActionResult AbortErrorReportGeneration()
        {
            // There is nothing to abort when no generation is in progress. Otherwise the agent is
            // asked to abort, and the UI manager's abort flag is set; TransferErrorReport checks
            // that flag before and after downloading. The in-progress flag is cleared even when
            // the abort calls throw.
            if (!sessionProvider.ErrorReportGenerationInProgress)
            {
                return MapSuccess(JsonConvert.SerializeObject(true));
            }
            try
            {
                agentService.AbortErrorReport(string.Empty);
                errorReport.SetAborted(true);
            }
            catch (Exception e)
            {
                Tracer.Info("Failed to abort error report generation.", e);

            }
            sessionProvider.ErrorReportGenerationInProgress = false;
            return MapSuccess(JsonConvert.SerializeObject(true));
        }

        #endregion

    }

}
