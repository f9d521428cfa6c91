/*
 * These methods let the UI work with the agent service. Each one opens a connection through
 * this.proxy using the session's connection details, calls agent operations with the session token
 * inside the callback, and turns the outcome into a SimpleResponse whose payload is JSON. Values
 * produced in the callback are written to locals declared before OpenConnection and read after it
 * returns. Unexpected exceptions are logged with logProvider.Trace and mapped to their own error
 * code. Session.Instance is shared state across calls: ErrorsQueryToken is obtained and refreshed
 * by the notification methods and reused by GetErrorHistory, and ErrorList grows over calls as new
 * error messages arrive.
 */
using Lannoto.Agent.Interface.Data;
using Lannoto.Agent.Proxy;
using Lannoto.Base.Exceptions;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Messages;
using Lannoto.UI.Service.Helpers;
using Lannoto.UI.Service.Interface.Dto;
using Lannoto.UI.Service.Mappers;
using Lannoto.Agent.Utilities.Queue;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Mappers;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Lannoto.Agent.Utilities;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Properties.ConfigurationTypes;
using Lannoto.Resources.Strings;
using Lannoto.UI.Service.Interface.Enums;
using Lannoto.Contracts.Data.Transfer;
using Lannoto.Base.Security;
using Lannoto.Resources.Strings.Logger;
using Lannoto.Contracts.Data.ServiceCommunication;
using System.Diagnostics;
using Lannoto.Contracts.Data.VmOverview;
using Lannoto.Agent.Interface.Data.ReturnResults;
using Lannoto.Contracts.Data.Security;
using Lannoto.Agent.Utilities.Queue.QueueTaskResults;

namespace Lannoto.UI.Service
{
    public partial class UserInterfaceService
    {
        /// <summary>
        /// Asks the agent for summaries of the selected VMs and maps each one to a
        /// BackupSettingsBrief. The payload is the JSON list of briefs, and it stays an empty list
        /// when the agent reports a failure.
        /// </summary>
        public SimpleResponse GetVmBackupSettings(List<ClusterVmIdentifierBrief> clusterVmIdentifiers)
        {
            try
            {
                var result = new List<BackupSettingsBrief>();

                var selectedVms = new List<ClusterVmIdentifier>();
                // A null argument leaves selectedVms as an empty list, and that empty list is
                // still sent to the agent. What an empty selection means is decided by the agent,
                // not here.
                if (clusterVmIdentifiers != null)
                {
                    selectedVms = HostMapper.Map(clusterVmIdentifiers);
                }

                AgentServiceReturn vmResults = null;
                IEnumerable<VirtualMachineSummary> virtualMachineSummaries = new List<VirtualMachineSummary>();
                this.proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        // The out argument is written to the captured local, which is how the
                        // summaries reach the code after OpenConnection. If the callback does not
                        // run, vmResults stays null and reading it below throws, which the catch
                        // turns into the _111 failure.
                        vmResults = serviceProxy.GetVirtualMachineSummary(Session.Instance.SessionToken, selectedVms, out virtualMachineSummaries);
                    });

                if (vmResults.ReturnResult == AgentServiceReturnResult.Success)
                {
                    // The method group maps each summary to exactly one brief, keeping the order
                    // the agent returned them in.
                    result.AddRange(virtualMachineSummaries.Select(VirtualMachineSummaryMapper.MapVmBackupSettings));

                    return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(result));
                }

