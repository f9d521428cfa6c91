/*
 * Turns a batch of callback arguments, keyed by string, into result objects for the user
 * interface. The batch holds instant boot shutdown and ready callbacks, instant boot status
 * updates, completed jobs (whose details are fetched through the agent service) and error
 * messages. Each method picks its entries by CallbackArgumentType and casts Argument to the
 * payload type it expects. Shared state lives on Session.Instance: a queue of pending instant boot
 * ready callbacks, the archived job list and the error report upload flags. Every method catches
 * its own exceptions, traces them through logProvider and returns a fallback result instead of
 * throwing.
 */
using Lannoto.Contracts.Data.InstantBoot;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Mappers.Errors;
using Lannoto.Services.UserInterface.Worker.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Lannoto.Contracts.Data.Callbacks;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Base.Utilities.String;
using Lannoto.Services.Agent.Interface;
using JobBrief = Lannoto.Services.UserInterface.Interface.Dto.JobBrief;
using ErrorMessageSeverity = Lannoto.Services.UserInterface.Worker.Helpers.ErrorMessageSeverity;
using ErrorNotificationMapper = Lannoto.Contracts.Mappers.Errors.ErrorNotificationMapper;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    public partial class UserInterfaceService
    {
        /// <summary>
        /// Reports the shutdown callback found first and at most one instant boot ready callback
        /// per call. Any other ready callbacks are parked in
        /// Session.Instance.InstantBootReadyCallbacks, so later calls hand them out one by one.
        /// </summary>
        private InstantBootCallbackResult GetInstantBootCallbacks(Dictionary<string, CallbackArgument> callbacks)
        {
            try
            {
                // When nothing matches, FirstOrDefault gives a default KeyValuePair whose Value is
                // null, which the check below relies on.
                var manualShutdownCallBack = callbacks.FirstOrDefault(x => x.Value.CallbackType == CallbackArgumentType.InstantBootShutdownCallback);

                var manualShutdown    = false;
                string sessionId      = null;
                string clusterId      = null;
                string virtualMachineSystemId = null;

                if (manualShutdownCallBack.Value != null)
                {
                    var callbackArgument = (manualShutdownCallBack.Value.Argument as InstantBootShutdownCallback);
                    // ManualShutdown takes the ShutdownFailure value; it stays false when the
                    // argument is not an InstantBootShutdownCallback.
                    manualShutdown = (callbackArgument != null && manualShutdownCallBack.Value != null) && callbackArgument.ShutdownFailure;
                    // After a failed cast the null-conditional reads leave the session, cluster
                    // and VM ids null.
                    sessionId      = callbackArgument?.SessionId;
                    clusterId      = callbackArgument?.ClusterId;
                    virtualMachineSystemId = callbackArgument?.VmSystemId;
                }

                // Baseline returned whenever no usable ready callback exists; it still carries the
                // shutdown data gathered above.
                var result = new InstantBootCallbackResult
                                    {
                                        InstantBootCallback = null,
                                        SimpleResponse = ResponseMapper.MapSuccess(),
                                        ManualShutdown = manualShutdown,
                                        SessionId = sessionId,
                                        ClusterId = clusterId,
                                        VirtualMachineSystemId = virtualMachineSystemId,
                                    };

                // Collects every ready callback in this batch, not just one, because the surplus
                // is queued rather than lost.
                var restoreCallBacks = callbacks.Where(
                                                        x => x.Value.CallbackType == CallbackArgumentType.InstantBootCallReady)
                                                                                    .ToList();

                var restoreCallBacksDictionary = new Dictionary<string, CallbackArgument>();

                if (restoreCallBacks.Any())
                {
                    restoreCallBacksDictionary = restoreCallBacks.ToDictionary(x => x.Key, x => x.Value);
                }

                // Merges callbacks left pending by earlier calls. Add throws ArgumentException
                // when a key from this batch is already pending. The catch then returns a success
                // response with no ready callback and no shutdown data.
                foreach (var pair in Session.Instance.InstantBootReadyCallbacks)
                {
                    restoreCallBacksDictionary.Add(pair.Key, pair.Value);
                }

                // Takes whichever entry the dictionary enumerates first. Example: with three
                // entries, one is reported now and two stay queued for the next two calls.
                var restoreCallBack = restoreCallBacksDictionary.FirstOrDefault();

                if (restoreCallBack.Key != null) restoreCallBacksDictionary.Remove(restoreCallBack.Key);

                // Stores what remains back on the session, or a new empty dictionary when the
                // queue is drained.
                Session.Instance.InstantBootReadyCallbacks = restoreCallBacksDictionary.Count > 0 ? restoreCallBacksDictionary : new Dictionary<string, CallbackArgument>();

                // A default pair means nothing was queued or received, so only the baseline
                // applies.
                if (restoreCallBack.Equals(default(KeyValuePair<string, CallbackArgument>))) return result;

                var restoreCallback = restoreCallBack.Value.Argument as InstantBootCallReadySerializable;

                // An entry with the wrong argument type has already been dequeued above, so it is
                // dropped, not retried.
                if (restoreCallback == null) return result;

                ErrorNotificationBrief error = null;

                // The error is mapped only on failure; if the mapper returns null, ErrorMessage
                // stays null while Success is false.
                if (!restoreCallback.Success)
                {
                    var errorMessage = ErrorNotificationMapper.Map(restoreCallback.ErrorMessage, Utilities.ProductName);
                    if (errorMessage != null)
                    {
                        error = errorMessage;
                    }
                }

                InstantBootCallbackBrief instantBootCallbackBrief = new InstantBootCallbackBrief
                                                                        {
                                                                            ActiveInstantBootSessionId = restoreCallback.ActiveInstantBootSessionId,
                                                                            ClusterId                  = restoreCallback.ClusterId,
                                                                            ErrorMessage               = error,
                                                                            Success                    = restoreCallback.Success,
                                                                            VirtualMachineSystemId     = restoreCallback.VirtualMachineSystemId
                                                                        };

                return new InstantBootCallbackResult
                {
                    InstantBootCallback = instantBootCallbackBrief,
                    SimpleResponse = ResponseMapper.MapSuccess(),
                    ManualShutdown = manualShutdown,
                    SessionId = sessionId,
                    ClusterId = clusterId,
                    VirtualMachineSystemId = virtualMachineSystemId,
                };
            }
            catch (Exception ex)
            {
                // Even on an exception the response is reported as success, with no ready callback
                // and no shutdown fields set.
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                return new InstantBootCallbackResult
                {
                    InstantBootCallback = null,
                    SimpleResponse = ResponseMapper.MapSuccess()
                };
            }
        }

        /// <summary>
        /// Converts the first InstantBootStatusReady callback into one status brief per session id
        /// in its Data dictionary.
        /// </summary>
        private InstantBootStatusResult GetInstantBootStatusCallbacks(Dictionary<string, CallbackArgument> callbacks)
        {
            try
            {
                var instantBootStatusResult = new InstantBootStatusResult
                {
                    InstantBootStatuses = null,
                    SimpleResponse = ResponseMapper.MapSuccess()
                };

                var instantBootStatusReadyCallback = callbacks.FirstOrDefault(x => x.Value.CallbackType == CallbackArgumentType.InstantBootStatusReady);

                // With no matching callback, the caller gets a success response with
                // InstantBootStatuses left null rather than an empty list.
                if (instantBootStatusReadyCallback.Equals(default(KeyValuePair<string, CallbackArgument>)))
                    return instantBootStatusResult;

                var instantBootStatusCallback = instantBootStatusReadyCallback.Value.Argument as InstantBootStatusesReadySerializable;

                if (instantBootStatusCallback == null)
                    return instantBootStatusResult;

                var statusResultList = new List<InstantBootStatusBrief>();

                foreach (var kvp in instantBootStatusCallback.Data)
                {
                    // The status enum is passed as its int value; the error is mapped only when
                    // the entry has one.
                    statusResultList.Add(new InstantBootStatusBrief()
                    {
                        SessionId = kvp.Key,
                        Status = (int)kvp.Value.InstantBootStatus,
                        ErrorMessage = kvp.Value.ErrorMessage != null ? Contracts.Mappers.Errors.ErrorNotificationMapper.Map(kvp.Value.ErrorMessage, Utilities.ProductName) : null
                    });
                }


                instantBootStatusResult.InstantBootStatuses = statusResultList;

                return instantBootStatusResult;
            }
            catch (Exception ex)
            {
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                // Unlike the missing-callback case, an exception yields a failed response with a
                // page alert.
                return new InstantBootStatusResult
                {
                    SimpleResponse = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_424", ServiceReturnResult.Fail, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error),
                    InstantBootStatuses = null
                };
            }
        }

        /// <summary>
        /// For each JobReady callback, asks the agent service for that callback's job results using
        /// the session token. Archived jobs replace same-ID entries in the shared archive list and
        /// are mapped for the caller; CDP results are mapped into a second list.
        /// </summary>
        private Tuple<IEnumerable<JobBrief>, IEnumerable<CdpJobBrief>> GetCompletedJobCallbacks(Dictionary<string, CallbackArgument> callbacks, IAgentService agentService)
        {
            // Declared outside the try so the catch can return whatever was gathered before an
            // exception.
            var adaptedArchivedJobs = new List<JobBrief>();
            var cdpJobs             = new List<CdpJobBrief>();

            try
            {
                var completedJobCallbacks = callbacks.Where(pair => pair.Value.CallbackType == CallbackArgumentType.JobReady).ToList();

                foreach (var completedJobCallback in completedJobCallbacks)
                {
                    // The argument is cast directly, so a payload of another type throws
                    // InvalidCastException. That stops the loop, but the catch keeps results from
                    // earlier callbacks.
                    var jobIds = ((List<JobReadyCallback>) completedJobCallback.Value.Argument).Select(readyCallback => readyCallback.JobId).ToList();

                    List<ArchivedJob> archivedJobList;
                    List<VirtualMachineSummaryBackup> cdpJobsResult;

                    // The out lists are read only on Success; otherwise the IDs are traced and the
                    // loop moves to the next callback.
                    if (agentService.GetMultipleJobResults(Session.Instance.SessionToken, jobIds, out archivedJobList, out cdpJobsResult).ReturnResult == ServiceReturnResult.Success)
                    {
                        if (cdpJobsResult != null)
                            cdpJobs.AddRange(cdpJobsResult.Select(cdpResult => JobMapper.ToCdpJobBrief(cdpResult)));

                        // Serializes the find, remove and add steps with any other code that locks
                        // the same list.
                        lock (Session.Instance.ArchiveList)
                        {
                            if (archivedJobList != null && archivedJobList.Any())
                            {
                                foreach (var archivedJob in archivedJobList)
                                {
                                    var jobId = archivedJob.ID;

                                    // The match ignores case. Example: a stored "ABC" matches an
                                    // incoming "abc".
                                    var duplicateJobs = Session.Instance.ArchiveList
                                                       .Where(x => x.ID.Equals(jobId, StringComparison.OrdinalIgnoreCase));

                                    // Materializing the IDs before RemoveAll is required, because
                                    // modifying the list while the lazy query enumerates it would
                                    // throw. In the example, ["ABC"] is captured, "ABC" is removed
                                    // and the incoming "abc" is added.
                                    var duplicateJobIds = duplicateJobs.Select(duplicateJob => duplicateJob.ID).ToList();

                                    Session.Instance.ArchiveList.RemoveAll(x => duplicateJobIds.Contains(x.ID));
                                    Session.Instance.ArchiveList.Add(archivedJob);

                                    // Each archived job is both stored on the session and mapped
                                    // for the returned list.
                                    adaptedArchivedJobs.Add(JobMapper.MapArchived(archivedJob, logProvider));
                                }
                            }
                        }
                    }
                    else
                    {
                        logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, $"Could not retrieve Archived Job for Job IDs {StringUtilities.Join(",", jobIds)}");
                    }
                }

                return new Tuple<IEnumerable<JobBrief>, IEnumerable<CdpJobBrief>>(adaptedArchivedJobs, cdpJobs);
            }
            catch (Exception ex)
            {
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                return new Tuple<IEnumerable<JobBrief>, IEnumerable<CdpJobBrief>>(adaptedArchivedJobs, cdpJobs);
            }
        }

        /// <summary>
        /// Flattens the ErrorMessage lists from every matching callback into one list of mapped
        /// notifications.
        /// </summary>
        private ErrorCallbacksResult GetErrorCallbacks(Dictionary<string, CallbackArgument> callbacks)
        {
            try
            {
                 // ToList forces evaluation inside the try. A failed cast in any callback
                 // therefore fails the whole result, not just that entry.
                 return new ErrorCallbacksResult 
                                    {
                                        SimpleResponse           = ResponseMapper.MapSuccess(),
                                        ErrorNotifications       = callbacks.Where(pair => pair.Value.CallbackType == CallbackArgumentType.ErrorMessage)
                                                                            .SelectMany(pair => ((List<ErrorMessage>) pair.Value.Argument).Select(x => ErrorNotificationMapper.Map(x, Utilities.ProductName)))
                                                                            .ToList()
                                    };
            }
            catch (Exception exception)
            {
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, exception);
                return new ErrorCallbacksResult
                {
                    SimpleResponse     = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_012", ServiceReturnResult.Fail, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error),
                    ErrorNotifications = null
                };
            }
        }

        /// <summary>
        /// One-shot read: clearing the ready flag means a completed upload is reported once;
        /// otherwise null is returned.
        /// </summary>
        private ErrorReportUploadResult GetErrorReportUploadCallbackResult()
        {
            try
            {
                // The flag is read and then cleared as two separate steps, with no lock taken
                // here.
                if (Session.Instance.ErrorReportUploadReady)
                {
                    Session.Instance.ErrorReportUploadReady = false;
                    return new ErrorReportUploadResult
                    {
                        SimpleResponse = ResponseMapper.MapSuccess(),
                        Result = Session.Instance.ErrorReportUploadSuccess
                    };
                }
                return null;
            }
            catch (Exception ex)
            {
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                return null;
            }
        }

        /// <summary>
        /// Reports progress on every call while the upload is in progress, without clearing any
        /// state; returns null when no upload is running.
        /// </summary>
        private ErrorReportUploadProgress GetErrorReportUploadCallbackProgress()
        {
            try
            {
                if (Session.Instance.ErrorReportUploadInProgress)
                {
                    // The progress pair stores the percentage as its Key and the activity as its
                    // Value.
                    return new ErrorReportUploadProgress
                    {
                        SimpleResponse = ResponseMapper.MapSuccess(),
                        ProgressPercentage = Session.Instance.ErrorReportUploadProgress.Key,
                        Activity = Session.Instance.ErrorReportUploadProgress.Value
                    };
                }
                return null;
            }
            catch (Exception ex)
            {
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                return null;
            }
        }
    }
}
