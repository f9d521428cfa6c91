/*
 * Reads and writes the diagnostics settings kept as global variables on the agent service, and
 * builds the heartbeat payload the UI polls. Each public method opens one proxy connection with
 * the session's connection details and token and makes its agent calls inside the callback.
 * Results are captured in outer variables and turned into a SimpleResponse only after the
 * connection call returns. The heartbeat polls the connection first and, only on success, gathers
 * activity, restore progress, discovery, update state and the pending callbacks, which several
 * helpers filter by callback type. Completed-job callbacks also update the shared session archive
 * list under a lock, while error-report upload state comes from session flags.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using Lannoto.Agent.Interface;
using Lannoto.Agent.Interface.Data;
using Lannoto.Agent.Proxy;
using Lannoto.Base.EventLog;
using Lannoto.Base.Utilities.Json;
using Lannoto.Base.Utilities.String;
using Lannoto.Contracts.Data.Callbacks;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.Batch;
using Lannoto.Contracts.Data.Jobs.File;
using Lannoto.Contracts.Data.Jobs.Hyper;
using Lannoto.Contracts.Data.Jobs.SqlMinJobs;
using Lannoto.Contracts.Data.Jobs.Vss;
using Lannoto.Contracts.Data.Logging;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers;
using Lannoto.Resources.Strings;
using Lannoto.UI.Service.Data;
using Lannoto.UI.Service.Helpers;
using Lannoto.UI.Service.Interface;
using Lannoto.UI.Service.Interface.Dto;
using Lannoto.UI.Service.Mappers;
using Dto;
using Newtonsoft.Json;

namespace Lannoto.UI.Service
{
    public partial class UserInterfaceService : IUserInterfaceService
    {
        /// <summary>
        /// Writes the email, gather-diagnostics, seen and send-auto-error-report globals in one
        /// connection and reports success or the first failing result under error code 408.
        /// </summary>
        public SimpleResponse SetDiagnosticsGlobals(DiagnosticGlobalsBrief diagnosticGlobalsBrief)
        {
            try
            {
                // The results are declared outside the callback so the lambda can assign them and
                // the checks after OpenConnection can read them; each starts as a fresh object so
                // none is null when read.
                AgentServiceReturn userEmailResult = new AgentServiceReturn();
                AgentServiceReturn diagnosticsSeenResult = new AgentServiceReturn();
                AgentServiceReturn gatherDiagnosticsResult = new AgentServiceReturn();
                AgentServiceReturn sendAutoErrorReportResult = new AgentServiceReturn();

                // The four writes run one after another in the same connection, and no result is
                // checked until all have been attempted, so one failed write does not skip the
                // later ones.
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    // Set the email
                    userEmailResult = serviceProxy.SetGlobalVariable(Session.Instance.SessionToken,
                        new GlobalVariableKeyValuePair(GlobalVariableKeys.LannotoEmail, diagnosticGlobalsBrief.EmailAddress));
                    
                    // Set whether or not we gather diagnostics automatically
                    gatherDiagnosticsResult = serviceProxy.SetGlobalVariable(Session.Instance.SessionToken,
                        new GlobalVariableKeyValuePair(GlobalVariableKeys.GatherDiagnostics, diagnosticGlobalsBrief.GatherDiagnostics.ToString()));
                    
                    // Set whether or not we have seen the diagnostics learn more box
                    diagnosticsSeenResult = serviceProxy.SetGlobalVariable(Session.Instance.SessionToken,
                        new GlobalVariableKeyValuePair(GlobalVariableKeys.DiagnosticsSeen, diagnosticGlobalsBrief.Seen.ToString()));

                    // Set whether or not we send an automatic error report
                    sendAutoErrorReportResult = serviceProxy.SetGlobalVariable(Session.Instance.SessionToken,
                        new GlobalVariableKeyValuePair(GlobalVariableKeys.SendAutoErrorReport, diagnosticGlobalsBrief.SendAutoErrorReport.ToString()));
                });

                // Only the email, gather and seen results decide success; the
                // send-auto-error-report result is consulted only after one of those three has
                // failed.
                if (userEmailResult.ReturnResult == AgentServiceReturnResult.Success
                    && gatherDiagnosticsResult.ReturnResult == AgentServiceReturnResult.Success
                    && diagnosticsSeenResult.ReturnResult == AgentServiceReturnResult.Success)
                {
                    return ResponseMapper.MapSuccess(string.Empty);
                }
                // Failures are reported in a fixed precedence: gather, then seen, then
                // auto-report, then email. For example, if the email and auto-report writes both
                // fail, the auto-report result is the one passed to MapFail.
                if (gatherDiagnosticsResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_408", gatherDiagnosticsResult.ReturnResult, headline: string.Empty);
                }
                if (diagnosticsSeenResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_408", diagnosticsSeenResult.ReturnResult, headline: string.Empty);
                }
                if(sendAutoErrorReportResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_408", sendAutoErrorReportResult.ReturnResult, headline: string.Empty);
                }

                // Reaching here means gather, seen and auto-report all succeeded, so the email
                // write is the one that failed.
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_408", userEmailResult.ReturnResult, headline: string.Empty);
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown while connecting, is traced with the method
                // name and reported with the same 408 code and an Exception result.
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_408", AgentServiceReturnResult.Exception, headline: string.Empty);
            }
        }

        /// <summary>
        /// Reads the four diagnostics globals and returns them as a JSON DiagnosticGlobalsBrief
        /// inside a success response, or maps the first failing read to error code 001.
        /// </summary>
        public SimpleResponse GetDiagnosticsInfo()
        {
            try
            {
                AgentServiceReturn userEmailResult = new AgentServiceReturn();
                AgentServiceReturn diagnosticsSeenResult = new AgentServiceReturn();
                AgentServiceReturn gatherDiagnosticsResult = new AgentServiceReturn();
                AgentServiceReturn sendAutoErrorReportResult = new AgentServiceReturn();
                // Stays null unless the email read returns a pair; the email address is copied
                // into the result only in that case.
                GlobalVariableKeyValuePair globalPair = null;
                bool gatherDiagnostics = false;
                bool diagnosticsSeen = false;
                bool sendAutoErrorReport = false;

                // In the gather read, the `||` makes gatherDiagnostics true whenever that read
                // fails. That case is then sent to the failure path by the gather-result check
                // below, so the forced value never reaches the caller.
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    // Retrieve the email
                    globalPair = serviceProxy.GetGlobalVariable(Session.Instance.SessionToken, GlobalVariableKeys.LannotoEmail, out userEmailResult);
                    
                    // Retrieve whether or not we gather diagnostics automatically
                    gatherDiagnostics = serviceProxy.GetGlobalVariableBool(Session.Instance.SessionToken, GlobalVariableKeys.GatherDiagnostics, out gatherDiagnosticsResult) || gatherDiagnosticsResult.ReturnResult != AgentServiceReturnResult.Success;
                    
                    // Retrieve whether or not we have seen the diagnostics learn more box
                    diagnosticsSeen = serviceProxy.GetGlobalVariableBool(Session.Instance.SessionToken, GlobalVariableKeys.DiagnosticsSeen, out diagnosticsSeenResult);
                    
                    // Retrieve whether or not we send an automatic error report
                    sendAutoErrorReport = serviceProxy.GetGlobalVariableBool(Session.Instance.SessionToken, GlobalVariableKeys.SendAutoErrorReport, out sendAutoErrorReportResult);
                });

                // The email read must succeed only when gathering is on. For example, if
                // gatherDiagnostics is false and the email read failed, this still succeeds, with
                // EmailAddress set only if a pair came back. The auto-report read result is not
                // part of this test.
                if (gatherDiagnosticsResult.ReturnResult == AgentServiceReturnResult.Success
                    && diagnosticsSeenResult.ReturnResult == AgentServiceReturnResult.Success
                    && (!gatherDiagnostics || userEmailResult.ReturnResult == AgentServiceReturnResult.Success))
                {
                    var result = new DiagnosticGlobalsBrief
                    {
                        GatherDiagnostics = gatherDiagnostics,
                        Seen = diagnosticsSeen,
                        SendAutoErrorReport = sendAutoErrorReport
                    };

                    if (globalPair != null)
                    {
                        result.EmailAddress = globalPair.Value;
                    }

                    // The brief is serialized with Newtonsoft.Json into the response payload
                    // rather than returned as an object.
                    return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(result));
                }
                // Same precedence as the setter: gather, then seen, then auto-report, then email,
                // all under code 001.
                if (gatherDiagnosticsResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_001", gatherDiagnosticsResult.ReturnResult, headline: string.Empty);
                }
                if (diagnosticsSeenResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_001", diagnosticsSeenResult.ReturnResult, headline: string.Empty);
                }
                if (sendAutoErrorReportResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_001", sendAutoErrorReportResult.ReturnResult, headline: string.Empty);
                }

                // Reaching here means gather and seen succeeded, gathering is on, and the email
                // read failed.
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_001", userEmailResult.ReturnResult, headline: string.Empty);
            }
            catch (Exception ex)
            {
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_001", AgentServiceReturnResult.Exception, headline: string.Empty);
            }
        }

        /// <summary>
        /// Returns the serialized HeartbeatResult wrapped in a success response even when the agent
        /// poll fails; in that case the failure travels in AgentConnectionTestResult. Only
        /// exceptions produce a top-level failure response.
        /// </summary>
        public SimpleResponse GetHeartbeat()
        {
            try
            {
                // The nested initializer sets Result on the AgentConnectionTestResult instance the
                // HeartbeatResult already holds. The upload fields are filled before the session
                // check, so they are sent even without a session token, and reading the upload
                // result clears its ready flag.
                var finalResult = new HeartbeatResult
                {
                    AgentConnectionTestResult =
                    {
                        Result = true
                    },
                    ErrorReportUploadResult = GetErrorReportUploadCallbackResult(),
                    ErrorReportUploadProgress = GetErrorReportUploadCallbackProgress()
                };

                // Starts as Exception so that, if the callback never assigns it, the code after
                // the connection treats the poll as failed.
                var pollResult = new AgentServiceReturn
                {
                    ReturnResult = AgentServiceReturnResult.Exception
                };

                // With no session token, no agent call is made and the payload carries only the
                // upload fields and a true connection result.
                if (!string.IsNullOrEmpty(Session.Instance.SessionToken))
                {
                    proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                    {
                        // Initial Connection poll (Slowly)
                        pollResult = serviceProxy.PollConnection(Session.Instance.SessionToken);

                        // Activity, restore progress, discovery, update state and callbacks are
                        // gathered only after a successful poll; otherwise they keep the defaults
                        // of a new HeartbeatResult.
                        if (pollResult.ReturnResult == AgentServiceReturnResult.Success)
                        {
                            finalResult.ActivityStreamResult = GetActivityStream(serviceProxy);
                            finalResult.FileLevelRestoreHeartbeatResult = GetFileLevelRestoreProgress();
                            finalResult.ExchangeLevelRestoreHeartbeatResult = GetExchangeLevelRestoreProgress();

                            finalResult.AgentConnectionTestResult.SimpleResponse = ResponseMapper.MapSuccess(string.Empty);

                            finalResult.HostDiscoveryResult.SimpleResponse = ResponseMapper.MapSuccess(string.Empty);
                            // Discovery status is read straight from session state, not requested
                            // from the agent.
                            finalResult.HostDiscoveryResult.HostDiscoveryStatus = Session.Instance.DiscoveryList;

                            finalResult.UpdateNotificationHeartbeatResult = new UpdateNotificationHeartbeatResult
                            {
                                UpdateNotificationSeen = Session.Instance.UpdateNotificationSeen,
                                HostRequiresUpdate = HostIssue.AnyIssues(),
                                SimpleResponse = ResponseMapper.MapSuccess(string.Empty)
                            };
                            
                            Dictionary<string, CallbackArgument> callbacks;
                            // The whole pending-callback dictionary is fetched once and handed to
                            // every helper below, and each helper picks out its own callback type.
                            AgentServiceReturn getCallbacksResult = serviceProxy.GetPendingCallbacks(Session.Instance.SessionToken, out callbacks);

                            if (getCallbacksResult.ReturnResult == AgentServiceReturnResult.Success)
                            {
                                IEnumerable<JobBrief> archivedJobBriefs = GetCompletedJobCallbacks(callbacks, serviceProxy);
                                // Materializes the briefs once so that Any and AddRange do not
                                // enumerate twice; GetCompletedJobCallbacks already returns a
                                // List, so the cast normally succeeds.
                                IList<JobBrief> jobBriefs = archivedJobBriefs as IList<JobBrief> ?? archivedJobBriefs.ToList();

                                // Completed-job briefs are appended after the activity stream's
                                // own jobs, and only when the activity stream result exists.
                                if (finalResult.ActivityStreamResult != null && jobBriefs.Any())
                                {
                                    finalResult.ActivityStreamResult.Jobs.AddRange(jobBriefs);
                                }

                                // Each helper is expected to handle its own errors and return a
                                // result object, so one bad callback type does not fail the
                                // heartbeat.
                                finalResult.ErrorCallbacksResult = GetErrorCallbacks(callbacks);
                                finalResult.AgentInstallerProgressCallbacksResult = GetAgentInstallerProgressCallbacks(callbacks);
                                finalResult.AgentInstallerCompletedCallbacksResult = GetAgentInstallerCompleteCallbacks(callbacks);
                                finalResult.StartFromScratchCallbacksResult = GetStartFromScratchCallbacks(callbacks);
                                finalResult.UpdateAvailableCallbackResult = GetUpdateAvailableCallbackResult(callbacks);
                                finalResult.ErrorReportGenerationResult = GetErrorReportGenerationCallbackResult(callbacks);
                                finalResult.VssAgentInstallerCompletedCallbacksResult = GetVssAgentInstallerCompleteCallbacks(callbacks);
                                finalResult.MspAgentConflictCallbackResult = GetMspAgentConflictCallbacks(callbacks);
                                finalResult.MspPortalLinkStatusResult = GetMspPortalLinkStatusResult();
                            }
                            else
                            {
                                // If callbacks cannot be fetched, the failure is only traced; the
                                // heartbeat still succeeds, with the callback fields left unset.
                                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, getCallbacksResult.ReturnMessage);
                            }
                        }
                        else
                        {
                            logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, pollResult.ReturnMessage);
                        }
                    });

                    // Checked after the connection call returns, because pollResult is assigned
                    // inside the callback.
                    if(pollResult.ReturnResult == AgentServiceReturnResult.Success)
                    {
                        return ResponseMapper.MapSuccess(new Base.Utilities.DataSerializers.JsonSerializer().Serialize(finalResult));
                    }
                    
                    // A failed poll flips the connection result to false and attaches a page-alert
                    // failure with code 008, but the outer response is still a success carrying
                    // this payload.
                    finalResult.AgentConnectionTestResult.Result = false;
                    finalResult.AgentConnectionTestResult.SimpleResponse = ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_008", 
                        pollResult.ReturnResult,
                        ErrorDisplayType.PageAlert, 
                        ErrorMessageSeverity.Error, 
                        ErrorMessageStrings.Service_Heartbeat_ServiceConnection);
                    return ResponseMapper.MapSuccess(new Base.Utilities.DataSerializers.JsonSerializer().Serialize(finalResult));
                }

                return ResponseMapper.MapSuccess(new Base.Utilities.DataSerializers.JsonSerializer().Serialize(finalResult));
            }
            catch (System.ServiceModel.Security.SecurityNegotiationException ex)
            {
                // Security negotiation failures are caught before CommunicationException because
                // that type derives from it; they map to an AuthenticationFailure that tells the
                // UI to log out (code 009).
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_009", AgentServiceReturnResult.AuthenticationFailure,
                    ErrorDisplayType.LogOut, ErrorMessageSeverity.Error, ErrorMessageStrings.Service_Heartbeat, null);
            }
            catch (CommunicationException ex)
            {
                // Other communication failures ask the UI to attempt a reconnect (code 010).
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_010", AgentServiceReturnResult.CommunicationError,
                    ErrorDisplayType.AttemptReconnect, ErrorMessageSeverity.Error, ErrorMessageStrings.Service_Heartbeat, null);
            }
            catch (Exception ex)
            {
                // Any remaining exception becomes a page alert with code 011.
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_011", AgentServiceReturnResult.Exception,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, ErrorMessageStrings.Base_Exception_UI, null);
            }
        }

        #region Get Callbacks

        /// <summary>
        /// For each JobComplete callback, fetches the archived results of its job IDs, replaces
        /// matching entries in the session archive list, and maps each archived job to a JobBrief.
        /// On any exception, the briefs collected so far are returned.
        /// </summary>
        private IEnumerable<JobBrief> GetCompletedJobCallbacks(Dictionary<string, CallbackArgument> callbacks, IAgentService agentService)
        {
            List<JobBrief> jobBriefs = new List<JobBrief>();

            try
            {
                List<KeyValuePair<string, CallbackArgument>> completedJobCallbacks =
                    callbacks.Where(pair => pair.Value.CallbackType == CallbackArgumentType.JobComplete).ToList();

                foreach (KeyValuePair<string, CallbackArgument> pair in completedJobCallbacks)
                {
                    // The argument is cast directly; if it is not a List<JobReadyCallback>, the
                    // cast throws, and the catch returns only the briefs built before it.
                    List<JobReadyCallback> callbackJobs = (List<JobReadyCallback>)pair.Value.Argument;
                    List<string> jobIds = callbackJobs.Select(readyCallback => readyCallback.JobId).ToList();
                    
                    List<ArchivedJob> archivedJobs;
                    // One GetMultipleJobResults call covers all job IDs of a single callback
                    // entry.
                    AgentServiceReturn archiveResult = agentService.GetMultipleJobResults(Session.Instance.SessionToken, jobIds, out archivedJobs);

                    if (archiveResult.ReturnResult == AgentServiceReturnResult.Success)
                    {
                        if (archivedJobs != null)
                        {
                            // The archive list is shared session state, so the duplicate removal
                            // and the add happen under a lock on the list itself.
                            lock (Session.Instance.ArchiveList)
                            {
                                foreach (var archivedJob in archivedJobs)
                                {
                                    var jobId = archivedJob.ID;
                                    // The deferred match is case-insensitive, and ToList
                                    // materializes it before RemoveAll changes the list. RemoveAll
                                    // then removes exactly those IDs, so entries equal ignoring
                                    // case are replaced. For example, an existing "ABC" is removed
                                    // before job "abc" is added.
                                    var duplicates = Session.Instance.ArchiveList.Where(x => x.ID.Equals(jobId, StringComparison.OrdinalIgnoreCase));

                                    // Ensure no duplicate Archived Jobs get added
                                    var duplicateJobIds = duplicates.Select(duplicateJob => duplicateJob.ID).ToList();
                                    Session.Instance.ArchiveList.RemoveAll(x => duplicateJobIds.Contains(x.ID));

                                    Session.Instance.ArchiveList.Add(archivedJob);
                                    // A brief is produced for every archived job returned, whether
                                    // it replaced an existing entry or was new.
                                    jobBriefs.Add(JobMapper.MapArchived(archivedJob, logProvider));
                                }
                            }
                        }
                    }
                    else
                    {
                        // A failed fetch is only traced with the comma-joined IDs, and the loop
                        // moves on to the next callback.
                        logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, string.Format("Could not retrieve Archived Job for Job IDs {0}", StringUtilities.Join(",", jobIds)));
                    }
                }

                return jobBriefs;
            }
            catch (Exception ex)
            {
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                return jobBriefs;
            }
        }

        /// <summary>
        /// Gathers the ErrorMessage lists of all ErrorMessage callbacks into one flat list of UI
        /// notifications.
        /// </summary>
        private ErrorCallbacksResult GetErrorCallbacks(Dictionary<string, CallbackArgument> callbacks)
        {
            try
            {
                ErrorCallbacksResult finalResult = new ErrorCallbacksResult
                {
                    SimpleResponse = ResponseMapper.MapSuccess(string.Empty)
                };
                
                // Each argument is cast to List<ErrorMessage>, and one bad cast or mapping error
                // fails the whole collection.
                finalResult.ErrorNotifications = callbacks.Where(pair => pair.Value.CallbackType == CallbackArgumentType.ErrorMessage).SelectMany(pair => ((List<ErrorMessage>)pair.Value.Argument).Select(x => ErrorNotificationMapper.Map(x, logProvider))).ToList();

                return finalResult;
            }
            catch (Exception ex)
            {
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                // On failure, the UI gets a page alert with code 012 and no notifications at all,
                // not a partial list.
                return new ErrorCallbacksResult
                {
                    SimpleResponse = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_012", AgentServiceReturnResult.Exception,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, ErrorMessageStrings.Service_Heartbeat_Callbacks, null),
                    ErrorNotifications = null
                };
            }
        }

        #endregion

        #region Get UI pop-up Callback

        /// <summary>
        /// Reports the outcome of a finished error-report upload once: the ready flag is cleared
        /// here, so only the first heartbeat after completion carries the result, and later ones
        /// get null.
        /// </summary>
        private ErrorReportUploadResult GetErrorReportUploadCallbackResult()
        {
            try
            {
                if (Session.Instance.ErrorReportUploadReady)
                {
                    // The flag is cleared before the result is built, so the same completion is
                    // never returned twice.
                    Session.Instance.ErrorReportUploadReady = false;

                    return new ErrorReportUploadResult
                    {
                        SimpleResponse = ResponseMapper.MapSuccess(string.Empty),
                        Result = Session.Instance.ErrorReportUploadSuccess
                    };
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
            }

            // Null when no upload has finished since the last report, or when reading session
            // state threw.
            return null;
        }

        /// <summary>
        /// Reported on every heartbeat while an upload is in progress; the progress pair's Key
        /// supplies the percentage and its Value the activity text.
        /// </summary>
        private ErrorReportUploadProgress GetErrorReportUploadCallbackProgress()
        {
            try
            {
                if (Session.Instance.ErrorReportUploadInProgress)
                {
                    return new ErrorReportUploadProgress
                    {
                        SimpleResponse = ResponseMapper.MapSuccess(string.Empty),
                        ProgressPercentage = Session.Instance.ErrorReportUploadProgress.Key,
                        Activity = Session.Instance.ErrorReportUploadProgress.Value
                    };
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
            }

            // Null when no upload is in progress or an exception was traced.
            return null;
        }

        #endregion
    }
}
