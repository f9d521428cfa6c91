/*
 * Turns a batch of agent callbacks, held in a dictionary of string keys to CallbackArgument, into
 * the result objects the user interface polls for, with one handler per callback type. Each
 * handler looks for entries of its own CallbackArgumentType, reads or casts the Argument payload,
 * maps it to brief objects and wraps them with a SimpleResponse from ResponseMapper. The handlers
 * share state through Session.Instance: error report flags and paths, the installing host list,
 * and the maps of reset jobs. The error report handler can also start an upload or a remote
 * transfer. Every handler catches its own exceptions and traces them through logProvider, then
 * returns either null or a failure response carrying an error code.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Base.Utilities.Networking;
using Lannoto.Common.Error;
using Lannoto.Constants;
using Lannoto.Contracts.Data.Callbacks;
using Lannoto.Contracts.Data.ErrorReport;
using Lannoto.Contracts.Data.Installers;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Logging;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Data.Updates;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Mappers.Errors;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Lannoto.Store.Contracts;
using Newtonsoft.Json;
using Lannoto.Base.IO;
using Lannoto.Vmb.SharedContracts.Data.Reset;
using ErrorNotificationMapper = Lannoto.Contracts.Mappers.Errors.ErrorNotificationMapper;

#endregion

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    public partial class UserInterfaceService
    {

        //we have this section so long, because each callback may have lots of branching (such as Error Report which takes 3 steps)
        //separating all those callbacks into their own methods will be even more tedious and cause the callback method to get lost among all the lines..

        #region ErrorReportGenerationCallback

        /// <summary>
        /// This is the implementation PER method for getting an error report.
        /// When we request for sending the report to the agent, we would not receive any sort of callback throughout the way, since those requests are fire & forget
        /// At the first iteration of this function call, either the local report is ready or we search for the data to send to the agent.
        /// On the second iteration, the local report is ready.
        /// Last iteration returns after parsing the final report and showing the user the result and path
        /// </summary>
        /// <param name="callbacks"></param>
        /// <returns></returns>
        private ErrorReportGenerationResult GetErrorReportGenerationCallbackResult(Dictionary<string, CallbackArgument> callbacks)
        {
            try
            {
                // A locally produced report that the session marks as ready is handled first,
                // before any callback is examined, so on such a pass a pending ReportCompleted
                // callback is left for a later call.
                if (Session.Instance.LocalErrorReportReady)
                {
                    string directoryFullPath = Session.Instance.LocalErrorReportPath;
                    bool result = Session.Instance.LocalErrorReportResult;

                    // The three session values are copied into locals before being reset, so this
                    // report is returned once and the next poll does not return it again.
                    Session.Instance.LocalErrorReportReady = false;
                    Session.Instance.LocalErrorReportPath = null;
                    Session.Instance.LocalErrorReportResult = false;

                    //shrinking the full path to only the directory path
                    string fullPath = null;
                    // A null or empty path leaves DirectoryPath null instead of passing it to
                    // Paths.GetDirectoryName.
                    if (!String.IsNullOrEmpty(directoryFullPath))
                    {
                        fullPath = Paths.GetDirectoryName(directoryFullPath);
                    }

                    // The response is always a success here, even when Result is false; the
                    // outcome of the report is carried only by Result.
                    return
                        new ErrorReportGenerationResult
                        {
                            SimpleResponse = ResponseMapper.MapSuccess(string.Empty),
                            Result = result,
                            DirectoryPath = fullPath,
                            FullPath = directoryFullPath
                        };
                }
                

                // FirstOrDefault on key/value pairs returns a default pair whose Value is null
                // when nothing matches, hence the null check below. If several ReportCompleted
                // entries exist, only the first in enumeration order is used.
                KeyValuePair<string, CallbackArgument> reportCompleted = callbacks.FirstOrDefault(x => x.Value.CallbackType == CallbackArgumentType.ReportCompleted);

                //NULL ERROR
                if (reportCompleted.Value == null)
                    return null;

                // This is a direct cast, so a payload of another type throws and ends in the catch
                // block, which returns null.
                ReportCompletedSerializable report = (ReportCompletedSerializable)reportCompleted.Value.Argument;

                // A cancelled report also returns null, the same value as "no result yet", so the
                // caller cannot tell the two apart.
                if (report.ReportDetails.Status == ReportStatus.Cancelled)
                    return null;

                // The details are stored before the local and remote branches split, so the
                // session keeps them whichever branch runs.
                Session.Instance.AgentErrorReportDetails = report.ReportDetails;

                //if the agent is on the same machine as the UI
                if (NetworkingUtilities.IsLocalIpAddress(Session.Instance.Connection.ServerAddress))
                {
                    // This is the local agent branch: the report directory is read straight from
                    // the callback details, and the result is built on this pass.
                    ReportDetails reportDetails = report.ReportDetails;
                    //shrinking the full path to only the directory path
                    string fullPath = null;
                    if (!String.IsNullOrEmpty(reportDetails.Directory))
                    {
                        fullPath = Paths.GetDirectoryName(reportDetails.Directory);
                    }

                    // Only the local branch clears the in-progress flag; the remote branch returns
                    // while the flag is still set.
                    Session.Instance.ErrorReportGenerationInProgress = false;

                    // An automatic upload happens only for a PartialReport status and only when
                    // the session setting is on; full or failed reports are not uploaded here.
                    if (reportDetails.Status == ReportStatus.PartialReport && Session.Instance.AutomaticallySubmitErrorReport)
                        UploadErrorReport(reportDetails.Directory);

                    // Result is true for every status except Failed, so a PartialReport counts as
                    // success. For example, Status = PartialReport gives Result = true and still
                    // triggers the upload above when that is enabled.
                    return
                        new ErrorReportGenerationResult
                        {
                            SimpleResponse = ResponseMapper.MapSuccess(string.Empty),
                            Result = reportDetails.Status != ReportStatus.Failed,
                            DirectoryPath = fullPath,
                            FullPath = reportDetails.Directory
                        };
                }

                //ONLY IN THE CASE OF REMOTE AGENT
                TransferErrorReportAsync();
                
                // In the remote branch TransferErrorReportAsync is called and null is returned, so
                // the caller gets no result from this pass.
                return null;
            }
            catch (Exception e)
            {
                // Any exception, including a bad cast of the payload, is traced and turned into
                // null rather than into a failure response.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return null;
            }
        }



        #endregion

        #region UpdateAvailableCallback

        /// <summary>
        /// Check if there are any new callbacks of update.
        /// </summary>
        /// <param name="callbacks"></param>
        /// <param name="agentService"></param>
        /// <returns></returns>
        private UpdateAvailableCallbackResult GetUpdateAvailableCallbackResult(Dictionary<string, CallbackArgument> callbacks, IAgentService agentService)
        {
            try
            {
                // This empty success result, with a null CheckForUpdatesBrief, is returned in
                // every case where there is nothing to show, so the absence of an update is not
                // treated as an error.
                UpdateAvailableCallbackResult result =
                    new UpdateAvailableCallbackResult
                    {
                        CheckForUpdatesBrief = null,
                        SimpleResponse = ResponseMapper.MapSuccess(string.Empty)
                    };

                // SingleOrDefault throws when more than one UpdateAvailable entry is present; that
                // exception ends in the catch block and produces the 347 failure. When no entry
                // matches, the default pair is returned, and the check below compares against it.
                KeyValuePair<string, CallbackArgument> updateAvailableCallback = callbacks.SingleOrDefault(x => x.Value.CallbackType == CallbackArgumentType.UpdateAvailable);

                //no update callback
                if (updateAvailableCallback.Equals(new KeyValuePair<string, CallbackArgument>()))
                    return result;

                // An "as" cast is used, so a payload of the wrong type becomes null. It is then
                // logged and reported as an empty success instead of throwing.
                CheckForUpdateDetails updateDetails = updateAvailableCallback.Value.Argument as CheckForUpdateDetails;

                if (updateDetails == null)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "A new update is available but it's arguments casted as null");
                    return result;
                }

                // The ServiceReturn objects created here are replaced by the return values of the
                // two ConfigGetGlobalState calls below.
                ServiceReturn configRetrievalResult = new ServiceReturn();
                ServiceReturn checkForNextUpdateSelection = new ServiceReturn();

                bool userSelection = false, waitSevenDaysUserSelection = false;

                // Both global settings are read with the session token. The second read runs even
                // if the first one failed, and both results are checked together afterwards.
                configRetrievalResult = agentService.ConfigGetGlobalState(Session.Instance.SessionToken, Globals.ProductUpdate_CheckForFuture,
                    out userSelection);
                checkForNextUpdateSelection = agentService.ConfigGetGlobalState(Session.Instance.SessionToken, Globals.ProductUpdate_WaitSevenDays,
                    out waitSevenDaysUserSelection);

                // If either read fails, the update is not reported at all. The method does not
                // fall back to reporting it with default flag values.
                if (configRetrievalResult.ReturnResult != ServiceReturnResult.Success ||
                    checkForNextUpdateSelection.ReturnResult != ServiceReturnResult.Success)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "A new update is available but user selection retrieval failed");
                    return result;
                }

                // RequiresUpdate is always true because this point is reached only when an update
                // callback exists. CurrentVersion comes from the session, while the candidate
                // version, link, description and ManualCheck come from the callback.
                CheckForUpdatesBrief updateResult =
                new CheckForUpdatesBrief
                {
                    CurrentVersion = Session.Instance.ProductVersion,
                    VersionCandidate = updateDetails.LatestProductVersion,
                    RequiresUpdate = true,
                    DownloadLink = updateDetails.DownloadURL,
                    Description = updateDetails.Description,
                    ManualCheck = updateDetails.ManualCheck,
                    UpdateGlobals = new UpdateGlobalsBrief
                    {
                        CheckForFuture = userSelection,
                        WaitSevenDays = waitSevenDaysUserSelection
                    }
                };
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "A new update is available and the object was populated successfully");
                return new UpdateAvailableCallbackResult
                {
                    CheckForUpdatesBrief = updateResult,
                    SimpleResponse = ResponseMapper.MapSuccess(string.Empty)
                };
            }
            catch (Exception e)
            {
                // On any exception no brief is returned, and the response is the 347 failure shown
                // as a page alert.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return
                    new UpdateAvailableCallbackResult
                    {
                        CheckForUpdatesBrief = null,
                        SimpleResponse = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_347", ServiceReturnResult.Error, ErrorDisplayType.PageAlert,
                            ErrorMessageSeverity.Error)
                    };
            }
        }
        #endregion

        #region SmaStatusCallback

        /// <summary>
        /// Check if there are any new callbacks of an SmaStatusCheckResult.
        /// This is regularly performed by the agent with Sma status check and is used for displaying license status
        /// </summary>
        /// <param name="callbacks"></param>
        /// <returns></returns>
        private SmaStatusCallbackResult GetSmaStatusCallbackResult(Dictionary<string, CallbackArgument> callbacks)
        {
            try
            {
                // This empty success result is returned when there is no SMA callback or its
                // payload cannot be read.
                SmaStatusCallbackResult result =
                    new SmaStatusCallbackResult
                    {
                        SmaStatusDetails = null,
                        SimpleResponse = ResponseMapper.MapSuccess(string.Empty)
                    };

                // As with updates, more than one SmaStatus entry makes SingleOrDefault throw,
                // which leads to the 472 failure response.
                KeyValuePair<string, CallbackArgument> smaStatusCallback = callbacks.SingleOrDefault(x => x.Value.CallbackType == CallbackArgumentType.SmaStatus);

                //no sma status callback
                if (smaStatusCallback.Equals(new KeyValuePair<string, CallbackArgument>()))
                    return result;

                // The payload must be a List of SmaStatusDetails. Any other type becomes null
                // through the "as" cast, is logged, and yields the empty success result.
                List<SmaStatusDetails> smaUpdateDetails = smaStatusCallback.Value.Argument as List<SmaStatusDetails>;

                if (smaUpdateDetails == null)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "An sma check was performed succesfully but returned null as a result");
                    return result;
                }

                // One brief is made per detail entry, in the same order. An empty list gives an
                // empty, non-null SmaStatusDetails list rather than null.
                List<SmaStatusBrief> smaStatusBrief = new List<SmaStatusBrief>();
                foreach (SmaStatusDetails smaStatusDetails in smaUpdateDetails)
                {
                    smaStatusBrief.Add(new SmaStatusBrief
                    {
                        HostId = smaStatusDetails.HostId,
                        LicenseId = smaStatusDetails.LicenseId,
                        Active = smaStatusDetails.Active,
                        DaysLeft = smaStatusDetails.DaysLeft,
                        RenewalUrl = smaStatusDetails.RenewalUrl
                    });
                }

                return new SmaStatusCallbackResult
                {
                    SmaStatusDetails = smaStatusBrief,
                    SimpleResponse = ResponseMapper.MapSuccess(string.Empty)
                };
            }
            catch (Exception e)
            {
                // On failure SmaStatusDetails is null and the response carries code 472.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return
                    new SmaStatusCallbackResult
                    {
                        SmaStatusDetails = null,
                        SimpleResponse = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_472", ServiceReturnResult.Error, ErrorDisplayType.PageAlert,
                            ErrorMessageSeverity.Error)
                    };
            }
        }
        #endregion

        #region AgentInstallProgress

        /// <summary>
        /// Gathers (host address, activity) pairs from the InstallProgress callbacks, then adds a
        /// placeholder entry for each host the session still lists as installing.
        /// </summary>
        private AgentInstallerProgressCallbacksResult GetAgentInstallerProgressCallbacks(Dictionary<string, CallbackArgument> callbacks)
        {
            try
            {
                List<KeyValuePair<string, string>> progress = new List<KeyValuePair<string, string>>();
                // Unlike the update and SMA handlers, every matching entry is processed, so
                // progress from several callbacks is merged. The same host can therefore appear
                // more than once.
                foreach (KeyValuePair<string, CallbackArgument> callback in callbacks)
                {
                    if (callback.Value.CallbackType == CallbackArgumentType.InstallProgress)
                    {
                        // The payload is cast directly; a wrong type throws and gives the 013
                        // failure with null progress.
                        foreach (InstallProgressSerializable p in (List<InstallProgressSerializable>)callback.Value.Argument)
                        {
                            progress.Add(new KeyValuePair<string, string>(p.HostAddress, p.Activity));
                        }
                    }
                }

                //hosts still being installed without a reported activity are shown as being configured
                foreach (KeyValuePair<string, bool> installing in Session.Instance.InstallingList)
                {
                    // For example, with InstallingList {A: true, B: true, C: false} and progress
                    // reported only for A, B is added with the Configuring string, while C is
                    // skipped because its value is false.
                    if (installing.Value && progress.All(x => x.Key != installing.Key))
                    {
                        progress.Add(new KeyValuePair<string, string>(installing.Key, UiStrings.str_Configuring_Host));
                    }
                }

                return new AgentInstallerProgressCallbacksResult
                {
                    SimpleResponse = ResponseMapper.MapSuccess(string.Empty),
                    InstallerProgress = progress
                };
            }
            catch (Exception e)
            {
                // On failure InstallerProgress is null, not an empty list, so callers have to
                // handle null.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);

                return
                    new AgentInstallerProgressCallbacksResult
                    {
                        SimpleResponse = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_013", ServiceReturnResult.Error, ErrorDisplayType.PageAlert,
                            ErrorMessageSeverity.Error),
                        InstallerProgress = null
                    };
            }
        }

        #endregion

        #region AgentInstallComplete

        /// <summary>
        /// Check if there are any new callbacks of an updated agent installation context.
        /// This callback is used only for Local instances and for creating an event which is shown in the task bar
        /// </summary>
        /// <param name="callbacks"></param>
        /// <returns></returns>

        private AgentInstallerCompletedCallbacksResult GetAgentInstallerCompleteCallbacks(Dictionary<string, CallbackArgument> callbacks)
        {
            try
            {
                List<InstallerOutcomeBrief> completionResult = new List<InstallerOutcomeBrief>();

                // Every InstallCompleted entry is processed, and each entry may carry outcomes for
                // several hosts.
                foreach (KeyValuePair<string, CallbackArgument> callback in callbacks)
                {
                    if (callback.Value.CallbackType == CallbackArgumentType.InstallCompleted)
                    {
                        foreach (InstallCompletedSerializable p in (List<InstallCompletedSerializable>)callback.Value.Argument)
                        {
                            //Solution & Error
                            ErrorNotificationItemBrief errorItem = new ErrorNotificationItemBrief();
                            // The item and notification start out empty, so an outcome without an
                            // error still gets a non-null Error, and its Details and Solution come
                            // from the empty item.
                            ErrorNotificationBrief errorNotification = new ErrorNotificationBrief();

                            if (p.Error != null)
                            {
                                // Only the first notification item supplies Details and Solution.
                                // Any further items remain available only inside Error.
                                errorNotification = ErrorNotificationMapper.Map(p.Error, Utilities.ProductName);
                                if (errorNotification.ErrorNotificationItems.Any())
                                {
                                    errorItem = errorNotification.ErrorNotificationItems.First();
                                }
                            }

                            // Success is taken from p.Outcome alone, whether or not an Error is
                            // attached.
                            var outcome = new InstallerOutcomeBrief()
                            {
                                HostAddress = p.HostAddress,
                                Success = p.Outcome,
                                Details = errorItem.ErrorText,
                                Solution = errorItem.SolutionText,
                                Error = errorNotification
                            };
                            completionResult.Add(outcome);

                            // Each host is passed to HostIssue.InstallingInProgress with false
                            // right after its outcome is added. If a later host throws, the hosts
                            // already handled have been updated, but the whole batch is replaced
                            // by the 014 failure.
                            HostIssue.InstallingInProgress(new List<string> { p.HostAddress }, false);
                        }
                    }
                }

              

                return new AgentInstallerCompletedCallbacksResult
                {
                    SimpleResponse = ResponseMapper.MapSuccess(string.Empty),
                    InstallerOutcome = completionResult
                };
            }
            catch (Exception e)
            {
                // An exception at any point discards all outcomes gathered so far, and
                // InstallerOutcome is null.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);

                return
                    new AgentInstallerCompletedCallbacksResult
                    {
                        SimpleResponse = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_014", ServiceReturnResult.Error, ErrorDisplayType.PageAlert,
                            ErrorMessageSeverity.Error),
                        InstallerOutcome = null
                    };
            }
        }
        #endregion

        #region VssAgentInstallComplete

        /// <summary>
        /// Follows the same pattern as the agent install completion handler, but identifies each
        /// outcome by HostId and VirtualMachineSystemId, and does not change any host's installing
        /// state.
        /// </summary>
        private VssAgentInstallerCompletedCallbacksResult GetVssAgentInstallerCompleteCallbacks(Dictionary<string, CallbackArgument> callbacks)
        {
            try
            {
                List<VssAgentInstallerOutcomeBrief> completionResult = new List<VssAgentInstallerOutcomeBrief>();

                foreach (KeyValuePair<string, CallbackArgument> callback in callbacks)
                {
                    if (callback.Value.CallbackType == CallbackArgumentType.VssAgentInstallCompleted)
                    {
                        // The payload is cast directly to a List of
                        // VssAgentInstallCompletedSerializable; a wrong type leads to the 404
                        // failure.
                        foreach (VssAgentInstallCompletedSerializable p in (List<VssAgentInstallCompletedSerializable>)callback.Value.Argument)
                        {
                            //Solution & Error
                            ErrorNotificationItemBrief errorItem = new ErrorNotificationItemBrief();
                            // The item and notification start empty, as in the agent handler, and
                            // are replaced only when p.Error is set and mapping yields at least
                            // one item.
                            ErrorNotificationBrief errorNotification = new ErrorNotificationBrief();

                            if (p.Error != null)
                            {
                                errorNotification = ErrorNotificationMapper.Map(p.Error, Utilities.ProductName);
                                if (errorNotification.ErrorNotificationItems.Any())
                                {
                                    errorItem = errorNotification.ErrorNotificationItems.First();
                                }
                            }

                            // Details uses the guest agent push failure string whenever the chosen
                            // error item's text is null or empty; otherwise it uses that text.
                            var outcome = new VssAgentInstallerOutcomeBrief()
                            {
                                HostId = p.HostId,
                                VirtualMachineSystemId = p.VirtualMachineSystemId,
                                Success = p.Outcome,
                                Details = String.IsNullOrEmpty(errorItem.ErrorText) ? UiStrings.str_Failed_to_Push_Guest_Agent : errorItem.ErrorText,
                                Solution = errorItem.SolutionText,
                                Error = errorNotification
                            };
                            completionResult.Add(outcome);
                        }
                    }
                }

                
                return new VssAgentInstallerCompletedCallbacksResult
                {
                    SimpleResponse = ResponseMapper.MapSuccess(string.Empty),
                    InstallerOutcome = completionResult
                };
            }
            catch (Exception e)
            {
                // On failure the response carries code 404 and InstallerOutcome is null.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);

                return
                    new VssAgentInstallerCompletedCallbacksResult
                    {
                        SimpleResponse = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_404", ServiceReturnResult.Error, ErrorDisplayType.PageAlert,
                            ErrorMessageSeverity.Error),
                        InstallerOutcome = null
                    };
            }
        }
        #endregion

        #region StartFromScratchCallbacks

        /// <summary>
        /// Check if there are any new callbacks of reset parameters.
        /// This callback is used for notifying the user of a host which he wish to perform start from scratch
        /// </summary>
        /// <param name="callbacks"></param>
        /// <returns></returns>
        private StartFromScratchCallbacksResult GetStartFromScratchCallbacks(Dictionary<string, CallbackArgument> callbacks)
        {
            try
            {
                List<ResetParametersBrief> result = new List<ResetParametersBrief>();

                // Every StartFromScratch entry is processed, and its payload is cast directly to a
                // List of ResetParameters.
                foreach (var callback in callbacks)
                {
                    if (callback.Value.CallbackType == CallbackArgumentType.StartFromScratch )
                    {
                        foreach (ResetParameters p in (List<ResetParameters>)callback.Value.Argument)
                        {
                            // Parameters whose reason is Disabled, or that have no reset location,
                            // are dropped without any log entry.
                            if (p.ResetBackupReason != ResetBackupReason.Disabled && p.ResetLocation != null)
                            {
                                // When the mapper returns null, the entry is skipped entirely,
                                // including storing its jobs in the session.
                                ResetParametersBrief brief = new ResetParametersMapper().Map(p);

                                if (brief != null)
                                {
                                    //Saving context information to matching HostName
                                    if (p.Job != null)
                                    {
                                        // The Job and the RetryJob are each stored in the session
                                        // under the brief's JobId, and only when they are not
                                        // null.
                                        Session.Instance.ResetParameterJobs.Add(brief.JobId, p.Job);
                                    }

                                    if (p.RetryJob != null)
                                    {
                                        Session.Instance.ResetParameterRetryJobs.Add(brief.JobId, p.RetryJob);
                                    }

                                    // The list receives a fresh mapping of p, not the brief
                                    // instance whose JobId was used as the session key.
                                    result.Add(new ResetParametersMapper().Map(p));
                                }
                            }
                        }
                    }
                }

                return new StartFromScratchCallbacksResult
                {
                    SimpleResponse = ResponseMapper.MapSuccess(string.Empty),
                    ResetParametersList = result
                };
            }
            catch (Exception e)
            {
                // On failure the list is empty rather than null. Session entries added before the
                // exception stay in place.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return
                    new StartFromScratchCallbacksResult
                    {
                        SimpleResponse = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_015", ServiceReturnResult.Error, ErrorDisplayType.PageAlert,
                            ErrorMessageSeverity.Error),
                        ResetParametersList = new List<ResetParametersBrief>()
                    };
            }
        }
        #endregion

        #region MSP Agent 

        #region MspAgentConflictCallbacks

        /// <summary>
        /// Returns the infrastructure conflict from the first MspAgentConflict callback it finds.
        /// It returns null when there is none or when reading the callback fails.
        /// </summary>
        private MspAgentConflictCallbackResult GetMspAgentConflictCallbacks(Dictionary<string, CallbackArgument> callbacks)
        {
            try
            {
                // A null result means "no conflict", and the caller receives null rather than an
                // empty success response.
                MspAgentConflictCallbackResult result = null;

                foreach (KeyValuePair<string, CallbackArgument> callback in callbacks)
                {
                    if (callback.Value.CallbackType == CallbackArgumentType.MspAgentConflict)
                    {
                        // The payload is cast directly; a wrong type throws and ends in the catch
                        // block, which returns null.
                        MspAgentConflict mspAgentConflict = (MspAgentConflict)callback.Value.Argument;

                        result = new MspAgentConflictCallbackResult()
                        {
                            SimpleResponse = ResponseMapper.MapSuccess(string.Empty),
                            Conflict = mspAgentConflict.InfrastructureConflict
                        };

                        // The loop stops at the first match, so any later MspAgentConflict entries
                        // in enumeration order are ignored.
                        break;
                    }
                }


                return result;
            }
            catch (Exception e)
            {
                // An exception also yields null, which the caller cannot tell apart from the case
                // where there is no conflict.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return null;
            }
        }
        #endregion

        #endregion

    }
}