                // The failure response still carries the serialized list, which is empty at this
                // point. It also passes logProvider, the method name and the full agent return to
                // MapFail.
                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_110",
                    vmResults.ReturnResult,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Warning,
                    new JsonSerializer().Serialize(result),
                    logProvider,
                    MethodBase.GetCurrentMethod().Name,
                    vmResults);
            }
            catch (Exception ex)
            {
                // This path logs on its own and gives MapFail no logger. It uses NotSet because no
                // agent result is available.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_111",
                    AgentServiceReturnResult.NotSet,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error,
                    string.Empty);
            }
        }

        /// <summary>
        /// Calls the retention notification flag operation with false and discards its out value.
        /// </summary>
        public SimpleResponse SetRetentionNotificationSeen()
        {
            try
            {
                this.proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        // The agent's return result is ignored, so success is reported whenever no
                        // exception escapes.
                        serviceProxy.RetentionNotificationFlag(Session.Instance.SessionToken, false, out _);
                    });

                return ResponseMapper.MapSuccess(string.Empty);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                // The failure payload is a serialized false, the same shape
                // HasDefaultRetentionDays returns when it succeeds.
                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_114",
                    AgentServiceReturnResult.NotSet,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error,
                    new JsonSerializer().Serialize(false));
            }
        }

        /// <summary>
        /// Returns a JSON boolean that is true when at least one configured VM still uses a
        /// retention of 14 days. With offsite set it checks the secondary retention instead of the
        /// primary one. The result is forced to false when the flag call reports dismissed.
        /// </summary>
        public SimpleResponse HasDefaultRetentionDays(bool offsite)
        {
            try
            {
                AgentServiceReturn serviceResponse = null;
                // Both flags start false, so any path that never sets them yields false.
                var dismissed = false;
                var hasDefault = false;

                this.proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        serviceResponse = serviceProxy.ConfigGetVirtualMachines(Session.Instance.SessionToken,
                                out var hyperVs);

                        if (serviceResponse.ReturnResult == AgentServiceReturnResult.Success)
                        {
                            // The cast reuses the sequence if it is already a list; otherwise
                            // ToList materializes it once before the loop.
                            var vms = hyperVs as IList<Contracts.Data.Config.VirtualMachine> ?? hyperVs.ToList();
                            foreach (var vm in vms)
                            {
                                // When offsite is true, only SecondaryRetentionDays is tested, and
                                // continue skips the primary check. For example, a VM with
                                // RetentionDays 14 and SecondaryRetentionDays 30 does not count in
                                // offsite mode.
                                if (offsite)
                                {
                                    if (vm.BackupSettings.SecondaryRetentionDays != 14)
                                    {
                                        continue;
                                    }
                                    hasDefault = true;
                                    break;
                                }

                                // This check is reached only when offsite is false. The loop stops
                                // at the first match.
                                if (vm.BackupSettings.RetentionDays == 14)
                                {
                                    hasDefault = true;
                                    break;
                                }
                            }
                            // The flag operation is called here with true, whereas
                            // SetRetentionNotificationSeen passes false. It runs only after the VM
                            // list was read successfully. Its result replaces serviceResponse, so
                            // the check below reflects this later call.
                            serviceResponse = serviceProxy.RetentionNotificationFlag(Session.Instance.SessionToken, true, out dismissed);
                        }
                    });

                if (serviceResponse.ReturnResult == AgentServiceReturnResult.Success)
                {
                    // A dismissed flag overrides the scan. For example, hasDefault true with
                    // dismissed true gives "false", and hasDefault true with dismissed false gives
                    // "true".
                    return dismissed ?
                         ResponseMapper.MapSuccess(new JsonSerializer().Serialize(false))
                        : ResponseMapper.MapSuccess(new JsonSerializer().Serialize(hasDefault));
                }

                // Reached when either agent call returned a non-success result. The payload is
                // empty in that case.
                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_115",
                    serviceResponse.ReturnResult,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error,
                    string.Empty,
                    logProvider,
                    MethodBase.GetCurrentMethod().Name,
                    serviceResponse);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_116",
                    AgentServiceReturnResult.NotSet,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error,
                    new JsonSerializer().Serialize(false));
            }
        }

        /// <summary>
        /// Serves one DataTables page of archived operations, optionally limited to one hypervisor
        /// type. The payload is a serialized DataTableResponse.
        /// </summary>
        public SimpleResponse GetArchivedOperations(string options, bool includeVmWare, bool includeHyperV)
        {
            // Declared outside the try so the catch can still serialize an empty response.
            var result = new DataTableResponse();
            try
            {
                // options is a JSON array of DataTables parameter items. The mapper fills
                // optionsObj in place through ref.
                var deserial = new JsonSerializer().Deserialize<List<DataTablesParametersItem>>(options);
                var optionsObj = new ArchivedOperationsQueryParameters();
                ArchivedOperationsQueryParametersMapper.Map(ref optionsObj, deserial);

                var totalRecords = 0;
                var totalRecordsDisplay = 0;
                var jobs = new List<ArchivedJob>();
                AgentServiceReturn jobsResult = null;

                // If both flags agree, the type stays NotSet; if only one flag is set, that host
                // type is used. For example, VMware true and HyperV false gives VMWare, and both
                // false gives NotSet, the same as both true.
                var hostType = HostType.NotSet;
                if (!includeVmWare || !includeHyperV)
                {
                    if (includeVmWare)
                    {
                        hostType = HostType.VMWare;
                    }
                    else if (includeHyperV)
                    {
                        hostType = HostType.HyperV;
                    }
                }

                this.proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        jobsResult = serviceProxy.GetArchivedOperations(
                            Session.Instance.SessionToken,
                            optionsObj,
                            hostType,
                            out totalRecords,
                            out totalRecordsDisplay,
                            out jobs);
                    });

                if (jobsResult.ReturnResult == AgentServiceReturnResult.Success)
                {
                    // Drops jobs whose OperationType fails MappingExtensions.IsValid before they
                    // are mapped.
                    var filteredJobs = jobs.Where(job => MappingExtensions.IsValid(job.OperationType)).ToList();
                    // When anything was dropped, totalRecords becomes the number of surviving jobs
                    // on this page rather than the agent's total, and totalRecordsDisplay is left
                    // unchanged. For example, a total of 250 with 10 jobs on the page, 2 of them
                    // invalid, yields totalRecords 8.
                    if (filteredJobs.Count < jobs.Count())
                    {
                        totalRecords = filteredJobs.Count;
                    }

                    jobs = filteredJobs;
                    // SEcho is passed through so the DataTables client can match this reply to its
                    // request.
                    result = DataTablesResponseMapper.MapArchivedOperationsList(jobs.ToList(), totalRecords, totalRecordsDisplay, optionsObj.SEcho, logProvider);
                }

                // On failure, result is still the empty DataTableResponse created at the start,
                // and it is sent as the payload.
                if (jobsResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_117",
                        jobsResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Warning,
                        new JsonSerializer().Serialize(result),
                        logProvider,
                        MethodBase.GetCurrentMethod().Name,
                        jobsResult);
                }

                return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(result));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_118",
                    AgentServiceReturnResult.NotSet,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error,
                    new JsonSerializer().Serialize(result));
            }
        }

        /// <summary>
        /// Serves one DataTables page of error history. It passes the ErrorsQueryToken that the
        /// notification methods below obtain and store in the session.
        /// </summary>
        public SimpleResponse GetErrorHistory(string options)
        {
            var result = new DataTableResponse();
            try
            {
                var deserial = new JsonSerializer().Deserialize<List<DataTablesParametersItem>>(options);
                var optionsObj = new ErrorHistoryQueryParameters();
                ErrorHistoryQueryParametersMapper.Map(ref optionsObj, deserial);

                var totalRecords = 0;
                var totalRecordsDisplay = 0;
                var errorMessages = new List<ErrorMessage>();
                AgentServiceReturn errorHistoryResult = null;

                this.proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        errorHistoryResult = serviceProxy.GetErrorHistory(
                            Session.Instance.SessionToken,
                            optionsObj,
                            Session.Instance.ErrorsQueryToken,
                            out totalRecords,
                            out totalRecordsDisplay,
                            out errorMessages);
                    });

                if (errorHistoryResult.ReturnResult == AgentServiceReturnResult.Success)
                {
                    // Unlike archived operations, the messages are not filtered, so both counts
                    // pass through unchanged.
                    result = DataTablesResponseMapper.MapErrorHistoryList(errorMessages.ToList(), totalRecords, totalRecordsDisplay, optionsObj.SEcho, logProvider);
                }

                if (errorHistoryResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_119",
                        errorHistoryResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Warning,
                        new JsonSerializer().Serialize(result),
                        logProvider,
                        MethodBase.GetCurrentMethod().Name,
                        errorHistoryResult);
                }

                return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(result));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_120",
                    AgentServiceReturnResult.NotSet,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error,
                    new JsonSerializer().Serialize(result));
            }
        }

        /// <summary>
        /// Pulls error messages from the agent into the session's ErrorList. It returns the whole
        /// accumulated list as notifications, ordered by ErrorTime.
        /// </summary>
        public SimpleResponse GetLatestErrorNotifications()
        {
            try
            {
                var errorNotifications = new List<ErrorNotificationBrief>();

                AgentServiceReturn errorsResult = null;
                this.proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        // Manages the token's lifecycle. With no stored token a new query is
                        // started; a stored token is first checked for validity and replaced if
                        // invalid. Any new token is saved in the session for later calls.
                        if (string.IsNullOrEmpty(Session.Instance.ErrorsQueryToken))
                        {
                            errorsResult = serviceProxy.BeginErrorMessageQuery(Session.Instance.SessionToken, out var newToken);
                            Session.Instance.ErrorsQueryToken = newToken;
                        }
                        else
                        {
                            // When the token is invalid, the result of BeginErrorMessageQuery
                            // overwrites this validity result, so only the last call decides
                            // whether fetching goes ahead.
                            errorsResult = serviceProxy.IsErrorHistoryQueryTokenValid(Session.Instance.SessionToken, Session.Instance.ErrorsQueryToken, out var isTokenValid);
                            if (!isTokenValid)
                            {
                                errorsResult = serviceProxy.BeginErrorMessageQuery(Session.Instance.SessionToken, out var newToken);
                                Session.Instance.ErrorsQueryToken = newToken;
                            }
                        }

                        if (errorsResult.ReturnResult == AgentServiceReturnResult.Success)
                        {
                            List<ErrorMessage> errorMessages;
                            // A non-empty ErrorList leads to the new-messages operation, while an
                            // empty list uses the next-messages operation. Both calls receive 10
                            // as their last argument and discard the second out value.
                            if (Session.Instance.ErrorList.Any())
                            {
                                errorsResult = serviceProxy.GetNewErrorMessages(Session.Instance.SessionToken, Session.Instance.ErrorsQueryToken, out errorMessages, out _, 10);
                            }
                            else
                            {
                                errorsResult = serviceProxy.GetNextErrorMessages(Session.Instance.SessionToken, Session.Instance.ErrorsQueryToken, out errorMessages, out _, 10);
                            }

                            // A null batch adds nothing, but the whole current list is still
                            // returned below.
                            if (errorMessages != null)
                            {
                                // Locks on the list itself while adding. The Where is evaluated
                                // lazily during the foreach, so each item is compared against the
                                // list as it grows. Because of that, two messages with the same
                                // Guid in one batch add only one entry.
                                lock (Session.Instance.ErrorList)
                                {
                                    foreach (var errorMessage in errorMessages.Where(errorMessage => Session.Instance.ErrorList.All(x => x.Guid != errorMessage.Guid)))
                                    {
                                        Session.Instance.ErrorList.Add(errorMessage);
                                    }
                                }
                            }

                            // Maps the entire session list, not just this batch, with the oldest
                            // first.
                            errorNotifications.AddRange(Session.Instance.ErrorList.OrderBy(s => s.ErrorTime).Select(x => ErrorNotificationMapper.Map(x, this.logProvider)));
                        }
                    });

                // errorsResult holds the last agent call that ran: the fetch, or the token step if
                // that step failed.
                if (errorsResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_127",
                        errorsResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Warning,
                        new JsonSerializer().Serialize(errorNotifications),
                        logProvider,
                        MethodBase.GetCurrentMethod().Name,
                        errorsResult);
                }
                return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(errorNotifications));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_128",
                    AgentServiceReturnResult.NotSet,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error,
                    string.Empty);
            }
        }

        /// <summary>
        /// Returns the errors of a single job. It uses the same token handshake as
        /// GetLatestErrorNotifications and touches neither ErrorList nor its ordering.
        /// </summary>
        public SimpleResponse GetErrorNotificationsByJobId(string jobId)
        {
            try
            {
                var errorNotifications = new List<JobErrorNotificationBrief>();

                AgentServiceReturn errorsResult = null;
                this.proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        if (string.IsNullOrEmpty(Session.Instance.ErrorsQueryToken))
                        {
                            errorsResult =
                                serviceProxy.BeginErrorMessageQuery(Session.Instance.SessionToken,
                                    out var newToken);
                            Session.Instance.ErrorsQueryToken = newToken;
                        }
                        else
                        {
                            errorsResult = serviceProxy.IsErrorHistoryQueryTokenValid(Session.Instance.SessionToken,
                                Session.Instance.ErrorsQueryToken, out var isTokenValid);
                            if (!isTokenValid)
                            {
                                errorsResult = serviceProxy.BeginErrorMessageQuery(Session.Instance.SessionToken,
                                    out var newToken);
                                Session.Instance.ErrorsQueryToken = newToken;
                            }
                        }

                        if (errorsResult.ReturnResult == AgentServiceReturnResult.Success)
                        {
                            // The return value of this call is not stored in errorsResult. The
                            // response therefore depends only on the token step, and empty or
                            // missing job errors still produce success with an empty list.
                            serviceProxy.GetFullErrorMessagesForJobs(Session.Instance.SessionToken,
                                Session.Instance.ErrorsQueryToken,
                                new List<string> { jobId },
                                out var jobErrors);
                            // All errors for the job are mapped together into one brief, so the
                            // list holds at most one entry.
                            if (jobErrors != null && jobErrors.Any())
                            {
                                errorNotifications.Add(ErrorNotificationMapper.Map(jobErrors, this.logProvider));
                            }
                        }

                    });

                if (errorsResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_129",
                        errorsResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Warning,
                        new JsonSerializer().Serialize(errorNotifications),
                        logProvider,
                        MethodBase.GetCurrentMethod().Name,
                        errorsResult);
                }
                return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(errorNotifications));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_130",
                    AgentServiceReturnResult.NotSet,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error,
                    string.Empty);
            }
        }
    }
}
