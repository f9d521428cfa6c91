/*
 * These methods turn the string-keyed dictionary of callback arguments from a heartbeat into
 * result objects for the UI. Each scans the dictionary for its own CallbackArgumentType, casts the
 * Argument to the expected serializable type and maps it into brief DTOs with a SimpleResponse.
 * Several read or write shared state on Session.Instance: the local error report fields, the
 * installing list, and the reset job maps. Exceptions are logged through logProvider. The error
 * report and MSP conflict methods then return null, while the others return a result with a
 * failure response.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Lannoto.Agent.Interface;
using Lannoto.Agent.Interface.Data;
using Lannoto.Agent.Proxy;
using Lannoto.Audit.Interface;
using Lannoto.Audit.Interface.Dto;
using Lannoto.Backup.Interface;
using Lannoto.Backup.Interface.Dto;
using Lannoto.Base;
using Lannoto.Base.IO;
using Lannoto.Base.Security.KeyHandling;
using Lannoto.Base.Security.Response;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.Net;
using Lannoto.Base.Utilities.Networking;
using Lannoto.Contracts.Data.Backups;
using Lannoto.Contracts.Data.Callbacks;
using Lannoto.Contracts.Data.Configuration;
using Lannoto.Contracts.Data.Enum;
using Lannoto.Contracts.Data.Reset;
using Lannoto.Contracts.Data.Warnings;
using Lannoto.Contracts.Interfaces.Configuration;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Installer.Interface;
using Lannoto.Installer.Interface.Dto;
using Lannoto.Providers;
using Lannoto.Resources.Strings;
using Lannoto.UI.Service.Helpers;
using Lannoto.UI.Service.Interface;
using Lannoto.UI.Service.Interface.Dto;
using Lannoto.UI.Service.Mappers;
using Lannoto.UI.Service.Providers;
using Comparer = Lannoto.Audit.Interface.Comparer;
using Paths = Lannoto.Base.IO.Paths;
using Lannoto.Contracts.Data.MspClient;
using SslVerificationType = Lannoto.UI.Service.Interface.Dto.SslVerificationType;
using Newtonsoft.Json;
using Lannoto.Contracts.Data.Installers;
using Lannoto.UI.Service.Assemblers;
using Lannoto.Contracts.Data.Hyperv;
using Lannoto.Agent.Interface.Dto;

namespace Lannoto.UI.Service
{
    public partial class UserInterfaceService : IUserInterfaceService
    {
        #region ErrorReport
        /// <summary>
        /// Returns a finished error report: first one generated on this machine and recorded in
        /// Session, otherwise one reported by a ReportCompleted callback. Null means no result this
        /// time, which covers nothing pending, a transfer still running, a remote transfer just
        /// started, or an exception, so callers must keep polling on null.
        /// </summary>
        private ErrorReportGenerationResult GetErrorReportGenerationCallbackResult(Dictionary<string, CallbackArgument> callbacks)
        { 
            try
            {
                //Local generation
                if (Session.Instance.LocalErrorReportReady)
                {
                    // The path and result are copied before the session fields are cleared, so a
                    // local report is delivered once. Later heartbeats skip this branch until
                    // LocalErrorReportReady is set again.
                    string path = Session.Instance.LocalErrorReportPath; bool result = Session.Instance.LocalErrorReportResult;
                    Session.Instance.LocalErrorReportReady = false;
                    Session.Instance.LocalErrorReportPath = null;
                    Session.Instance.LocalErrorReportResult = false;
                    string directoryName = null;
                    // A null or empty path leaves DirectoryPath null, while FullPath still carries
                    // whatever value was stored.
                    if (!string.IsNullOrEmpty(path))
                    { directoryName = Paths.GetDirectoryName(path); }
                    return new ErrorReportGenerationResult
                       {
                           SimpleResponse = ResponseMapper.MapSuccess(string.Empty),
                           Result = result,
                           DirectoryPath = directoryName,
                           FullPath = path,
                       };
                }

                //Remote generation
                var cb = callbacks.FirstOrDefault(x => x.Value.CallbackType == CallbackArgumentType.ReportCompleted);
                // FirstOrDefault on a dictionary yields a default KeyValuePair whose Value is null
                // when no ReportCompleted callback exists. Only the first match is used.
                if (cb.Value == null)
                { return null; }
                // A direct cast, so an argument of another type throws InvalidCastException, and
                // the catch below turns it into a null return.
                var reportCompleted = (Lannoto.Contracts.Data.ErrorReport.ReportCompletedSerializable)cb.Value.Argument;

                // While the report is still being transferred it is not final, so null makes the
                // caller wait for a later heartbeat.
                if (reportCompleted.ReportDetails.Status == Contracts.Data.ErrorReport.ReportStatus.TransferInProgress)
                { return null; }

                // The agent's report details go into the session before the local or remote
                // decision, so they are stored in both cases.
                Session.Instance.AgentErrorReportDetails = reportCompleted.ReportDetails;

                // When the agent's server address is one of this machine's own addresses, the
                // report directory is already on the local file system and can be returned
                // directly.
                if (NetworkingUtilities.IsLocalIpAddress(Session.Instance.Connection.ServerAddress))
                {
                    //Agent is located locally to the user. The report is already on this machine.
                    var reportDetails = reportCompleted.ReportDetails;
                    string directoryName = null;
                    // DirectoryPath is derived from the Directory value in the same way as the
                    // local path above, and stays null when Directory is empty.
                    if (!string.IsNullOrEmpty(reportDetails.Directory))
                    { directoryName = Paths.GetDirectoryName(reportDetails.Directory); }
                    // The in-progress flag is cleared only on this local path, and Result is true
                    // for every status except ReportCreationFailed.
                    Session.Instance.ErrorReportGenerationInProgress = false;
                    return new ErrorReportGenerationResult
                    {
                        SimpleResponse = ResponseMapper.MapSuccess(string.Empty),
                        Result = reportDetails.Status != Contracts.Data.ErrorReport.ReportStatus.ReportCreationFailed,
                        DirectoryPath = directoryName,
                        FullPath = reportDetails.Directory,
                    };
                }

                //Agent is located remotely to the user. Transfer the result to this machine.
                TransferErrorReportAsync();
                // The transfer call's outcome is not used here, so this heartbeat yields no report
                // and the in-progress flag stays set.
                return null;
            }
            catch (Exception exception)
            {
                // A failure returns the same null as "not ready yet", so the caller cannot tell
                // the two apart.
                logProvider.Trace(MethodInfo.GetCurrentMethod().Name, exception);
                return null;
            }
        }
        #endregion

        #region Update Available
        /// <summary>
        /// Builds the update notification for the UI when an UpdateAvailableDetails callback is
        /// present. It asks the agent for the user's two notification preferences and combines them
        /// with the callback's version and download link.
        /// </summary>
        private UpdateAvailableCallbackResult GetUpdateAvailableCallbackResult(Dictionary<string, CallbackArgument> callbacks)
        {
            try
            {
                // This default is a success with no brief. Every early exit returns it, so the UI
                // sees "nothing to show" rather than an error.
                var result = new UpdateAvailableCallbackResult
                {
                    CheckForUpdatesBrief = null,
                    SimpleResponse = ResponseMapper.MapSuccess(string.Empty),
                };

                // SingleOrDefault throws when more than one UpdateAvailableDetails callback
                // exists. The catch then returns the fail response with code 347.
                var checkDetailsCallback = callbacks.SingleOrDefault(x => x.Value.CallbackType == CallbackArgumentType.UpdateAvailableDetails);
                // A KeyValuePair is a struct, so "not found" is detected by comparing with its
                // default rather than with null.
                if (checkDetailsCallback.Equals(default(KeyValuePair<string, CallbackArgument>)))
                {
                    return result;
                }

                // The as-cast gives null instead of throwing when the argument has another type,
                // and that case is logged and handled next.
                var updateDetails = checkDetailsCallback.Value.Argument as Lannoto.Contracts.Data.Updates.CheckForUpdateDetails;

                if (updateDetails == null)
                {
                    logProvider.Trace(MethodInfo.GetCurrentMethod().Name, "A new update is available but it's arguments casted as null");
                    return result;
                }

                // Both return objects are created up front so their ReturnResult can be read after
                // OpenConnection, even if the delegate never assigns them.
                var checkForFutureResult = new AgentServiceReturn();
                var waitSevenDaysResult = new AgentServiceReturn();
                bool checkForFutureState = false;
                bool waitSevenDaysState = false;
                // The delegate runs against the agent proxy with a normal timeout and writes its
                // answers into the captured locals.
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                    delegate(IAgentService agent, object current, object[] param, object[] valWithinWfSession)
                        {
                            // The wait-seven-days setting is requested only if this first call
                            // succeeds. Otherwise waitSevenDaysResult keeps its initial object.
                            checkForFutureResult = agent.GetCheckForFutureOnUpdateNotificationInUi();
                            if (checkForFutureResult.ReturnResult == AgentServiceReturnResult.Success)
                            {
                                // This assumes ReturnObject holds a boxed bool, and the unboxing
                                // cast throws for any other type.
                                checkForFutureState = (bool)checkForFutureResult.ReturnObject;
                                waitSevenDaysResult = agent.GetWaitSevenDaysOnUpdateNotificationInUi();
                                if (waitSevenDaysResult.ReturnResult == AgentServiceReturnResult.Success)
                                {
                                    waitSevenDaysState = (bool)waitSevenDaysResult.ReturnObject;
                                }
                            }
                        }, ageentTimeoutType: AgentServiceClientManager.AgentServiceTimeoutType.Normal);

                // Both calls must succeed, and either one failing drops the notification. For
                // example, if the first call succeeds and the second fails, the default result is
                // returned and nothing is shown.
                if (checkForFutureResult.ReturnResult != AgentServiceReturnResult.Success || waitSevenDaysResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    logProvider.Trace(MethodInfo.GetCurrentMethod().Name, "A new update is available but user selection retrieval failed");
                    return result;
                }

                // RequiresUpdate is set to true without comparing versions. CurrentVersion comes
                // from the session and VersionCandidate from the callback.
                var checkForUpdates = new CheckForUpdatesBrief
                                      {
                                          CurrentVersion = Session.Instance.ProductVersion,
                                          VersionCandidate = updateDetails.LatestVersion,
                                          RequiresUpdate = true,
                                          DownloadLink = updateDetails.DownloadLink,
                                          UpdateGlobals = new UpdateGlobalsBrief
                                          {
                                              CheckForFuture = checkForFutureState,
                                              WaitSevenDays = waitSevenDaysState,
                                          }
                                      };

                logProvider.Trace(MethodInfo.GetCurrentMethod().Name, "A new update is available and the object was populated successfully");
                return new UpdateAvailableCallbackResult
                {
                    CheckForUpdatesBrief = checkForUpdates,
                    SimpleResponse = ResponseMapper.MapSuccess(string.Empty),
                };
            }
            catch (Exception exception)
            {
                logProvider.Trace(MethodInfo.GetCurrentMethod().Name, exception);
                // This is the only path that reports a failure (code 347). Missing details, a bad
                // cast or a failed preference lookup still count as success with a null brief.
                return new UpdateAvailableCallbackResult
                           {
                               CheckForUpdatesBrief = null,
                               SimpleResponse = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_347", AgentServiceReturnResult.Fail, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error),
                           };
            }
        }
        #endregion

        #region Localhost installer callbacks
        /// <summary>
        /// Gathers installer progress as host address and activity pairs from every Installer
        /// callback in the dictionary. A host listed several times gets several pairs.
        /// </summary>
        private AgentInstallerProgressCallbacksResult GetAgentInstallerProgressCallbacks(Dictionary<string, CallbackArgument> callbacks)
        {
            try
            {
                var installerProgress = new List<KeyValuePair<string, string>>();

                foreach (var callback in callbacks)
                {
                    if (callback.Value.CallbackType == CallbackArgumentType.Installer)
                    {
                        // The argument must be a List<InstallProgressSerializable>. Any other type
                        // throws, and the catch returns failure code 013 with a null list.
                        var progress = (List<InstallProgressSerializable>)callback.Value.Argument;

                        foreach (var progressItem in progress)
                        {
                            installerProgress.Add(new KeyValuePair<string, string>(progressItem.HostAddress, progressItem.Activity));
                        }
                    }
                }

                //Hosts still marked as installing but without a progress entry get a progress entry as well
                foreach (var installing in Session.Instance.InstallingList)
                {
                    // Only hosts still flagged true in InstallingList get a placeholder. For
                    // example, with InstallingList {A:true, B:true, C:false} and progress only for
                    // A, B gets str_Configuring_Host and C gets nothing.
                    if (installing.Value)
                    {
                        // This checks against the pairs gathered so far, so a host that already
                        // has real progress keeps it and no placeholder is added.
                        if (installerProgress.All(x => x.Key != installing.Key))
                        {
                            installerProgress.Add(new KeyValuePair<string, string>(installing.Key, UiStrings.str_Configuring_Host));
                        }
                    }
                }

                return new AgentInstallerProgressCallbacksResult
                           {
                               SimpleResponse = ResponseMapper.MapSuccess(string.Empty),
                               InstallerProgress = installerProgress,
                           };

            }
            catch (Exception exception)
            {
                logProvider.Trace(MethodInfo.GetCurrentMethod().Name, exception);
                return new AgentInstallerProgressCallbacksResult
                           {
                               SimpleResponse = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_013", AgentServiceReturnResult.Fail, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error),
                               InstallerProgress = null,
                           };
            }
        }

        /// <summary>
        /// Turns every InstallerCompleted callback into one InstallerOutcomeBrief per host and
        /// marks each reported host as installing in progress through HostIssue.
        /// </summary>
        private AgentInstallerCompletedCallbacksResult GetAgentInstallerCompleteCallbacks(Dictionary<string, CallbackArgument> callbacks)
        {
            try
            {
                var installerOutcome = new List<InstallerOutcomeBrief>();

                foreach (var callback in callbacks)
                {
                    if (callback.Value.CallbackType == CallbackArgumentType.InstallerCompleted)
                    {
                        var outcome = (List<InstallCompletedSerializable>)callback.Value.Argument;
                        foreach (var outcomeItem in outcome)
                        {
                            // Empty briefs are the defaults, so a host without an error gets the
                            // values of an empty item for Details and Solution, and an empty brief
                            // for Error.
                            var outcomeDetails = new ErrorNotificationItemBrief();
                            var outcomeError = new ErrorNotificationBrief();
                            if (outcomeItem.Error != null)
                            {
                                //set the details + solution
                                outcomeError = ErrorNotificationMapper.Map(outcomeItem.Error, logProvider);
                                // Only the first notification item supplies Details and Solution,
                                // while the fully mapped error is still attached as Error.
                                if (outcomeError.ErrorNotificationItems.Any())
                                {
                                    outcomeDetails = outcomeError.ErrorNotificationItems.First();
                                }
                            }

                            installerOutcome.Add(new InstallerOutcomeBrief()
                                                 {
                                                     HostAddress = outcomeItem.HostAddress,
                                                     Success = outcomeItem.Outcome,
                                                     Details = outcomeDetails.ErrorText,
                                                     Solution = outcomeDetails.SolutionText,
                                                     Error = outcomeError
                                                 });
                            //Mark the host as pending since the backup job may run before we actually have configuration data
                            Helpers.HostIssue.InstallingInProgress(new List<string> { outcomeItem.HostAddress });
                        }
                    }
                }

                // The returned list follows the callback enumeration order and can hold several
                // entries for the same host.
                return new AgentInstallerCompletedCallbacksResult
                           {
                               SimpleResponse = ResponseMapper.MapSuccess(string.Empty),
                               InstallerOutcome = installerOutcome,
                           };

            }
            catch (Exception exception)
            {
                logProvider.Trace(MethodInfo.GetCurrentMethod().Name, exception);
                return new AgentInstallerCompletedCallbacksResult
                           {
                               SimpleResponse = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_014", AgentServiceReturnResult.Fail, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error),
                               InstallerOutcome = null,
                           };
            }
        }
        #endregion

        #region VSS Integration
        /// <summary>
        /// Does the same as the agent installer completion mapping but for VssInstallerCompleted
        /// callbacks. Entries are identified by HostId and VirtualMachineSystemId, and no host is
        /// marked as installing.
        /// </summary>
        private VssAgentInstallerCompletedCallbacksResult GetVssAgentInstallerCompleteCallbacks(Dictionary<string, CallbackArgument> callbacks)
        {
            try
            {
                var installerOutcome = new List<VssAgentInstallerOutcomeBrief>();

                foreach (var callback in callbacks)
                {
                    if (callback.Value.CallbackType == CallbackArgumentType.VssInstallerCompleted)
                    {
                        var outcome = (List<VssAgentInstallCompletedSerializable>)callback.Value.Argument;
                        foreach (var outcomeItem in outcome)
                        {
                            // Empty defaults keep the Details fallback and the Solution read free
                            // of null checks when an outcome has no error.
                            var outcomeDetails = new ErrorNotificationItemBrief();
                            var outcomeError = new ErrorNotificationBrief();
                            if (outcomeItem.Error != null)
                            {
                                //set the details + solution
                                outcomeError = ErrorNotificationMapper.Map(outcomeItem.Error, logProvider);
                                if (outcomeError.ErrorNotificationItems.Any())
                                {
                                    outcomeDetails = outcomeError.ErrorNotificationItems.First();
                                }
                            }

                            // Details falls back to str_Failed_to_Push_Guest_Agent whenever
                            // ErrorText is empty, so Details is never empty, even for entries
                            // whose Success is true.
                            installerOutcome.Add(new VssAgentInstallerOutcomeBrief()
                            {
                                HostId = outcomeItem.HostId,
                                VirtualMachineSystemId = outcomeItem.VirtualMachineSystemId,
                                Success = outcomeItem.Outcome,
                                Details = string.IsNullOrEmpty(outcomeDetails.ErrorText) ? UiStrings.str_Failed_to_Push_Guest_Agent : outcomeDetails.ErrorText,
                                Solution = outcomeDetails.SolutionText,
                                Error = outcomeError
                            });
                        }
                    }
                }

                // An outcome list with no matching callbacks is empty, not null. Null appears only
                // on the failure path with code 404.
                return new VssAgentInstallerCompletedCallbacksResult
                {
                    SimpleResponse = ResponseMapper.MapSuccess(string.Empty),
                    InstallerOutcome = installerOutcome,
                };

            }
            catch (Exception exception)
            {
                logProvider.Trace(MethodInfo.GetCurrentMethod().Name, exception);
                return new VssAgentInstallerCompletedCallbacksResult
                {
                    SimpleResponse = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_404", AgentServiceReturnResult.Fail, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error),
                    InstallerOutcome = null,
                };
            }
        }
        #endregion

        #region Reset Callbacks
        /// <summary>
        /// Builds the reset choices for the UI from Reset callbacks. It also records each entry's
        /// Job and RetryJob in session maps keyed by the mapped JobId, so they can be found again
        /// later by that id.
        /// </summary>
        private StartFromScratchCallbacksResult GetStartFromScratchCallbacks(Dictionary<string, CallbackArgument> callbacks)
        {
            try
            {
                var resetParametersBriefList = new List<ResetParametersBrief>();

                foreach (var callback in callbacks)
                {
                    if (callback.Value.CallbackType == CallbackArgumentType.Reset)
                    {
                        var restores = (List<ResetParameters>)callback.Value.Argument;
                        // Each ResetParameters entry is checked on its own, and the callback
                        // argument must be a List<ResetParameters>.
                        foreach (var rp in restores)
                        {
                            //Not relevant for this iteration of Reset
                            if (rp.ResetBackupReason == ResetBackupReason.HostBackup || rp.ResetLocation == null)
                            { continue; }

                            // When the mapper returns null, the entry is skipped completely, so no
                            // jobs are stored and nothing is listed.
                            var rpb = new ResetParametersMapper().Map(rp);
                            if (rpb != null)
                            {
                                if (rp.Job != null)
                                {
                                    // Dictionary.Add throws on a JobId that is already present,
                                    // for example the same reset arriving on two heartbeats. The
                                    // catch then returns code 015, and any entries added before
                                    // the throw stay in the session maps.
                                    Session.Instance.ResetParameterJobs.Add(rpb.JobId, rp.Job);
                                }
                                if (rp.RetryJob != null)
                                {
                                    Session.Instance.ResetParameterRetryJobs.Add(rpb.JobId, rp.RetryJob);
                                }
                                // The list entry comes from a second Map call on the same rp, so
                                // it is a different object from rpb, whose JobId keyed the session
                                // maps.
                                resetParametersBriefList.Add(new ResetParametersMapper().Map(rp));
                            }
                        }
                    }
                }

                return new StartFromScratchCallbacksResult
                           {
                               SimpleResponse = ResponseMapper.MapSuccess(string.Empty),
                               ResetParametersList = resetParametersBriefList,
                           };

            }
            catch (Exception exception)
            {
                logProvider.Trace(MethodInfo.GetCurrentMethod().Name, exception);
                // On failure the list is empty rather than null, so callers can enumerate it
                // without a null check.
                return new StartFromScratchCallbacksResult
                           {
                               SimpleResponse = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_015", AgentServiceReturnResult.Fail, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error),
                               ResetParametersList = new List<ResetParametersBrief>(),
                           };
            }
        }
        #endregion

        #region MSP CLIENT
        /// <summary>
        /// Returns the infrastructure conflict from the first MspAgentConflict callback found. It
        /// returns null when there is none, so callers must treat null as "no conflict reported".
        /// </summary>
        private MspAgentConflictCallbackResult GetMspAgentConflictCallbacks(Dictionary<string, CallbackArgument> callbacks)
        {
            try
            {
                MspAgentConflictCallbackResult result = null;

                foreach (var callback in callbacks)
                {
                    if (callback.Value.CallbackType == CallbackArgumentType.MspAgentConflict)
                    {
                        // A direct cast, so an argument of another type throws, and the catch logs
                        // it and returns null.
                        var conflict = (MspAgentConflict)callback.Value.Argument;
                        result = new MspAgentConflictCallbackResult
                                 {
                                     SimpleResponse = ResponseMapper.MapSuccess(string.Empty),
                                     Conflict = conflict.InfrastructureConflict
                                 };
                        // Stopping at the first match means any further conflict callbacks in the
                        // same heartbeat are ignored, and which one comes first depends on
                        // dictionary enumeration order.
                        break;
                    }
                }

                return result;
            }
            catch (Exception exception)
            {
                logProvider.Trace(MethodInfo.GetCurrentMethod().Name, exception);
                // A failure also returns null and cannot be told apart from "no conflict", unlike
                // the installer methods, which return a fail response.
                return null;
            }
        }
        #endregion
    }
}
