/*
 * Backs the file-level restore browser by driving an agent service through the shared proxy. It
 * lists folders for a tree view, lists files with paging and sorting, frees space by applying
 * retention to backup sets, and updates a host's recorded issues from connectivity tests. Each
 * listing follows the same agent protocol: a List*Async call starts the operation, GetList is
 * called repeatedly until a batch reports EndOfResult, and EndOperation closes it. All three calls
 * use Session.Instance's session token and connection details. GetFileList fills
 * Session.Instance.FileLevelRestorePager, SortFileList reorders that cached list, and later
 * same-path GetFileList calls page through it without contacting the agent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Text;
using Lannoto.Contracts.Data.DriveManagement.Rest;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Data.Vmware;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Newtonsoft.Json;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    public partial class UserInterfaceService : IUserInterfaceFileLevelRestore
    {
        /// <summary>
        /// Returns folder nodes for the subdirectories of directoryPath on the given virtual disk.
        /// If the start call, any batch, or the end call reports a problem, the result is an empty
        /// list rather than the nodes gathered so far. An exception is traced and also yields an
        /// empty list.
        /// </summary>
        public IEnumerable<TreeviewNode> GetDirectoryList(string virtualDiskId, string directoryPath)
        {
            var fail = false;
            var nodes = new List<TreeviewNode>();

            try
            {
                bool listDirectoriesAsync = false;
                ServiceBasicResult listDirectoriesAsyncResult = null;
                // This only starts the listing on the agent. The folder paths arrive later through
                // GetList calls under the same session token, and EndOperation has to close the
                // operation afterwards.
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy => serviceProxy.ListDirectoriesAsync(Session.Instance.SessionToken, virtualDiskId, directoryPath, out listDirectoriesAsync, out listDirectoriesAsyncResult));

                if (listDirectoriesAsyncResult.ReturnResult != ServiceReturnResult.Success)
                {
                    fail = true;
                }

                if (!listDirectoriesAsync)
                {
                    fail = true;
                }

                // Failures in a batch only set the flag and do not leave the loop, so the agent's
                // results are drained up to EndOfResult and EndOperation is still reached.
                while (true)
                {
                    ListDirectoryResult getResults = null;
                    ServiceBasicResult getResultsResult = null;
                    proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy => serviceProxy.GetList(Session.Instance.SessionToken, 10, out getResults, out getResultsResult));

                    if (getResultsResult.ReturnResult != ServiceReturnResult.Success)
                    {
                        fail = true;
                    }

                    if (getResults.ErrorMessage != null)
                    {
                        fail = true;
                    }

                    for (var i = 0; i < getResults.Result.Length; i++)
                    {
                        // Empty segments are dropped, so leading, doubled or trailing backslashes
                        // do not shift the segment count that picks the starting index below.
                        var instanceDirParts = directoryPath.Split('\\').Where(x => x.Equals(string.Empty) == false).ToArray();
                        var itemPathParts = getResults.Result[i].Split('\\').Where(x => x.Equals(string.Empty) == false).ToArray();
                        var sb = new StringBuilder(directoryPath);
                        // The requested directory starts with the partition number, which the
                        // item paths lack. With directoryPath "2\\Users\" (two parts) and an
                        // item "\Users\Public", j starts at 1 and appends "Public\", so the
                        // result is "2\\Users\Public\".
                        for (var j = instanceDirParts.Length - 1; j < itemPathParts.Length; j++)
                        {
                            sb.Append(itemPathParts[j]);
                            sb.Append("\\");
                        }
                        // Each node gets a fresh GUID id, so ids differ on every call. children is
                        // set to true for every folder without checking for subfolders, and path
                        // is the value to send back as directoryPath to list that folder.
                        nodes.Add(new TreeviewNode()
                        {
                            id = Guid.NewGuid().ToString(),
                            type = "folder",
                            icon = "fa fa-folder icon-lg",
                            text = Path.GetFileName(getResults.Result[i]),
                            children = true,
                            path = sb.ToString()
                        });
                    }

                    if (getResults.EndOfResult)
                    {
                        break;
                    }
                }

                bool success = false;
                ServiceBasicResult endOperationResult = null;
                // EndOperation runs even when earlier steps set fail, so the operation opened by
                // ListDirectoriesAsync is closed on every path that does not throw.
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy => serviceProxy.EndOperation(Session.Instance.SessionToken, out success, out endOperationResult));

                if (endOperationResult.ReturnResult != ServiceReturnResult.Success || success == false)
                {
                    fail = true;
                }

                if (!fail)
                {
                    // Sorting happens only on success and compares lowercased text through
                    // NaturalSort, with null text compared as an empty string.
                    nodes.Sort((x, y) => new NaturalSort().Compare(x.text == null ? "" : x.text.ToLower(), y.text == null ? "" : y.text.ToLower()));
                }

                return fail ? new List<TreeviewNode>() : nodes;
            }
            catch (Exception ex)
            {
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                return new List<TreeviewNode>();
            }
        }

        /// <summary>
        /// Reorders the file list cached in the session pager without contacting the agent. column
        /// is cast to FileLevelRestoreColumn, and a value matching none of the three cases leaves
        /// the list as the lambda found it. isAscending is handed to SortInnerList rather than used
        /// in the comparers.
        /// </summary>
        public SimpleResponse SortFileList(int column, bool isAscending)
        {
            try
            {
                Session.Instance.FileLevelRestorePager.SortInnerList(l =>
                {
                    switch ((FileLevelRestoreColumn)column)
                    {
                        case FileLevelRestoreColumn.Name:
                            // Name comparison is case-insensitive because both sides are
                            // lowercased first.
                            l.Sort((x, y) => new NaturalSort().Compare(x.Name.ToLower(), y.Name.ToLower()));
                            break;
                        case FileLevelRestoreColumn.Size:
                            // This compares SortableSize, the raw byte-count string from the
                            // agent, not the human-readable Size text shown to the user.
                            l.Sort((x, y) => new NaturalSort().Compare(x.SortableSize, y.SortableSize));
                            break;
                        case FileLevelRestoreColumn.Date:
                            // SortableDate is the timestamp formatted with
                            // ItemLevelRestore.Sortable, set when GetFileList built the item.
                            l.Sort((x, y) => new NaturalSort().Compare(x.SortableDate, y.SortableDate));
                            break;
                    }
                }, isAscending);

                // The reordered list stays in the pager, so a following GetFileList for the same
                // path pages through the new order.
                return ResponseMapper.MapSuccess(string.Empty);
            }
            catch (Exception ex)
            {
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_339", ServiceReturnResult.UnspecifiedError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty);
            }
        }

        /// <summary>
        /// Lists files in directoryPath with paging. The agent is queried only when the pager holds
        /// a different path or the raw list (page -1, amount 0) is asked for; repeat paged calls for the same path are served from the cached list.
        /// virtualDiskId is not part of that check.
        /// </summary>
        public SimpleResponse GetFileList(string virtualDiskId, string directoryPath, int page, int amount)
        {
            try
            {
                // A raw request (page -1, amount 0) always goes to the agent, even for the cached
                // path. Its result is returned unsorted at the raw-list branch below and never
                // replaces the pager's contents.
                if (!Session.Instance.FileLevelRestorePager.SamePath(directoryPath) || (page == -1 && amount == 0))
                {
                    bool listDirectoriesAsync = false;
                    ServiceBasicResult listDirectoriesAsyncResult = null;
                    var files = new List<FileListItemBrief>();

                    // The variable names say directories, but they carry the outcome of starting
                    // the file listing. Both early returns below happen before any GetList, so
                    // EndOperation is not called on those paths.
                    proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy => serviceProxy.ListFilesAsync(Session.Instance.SessionToken, virtualDiskId, directoryPath, out listDirectoriesAsync, out listDirectoriesAsyncResult));

                    if (listDirectoriesAsyncResult.ReturnResult != ServiceReturnResult.Success)
                    {
                        return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_235", listDirectoriesAsyncResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, logProvider, MethodBase.GetCurrentMethod().Name, listDirectoriesAsyncResult);
                    }

                    if (!listDirectoriesAsync)
                    {
                        return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_236", listDirectoriesAsyncResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, logProvider, MethodBase.GetCurrentMethod().Name, listDirectoriesAsyncResult);
                    }

                    var fail = false;

                    while (true)
                    {
                        ListDirectoryResult getResults = null;
                        ServiceBasicResult getResultsResult = null;

                        proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy => serviceProxy.GetList(Session.Instance.SessionToken, 10, out getResults, out getResultsResult));

                        // A failed batch is only flagged. The loop keeps pulling until EndOfResult
                        // so EndOperation is still called, and the failure is reported after it.
                        if (getResults.ErrorMessage != null || getResultsResult.ReturnResult != ServiceReturnResult.Success)
                        {
                            fail = true;
                        }

                        for (var i = 0; i < getResults.Result.Length; i++)
                        {
                            // Each entry is a '|'-separated record: field 0 is the size in bytes,
                            // field 1 the timestamp, and field 3 the full path. Field 2 is not
                            // read here. For "2048|…|…|\docs\a.txt" the item gets Name "a.txt" and
                            // SortableSize "2048". A non-numeric field 0 makes long.Parse throw,
                            // which ends up in the catch with error 239.
                            var fileData = getResults.Result[i].Split('|');
                            // Hash is a new GUID per item on every fetch, so an item's hash is not
                            // stable across refetches of the same directory.
                            var file = new FileListItemBrief()
                            {
                                Name = Path.GetFileName(fileData[3]),
                                Size = long.Parse(fileData[0]).FormatBytesReadable(),
                                Date = ItemLevelRestore.FormatDateTime(fileData[1], ItemLevelRestore.TextualShort),
                                ShowFile = true,
                                Hash = Guid.NewGuid().ToString(),
                                SortableDate = ItemLevelRestore.FormatDateTime(fileData[1], ItemLevelRestore.Sortable),
                                SortableSize = fileData[0],
                            };

                            files.Add(file);
                        }

                        if (getResults.EndOfResult)
                        {
                            break;
                        }
                    }

                    var success = false;
                    ServiceBasicResult endOperationResult = null;
                    proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy => serviceProxy.EndOperation(Session.Instance.SessionToken, out success, out endOperationResult));

                    // The batch failure is checked before the end result. Both responses pass the
                    // start call's result object, not the batch or end result.
                    if (fail)
                    {
                        return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_237", listDirectoriesAsyncResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, logProvider, MethodBase.GetCurrentMethod().Name, listDirectoriesAsyncResult);
                    }

                    if (endOperationResult.ReturnResult != ServiceReturnResult.Success || success == false)
                    {
                        return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_238", listDirectoriesAsyncResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, logProvider, MethodBase.GetCurrentMethod().Name, listDirectoriesAsyncResult);
                    }

                    // The raw request gets every file in agent order, serialized whole, with no
                    // paging or caching.
                    if (page == -1 && amount == 0)
                    {
                        return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(files));
                    }

                    // A fresh fetch is sorted by lowercased name before caching, so an earlier
                    // SortFileList choice does not carry over to a newly loaded directory.
                    files.Sort((x, y) => new NaturalSort().Compare(x.Name.ToLower(), y.Name.ToLower()));
                    // Storing directoryPath with the list is what lets the SamePath check skip the
                    // agent on the next paged call for this directory.
                    Session.Instance.FileLevelRestorePager.ReplaceFiles(directoryPath, files);

                    return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(Session.Instance.FileLevelRestorePager.GetPage(page, amount)));
                }

                // Same-path paged calls land here and are served entirely from the pager.
                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(Session.Instance.FileLevelRestorePager.GetPage(page, amount)));
            }
            catch (Exception ex)
            {
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_239", ServiceReturnResult.UnspecifiedError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty);
            }
        }

        /// <summary>
        /// Finds the backup sets to delete for one data source at one backup location, asks the
        /// agent to apply retention to them, and returns the total bytes freed. If no retention
        /// parameters are collected, it returns success with an empty payload and PerformRetention
        /// is never called.
        /// </summary>
        public SimpleResponse FreeSpace(DeleteBackupVersionsRequestBrief deleteBackupVersionsRequestBrief)
        {
            try
            {
                var retentionParameters = new List<RetentionParameters>();
                // retentionParameters is passed by ref to ListBackupSetsHandler, and the handler's
                // return value is what the agent call receives. The Any() check below relies on
                // the list holding the collected parameters once OpenConnection returns.
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy => serviceProxy.ListBackupSetsForVmWithSignature(Session.Instance.SessionToken, deleteBackupVersionsRequestBrief.BackupLocationToDeleteFrom, deleteBackupVersionsRequestBrief.DataSourceId, ListBackupSetsHandler(ref retentionParameters)));

                if (!retentionParameters.Any())
                {
                    return ResponseMapper.MapSuccess(string.Empty);
                }

                ServiceBasicResult performRetentionResult = null;
                var freedSpaces = new Dictionary<HostVmBackupLocationIdentifier, long>();
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy => serviceProxy.PerformRetention(Session.Instance.SessionToken, retentionParameters, out performRetentionResult, out freedSpaces));

                if (performRetentionResult.ReturnResult != ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_286", performRetentionResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, logProvider, MethodBase.GetCurrentMethod().Name, performRetentionResult);
                }

                // Freed bytes are summed over every backup location as a double. For example,
                // values of 1024 and 2048 give 3072, which is cast back to long only to build the
                // readable text.
                var freedSpace = freedSpaces.Aggregate(0d, (current, kvp) => current + kvp.Value);
                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(new FreedSpaceBrief() { FreedSpaceBytes = freedSpace, FreedSpaceText = ((long)freedSpace).FormatBytesReadable()}));
            }
            catch (Exception ex)
            {
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_287", ServiceReturnResult.UnspecifiedError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty);
            }
        }

        /// <summary>
        /// Updates a host's recorded issues from its OS type and, depending on host type, a live
        /// connectivity test. It sets hasIssues whenever an issue is handled with
        /// HostIssueFlag.Remove. The serviceProxy is used directly rather than through
        /// proxy.OpenConnection, so the caller supplies an open agent connection.
        /// </summary>
        private void HandleHostConnectivityIssues(HostBase host, IAgentService serviceProxy, out bool hasIssues, bool testVmWareConnectivity = false)
        {
            hasIssues = false;

            // An Unknown OS type records PoorCommunication with Remove and sets hasIssues. Any
            // known type handles the same issue with Resolve instead.
            if (host.HostOperatingSystemType == HostOperatingSystemType.Unknown)
            {
                HostIssue.Handle(host, HostIssueType.PoorCommunication, logProvider, HostIssueFlag.Remove);
                hasIssues = true;
            }
            else
            {
                HostIssue.Handle(host, HostIssueType.PoorCommunication, logProvider, HostIssueFlag.Resolve);
            }

            switch (host.HostType)
            {
                case HostType.Hyperv:
                    {
                        ServiceBasicResult testConnectivityResult;
                        Contracts.Data.HostManagement.HostConnectionResponse connectivityResult;
                        testConnectivityResult = serviceProxy.TestMachineConnectionStatus(Session.Instance.SessionToken, host, out connectivityResult);
                        // If the test call itself does not succeed, credential and reachability
                        // issues are left untouched, and hasIssues reflects only the OS check.
                        if (testConnectivityResult.ReturnResult != ServiceReturnResult.Success)
                        {
                            break;
                        }

                        switch (connectivityResult.FailedHostConnectionReason)
                        {
                            // These reasons change nothing for Hyper-V. Unlike the VMware branch,
                            // NoMismatch here does not Resolve earlier credential or reachability
                            // issues.
                            case FailedHostConnectionReason.UnableToConnectToVmm:
                            case FailedHostConnectionReason.UnableToConnectToHost:
                            case FailedHostConnectionReason.NoMismatch:
                                break;
                            case FailedHostConnectionReason.AuthenticationError:
                                HostIssue.Handle(host, HostIssueType.InvalidCredentialsDefined, logProvider, HostIssueFlag.Remove);
                                hasIssues = true;
                                break;
                            case FailedHostConnectionReason.HostOffline:
                                HostIssue.Handle(host, HostIssueType.UnreachableHost, logProvider, HostIssueFlag.Remove);
                                hasIssues = true;
                                break;
                            // Both issues are recorded here, and as in the single-reason cases
                            // hasIssues is set.
                            case FailedHostConnectionReason.AuthenticationErrorAndHostOffline:
                                HostIssue.Handle(host, HostIssueType.InvalidCredentialsDefined, logProvider, HostIssueFlag.Remove);
                                HostIssue.Handle(host, HostIssueType.UnreachableHost, logProvider, HostIssueFlag.Remove);
                                hasIssues = true;
                                break;
                        }
                        break;
                    }
                case HostType.Vmware:
                    {
                        // The VMware test runs only when testVmWareConnectivity is true, which is
                        // not the default. Otherwise only the OS-type check above affects the
                        // host.
                        if (testVmWareConnectivity)
                        {
                            ConnectionsToTest testType = ConnectionsToTest.AgentToHost;
                            // Hosts that use a management server connection are tested with
                            // AgentToVm, and all others with AgentToHost.
                            if (host.UseManagementServerConnection)
                            {
                                testType = ConnectionsToTest.AgentToVm;
                            }
                            bool tLsIsOutdated = false;
                            bool tFingerprintUpdated = false;
                            FailedHostConnectionReason hostConnectionFailReasonOut = default(FailedHostConnectionReason);
                            string exceptionMessageOut = null;
                            // The TLS and fingerprint flags and the exception message are filled
                            // by the call but not read here. Only the fail reason drives the issue
                            // updates.
                            ServiceBasicResult testHostConnectionResult = serviceProxy.TestHostConnection(Session.Instance.SessionToken, host, testType, ref tLsIsOutdated, ref tFingerprintUpdated, ref hostConnectionFailReasonOut, ref exceptionMessageOut);
                            if (testHostConnectionResult.ReturnResult != ServiceReturnResult.Success)
                            {
                                break;
                            }

                            // Reasons not listed, such as UnableToConnectToHost, fall through
                            // without touching any issue or hasIssues. NoMismatch Resolves both
                            // issue types but does not set hasIssues.
                            switch (hostConnectionFailReasonOut)
                            {
                                case FailedHostConnectionReason.AuthenticationError:
                                case FailedHostConnectionReason.AuthenticationErrorAndHostOffline:
                                case FailedHostConnectionReason.AuthenticationErrorAndManagementServerOffline:
                                    HostIssue.Handle(host, HostIssueType.InvalidCredentialsDefined, logProvider, HostIssueFlag.Remove);
                                    hasIssues = true;
                                    break;
                                case FailedHostConnectionReason.HostOffline:
                                case FailedHostConnectionReason.ManagementServerOffline:
                                    HostIssue.Handle(host, HostIssueType.UnreachableHost, logProvider, HostIssueFlag.Remove);
                                    hasIssues = true;
                                    break;
                                case FailedHostConnectionReason.NoMismatch:
                                    HostIssue.Handle(host, HostIssueType.InvalidCredentialsDefined, logProvider, HostIssueFlag.Resolve);
                                    HostIssue.Handle(host, HostIssueType.UnreachableHost, logProvider, HostIssueFlag.Resolve);
                                    break;
                            }
                        }
                        break;
                    }
            }
        }
    }
}
