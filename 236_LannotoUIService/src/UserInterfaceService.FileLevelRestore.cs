/*
 * Runs the user-interface side of file-level restore by passing each request to an agent service
 * through this.proxy.OpenConnection with the session token, then turning the agent's outcome into
 * a response for the caller. Shared state lives on Session.Instance, which sets the call order.
 * ListVirtualDisks stores the host that OpenVirtualDisk and CloseVirtualDisk later reuse.
 * OpenVirtualDisk records the opened disk id and a fresh pager, which SortFileList then sorts.
 * ExtractRuleset and EndOperation set and clear the extracting flag. Every method catches its own
 * exceptions and reports failure as a value rather than throwing.
 */
namespace Lannoto.UI.Service
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.ServiceModel;
    using System.Text;

    using Lannoto.Agent.Interface;
    using Lannoto.Agent.Interface.Data;
    using Lannoto.Agent.Proxy;
    using Lannoto.Base.Data.Request.UserInterface;
    using Lannoto.Base.Enums.Defines;
    using Lannoto.Base.Utilities.Compression;
    using Lannoto.Base.Utilities.DataSerializers;
    using Lannoto.Contracts.Data.Config;
    using Lannoto.Contracts.Data.DriveManagement.Rest;
    using Lannoto.Contracts.Data.FileLevelRestore;
    using Lannoto.Contracts.Data.Messages;
    using Lannoto.Contracts.Interfaces.Logging;
    using Lannoto.UI.Service.Helpers;
    using Lannoto.UI.Service.Interface;
    using Lannoto.UI.Service.Interface.Dto;
    using Lannoto.UI.Service.Mappers;

    public partial class UserInterfaceService : IUserInterfaceService
    {
        /// <summary>
        /// Maps the brief to an agent request, records the target host in the session, asks the
        /// agent for the disks, drops ISO images and returns the rest as a JSON list.
        /// </summary>
        public SimpleResponse ListVirtualDisks(ListVirtualDiskBrief virtualDiskBrief, HostBrief hostBrief, BackupLocationBrief backupLocationBrief, string hostId, string virtualMachineSystemId)
        {
            try
            {
                // Stays null unless the brief carries a host address, and null is both sent to the
                // agent and stored in the session.
                Host connectedToHost = null;
                List<VirtualDiskInfoBrief> virtualDiskInfoBriefs = new List<VirtualDiskInfoBrief>();
                List<VirtualDiskInfo> virtualDisks = new List<VirtualDiskInfo>();

                ListVirtualDisk listVirtualDisk = ItemLevelRestoreMapper.Map(virtualDiskBrief);

                if (hostBrief != null && hostBrief.HostAddress != null)
                {
                    connectedToHost = HostMapper.MapHost(hostBrief);
                }

                // This is stored before the agent call, so the session holds this host (or null)
                // even when the listing fails. OpenVirtualDisk and CloseVirtualDisk read it back,
                // so this method has to run before them.
                Session.Instance.FlrConnectedToHost = connectedToHost;

                AgentServiceReturn listVirtualDisksResult = null;

                // The callback gets a live service proxy, and the closure captures the agent's
                // return value and the out list so they can be read after OpenConnection returns.
                this.proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        listVirtualDisksResult = serviceProxy.ItemLevelRestoreListVirtualDisks(Session.Instance.SessionToken, connectedToHost, listVirtualDisk, backupLocationBrief, out virtualDisks);
                    });

                if (listVirtualDisksResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    // This default key is used when the agent sent no return message, or when none
                    // of the three checked codes appears in it.
                    string errorMessage = "ALTERR_USERINTERFACESERVICE_219";
                    if (listVirtualDisksResult.ReturnMessage != null)
                    {
                        // SingleOrDefault throws when two items share the same code number, and
                        // that exception falls through to the catch, which reports key 220
                        // instead.
                        ErrorMessageItem messageItem = listVirtualDisksResult.ReturnMessage.Items.SingleOrDefault(item => item.CodeNumber == 332);
                        ErrorMessageItem badCredentials = listVirtualDisksResult.ReturnMessage.Items.SingleOrDefault(item => item.CodeNumber == 341);
                        ErrorMessageItem badOffsiteCredentials = listVirtualDisksResult.ReturnMessage.Items.SingleOrDefault(item => item.CodeNumber == 342);

                        // The checks run in the order 342, 341, 332, and each match overwrites the
                        // last. The lowest-listed match wins, so a message holding both 341 and
                        // 332 produces key 340.
                        if (badOffsiteCredentials != null)
                        {
                            errorMessage = "ALTERR_USERINTERFACESERVICE_342";
                        }

                        if (badCredentials != null)
                        {
                            errorMessage = "ALTERR_USERINTERFACESERVICE_341";
                        }

                        if (messageItem != null)
                        {
                            errorMessage = "ALTERR_USERINTERFACESERVICE_340";
                        }
                    }

                    // This agent-failure path hands MapFail the agent's own result code, the
                    // logger, the method name and the full agent return. The catch path below
                    // passes none of these.
                    return ResponseMapper.MapFail(
                        errorMessage,
                        listVirtualDisksResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error,
                        string.Empty,
                        this.logProvider,
                        MethodBase.GetCurrentMethod().Name,
                        listVirtualDisksResult);
                }

                // Extensions are compared in lower case, so "backup.ISO" and "backup.iso" are both
                // dropped while "disk.vmdk" is kept. A path with no extension yields an empty
                // string and a null path yields null, and both are kept.
                foreach (VirtualDiskInfo virtualDiskInfo in virtualDisks)
                {
                    var extension = System.IO.Path.GetExtension(virtualDiskInfo.VirtualDiskPath);
                    if (extension == null || !extension.ToLower().Equals(".iso"))
                    {
                        virtualDiskInfoBriefs.Add(ItemLevelRestoreMapper.Map(virtualDiskInfo));
                    }
                }

                // The filtered list is serialized to a JSON string inside the success response. An
                // empty list is still a success and serializes as an empty array.
                return ResponseMapper.MapSuccess(
                   new JsonSerializer().Serialize(virtualDiskInfoBriefs));

            }
            catch (Exception ex)
            {
                // Any exception, whether from mapping, the connection or reading the result, is
                // traced and reported under the generic key with result Error.
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);

                return ResponseMapper.MapFail(
                   "ALTERR_USERINTERFACESERVICE_220",
                   AgentServiceReturnResult.Error,
                   ErrorDisplayType.PageAlert,
                   ErrorMessageSeverity.Error,
                   string.Empty);
            }
        }

        /// <summary>
        /// Opens the chosen disk on the host that ListVirtualDisks stored in the session. On
        /// success it records the returned disk id and starts a new pager.
        /// </summary>
        public SimpleResponse OpenVirtualDisk(OpenVirtualDiskBrief openVirtualDiskBrief, string hostId, string virtualMachineSystemId)
        {
            try
            {
                string openedVirtualDiskId = string.Empty;

                OpenVirtualDisk openVirtualDisk = ItemLevelRestoreMapper.Map(openVirtualDiskBrief);

                AgentServiceReturn openVirtualDiskResult = null;

                this.proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        // The third OpenConnection argument is null, and the long timeout type is
                        // chosen. No other agent call in this file passes a timeout type.
                        openVirtualDiskResult = serviceProxy.ItemLevelRestoreOpenVirtualDisk(Session.Instance.SessionToken, Session.Instance.FlrConnectedToHost, openVirtualDisk, out openedVirtualDiskId);
                    },
                    null,
                    AgentServiceClientManager.AgentServiceTimeoutType.Long);

                if (openVirtualDiskResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_221",
                        openVirtualDiskResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error,
                        string.Empty,
                        this.logProvider,
                        MethodBase.GetCurrentMethod().Name,
                        openVirtualDiskResult);
                }

                // Only after the agent reports success is the disk id recorded and the pager
                // replaced with an empty one, which throws away any earlier file-list state that
                // SortFileList would work on.
                Session.Instance.LockedVirtualDiskId = openedVirtualDiskId;
                Session.Instance.FileLevelRestorePager = new FileLevelRestorePager();

                // The id is returned JSON-serialized, so the response carries it as a quoted
                // string.
                return ResponseMapper.MapSuccess(
                    new JsonSerializer().Serialize(openedVirtualDiskId));
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);

                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_222",
                    AgentServiceReturnResult.Error,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error,
                    string.Empty);
            }
        }

        /// <summary>
        /// Asks the agent to close the disk on the session's stored host and resets the pager only
        /// if the agent confirms the close.
        /// </summary>
        public SimpleResponse CloseVirtualDisk(string virtualDiskId)
        {
            try
            {
                bool isClosed = false;
                AgentServiceReturn closeVirtualDiskResult = null;

                this.proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        // The host comes from Session.Instance.FlrConnectedToHost, set by
                        // ListVirtualDisks, not from any argument of this method.
                        closeVirtualDiskResult = serviceProxy.ItemLevelRestoreCloseVirtualDisk(Session.Instance.SessionToken, Session.Instance.FlrConnectedToHost, virtualDiskId, out isClosed);
                    });

                if (closeVirtualDiskResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_223",
                        closeVirtualDiskResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error,
                        string.Empty,
                        this.logProvider,
                        MethodBase.GetCurrentMethod().Name,
                        closeVirtualDiskResult);
                }

                // A successful call that returns isClosed false leaves the pager untouched.
                if (isClosed)
                {
                    Session.Instance.FileLevelRestorePager = new FileLevelRestorePager();
                }

                // bool.ToString yields "True" or "False". The caller has to read this text,
                // because a success response is returned either way.
                return ResponseMapper.MapSuccess(isClosed.ToString());
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);

                return ResponseMapper.MapFail(
                   "ALTERR_USERINTERFACESERVICE_224",
                   AgentServiceReturnResult.Error,
                   ErrorDisplayType.PageAlert,
                   ErrorMessageSeverity.Error,
                   string.Empty);
            }
        }

        /// <summary>
        /// Asks the agent which partitions of the opened disk are valid and returns them as a JSON
        /// list of integers.
        /// </summary>
        public SimpleResponse ListValidPartitions(string virtualDiskId)
        {
            try
            {
                List<int> partitionsList = new List<int>();
                List<PartitionInfo> partitions = new List<PartitionInfo>();

                AgentServiceReturn listValidPartitionsResult = null;

                this.proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        listValidPartitionsResult = serviceProxy.ItemLevelRestoreListValidPartitions(Session.Instance.SessionToken, virtualDiskId, out partitions);
                    });

                if (listValidPartitionsResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_225",
                        listValidPartitionsResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error,
                        string.Empty,
                        this.logProvider,
                        MethodBase.GetCurrentMethod().Name,
                        listValidPartitionsResult);
                }

                // Each PartitionInfo becomes an int through PartitionMapper.Map, in the order the
                // agent returned them. No partitions gives "[]".
                partitionsList.AddRange(partitions.Select(PartitionMapper.Map));

                return ResponseMapper.MapSuccess(
                    new JsonSerializer().Serialize(partitionsList));
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);

                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_226",
                    AgentServiceReturnResult.Error,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error,
                    string.Empty);
            }
        }

        /// <summary>
        /// Opens one partition of a disk, taking the disk id, partition id and offset from the
        /// brief. Unlike the disk calls, no host is sent.
        /// </summary>
        public SimpleResponse OpenPartition(PartitionBrief partitionBrief)
        {
            try
            {
                bool isOpened = false;

                AgentServiceReturn openPartitionResult = null;

                this.proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        openPartitionResult = serviceProxy.ItemLevelRestoreOpenPartition(Session.Instance.SessionToken, partitionBrief.VirtualDiskId, partitionBrief.PartitionId, partitionBrief.PartitionOffset, out isOpened);
                    });

                if (openPartitionResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_227",
                        openPartitionResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error,
                        string.Empty,
                        this.logProvider,
                        MethodBase.GetCurrentMethod().Name,
                        openPartitionResult);
                }

                // The agent's answer comes back as "True" or "False" inside a success response, so
                // a partition that did not open still counts as a successful call here.
                return ResponseMapper.MapSuccess(isOpened.ToString());
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);

                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_228",
                    AgentServiceReturnResult.Error,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error,
                    string.Empty);
            }
        }

        /// <summary>
        /// Closes the partition on the brief's disk. Only VirtualDiskId is sent, and the brief's
        /// partition id and offset play no part.
        /// </summary>
        public SimpleResponse ClosePartition(PartitionBrief partitionBrief)
        {
            try
            {
                bool isClosed = false;

                AgentServiceReturn closePartitionResult = null;

                this.proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        closePartitionResult = serviceProxy.ItemLevelRestoreClosePartition(Session.Instance.SessionToken, partitionBrief.VirtualDiskId, out isClosed);
                    });

                if (closePartitionResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_229",
                        closePartitionResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error,
                        string.Empty,
                        this.logProvider,
                        MethodBase.GetCurrentMethod().Name,
                        closePartitionResult);
                }

                return ResponseMapper.MapSuccess(isClosed.ToString());
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);

                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_230",
                    AgentServiceReturnResult.Error,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error,
                    string.Empty);
            }
        }

        /// <summary>
        /// Ends the agent's current operation on the disk and, after a successful reply, zeroes the
        /// session's file counters.
        /// </summary>
        public SimpleResponse EndOperation(string virtualDiskId)
        {
            try
            {
                // The flag is cleared before the agent call, so it is false afterwards even when
                // the call fails or throws.
                Session.Instance.FileLevelRestoreExtracting = false;
                bool success = false;

                AgentServiceReturn endOperationResult = null;

                this.proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        endOperationResult = serviceProxy.ItemLevelRestoreEndOperation(Session.Instance.SessionToken, virtualDiskId, out success);
                    });

                if (endOperationResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_231",
                        endOperationResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error,
                        string.Empty,
                        this.logProvider,
                        MethodBase.GetCurrentMethod().Name,
                        endOperationResult);
                }

                // The counters are zeroed only after a successful agent reply. On failure they
                // keep their earlier values.
                Session.Instance.FileLevelRestoreSuccessfulFiles = 0;
                Session.Instance.FileLevelRestoreFailedFiles = 0;

                return ResponseMapper.MapSuccess(success.ToString());
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);

                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_232",
                    AgentServiceReturnResult.Error,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error,
                    string.Empty);
            }
        }

        /// <summary>
        /// Starts an extraction with the mapped ruleset. Once the agent accepts it, the method
        /// keeps the brief and marks the session as extracting.
        /// </summary>
        public SimpleResponse ExtractRuleset(ExtractRulesetBrief extractRulesetBrief)
        {
            try
            {
                bool success = false;

                ExtractRuleset extractRuleset = ItemLevelRestoreMapper.Map(extractRulesetBrief);

                AgentServiceReturn extractRulesetResult = null;

                this.proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        extractRulesetResult = serviceProxy.ItemLevelRestoreExtractRuleset(Session.Instance.SessionToken, extractRuleset, out success);
                    });

                if (extractRulesetResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_233",
                        extractRulesetResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error,
                        string.Empty,
                        this.logProvider,
                        MethodBase.GetCurrentMethod().Name,
                        extractRulesetResult);
                }

                // The brief and flag are stored only on agent success, and the flag stays true
                // until EndOperation clears it.
                Session.Instance.FileLevelRestoreExtractRulesetBrief = extractRulesetBrief;
                Session.Instance.FileLevelRestoreExtracting = true;
                return ResponseMapper.MapSuccess(success.ToString());
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);

                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_234",
                    AgentServiceReturnResult.Error,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error,
                    string.Empty);
            }
        }

        /// <summary>
        /// Starts an asynchronous directory listing, polls for batches until the agent marks the
        /// end, turns each result into a folder node, and then ends the operation. Any error yields
        /// an empty list.
        /// </summary>
        public IEnumerable<TreeviewNode> GetDirectoryList(string virtualDiskId, string directoryPath)
        {
            IEnumerable<TreeviewNode> result;
            try
            {
                bool hasError = false;
                List<TreeviewNode> treeviewNodes = new List<TreeviewNode>();
                bool listDirectoriesAsync = false;
                string instanceDirectoryPath = directoryPath;

                AgentServiceReturn listDirectoriesAsyncResult = null;

                this.proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        listDirectoriesAsyncResult = serviceProxy.ItemLevelRestoreDirectoryListAsync(Session.Instance.SessionToken, virtualDiskId, instanceDirectoryPath, out listDirectoriesAsync);
                    });

                // Errors here only set the flag. Polling and ending the operation still run, and
                // the flag decides only which list is returned at the end.
                if (listDirectoriesAsyncResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    hasError = true;
                }

                if (!listDirectoriesAsync)
                {
                    hasError = true;
                }

                // The loop stops only when a batch has EndOfResult set. It has no delay and no
                // iteration limit, and an exception such as a null batch leaves it through the
                // catch.
                while (true)
                {
                    AgentServiceReturn getResultsResult = null;
                    DirectoryListResult listResults = null;

                    this.proxy.OpenConnection(
                        Session.Instance.AgentServiceConnectionDetails,
                        serviceProxy =>
                        {
                            getResultsResult = serviceProxy.ItemLevelRestoreDirectoryListAsyncGetResult(Session.Instance.SessionToken, virtualDiskId, out listResults);
                        });

                    if (getResultsResult.ReturnResult != AgentServiceReturnResult.Success)
                    {
                        hasError = true;
                    }

                    // A batch that carries an error message still has its Result entries turned
                    // into nodes, though the flag later discards them.
                    if (listResults.ErrorMessage != null)
                    {
                        hasError = true;
                    }

                    for (int i = 0; i < listResults.Result.Length; i++)
                    {
                        // Splitting on backslash and dropping empty pieces means leading, trailing
                        // or doubled separators don't add segments.
                        string[] instanceArray = instanceDirectoryPath.Split('\\').Where(x => !x.Equals(string.Empty)).ToArray();
                        string foundDirectory = listResults.Result[i];
                        string[] resultArray = foundDirectory.Split('\\').Where(x => !x.Equals(string.Empty)).ToArray();

                        StringBuilder pathBuilder = new StringBuilder(instanceDirectoryPath);
                        // Appending starts at index instanceArray.Length - 1. For example, a
                        // request of "C:\Data\" gives ["C:","Data"], so k starts at 1, and a
                        // result "Data\Sub" splits to ["Data","Sub"], which appends "Sub\" to give
                        // "C:\Data\Sub\". The builder starts from the requested path as is, so
                        // "C:\Data" without a trailing backslash would give "C:\DataSub\". A
                        // request with no segments makes k start at -1, which throws and yields an
                        // empty list.
                        for (int k = instanceArray.Length - 1; k < resultArray.Length; k++)
                        {
                            pathBuilder.Append(resultArray[k]);
                            pathBuilder.Append("\\");
                        }

                        // Each call makes a new GUID per node, so the same folder gets a different
                        // id every time it is listed. The text is the last path part of the raw
                        // result as found by Path.GetFileName.
                        treeviewNodes.Add(new TreeviewNode
                        {
                            id = Guid.NewGuid().ToString(),
                            type = "folder",
                            icon = "fa fa-folder icon-lg",
                            text = System.IO.Path.GetFileName(listResults.Result[i]),
                            children = true,
                            path = pathBuilder.ToString()
                        });
                    }

                    if (listResults.EndOfResult)
                    {
                        break;
                    }
                }

                // The operation is ended after polling whether or not errors were flagged.
                bool success = false;

                AgentServiceReturn endOperationResult = null;
                this.proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        endOperationResult = serviceProxy.ItemLevelRestoreEndOperation(Session.Instance.SessionToken, virtualDiskId, out success);
                    });

                // A failed agent reply and a success flag of false both count as errors.
                if (endOperationResult.ReturnResult != AgentServiceReturnResult.Success || !success)
                {
                    hasError = true;
                }

                if (!hasError)
                {
                    // Nodes are compared on lower-cased text, with null text treated as empty, so
                    // ordering ignores case.
                    treeviewNodes.Sort(
                        (x, y) =>
                            (new NaturalSort().Compare((x.text == null ? string.Empty : x.text.ToLower()), (y.text == null ? string.Empty : y.text.ToLower()))));
                }

                // A single flagged error discards every collected node, including those from good
                // batches.
                result = hasError ?
                new List<TreeviewNode>() : treeviewNodes;

            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                // Exceptions also give an empty list, so the caller cannot tell a failure apart
                // from a directory with no subfolders.
                result = new List<TreeviewNode>();
            }

            return result;
        }

        /// <summary>
        /// Sorts the file list held by the session's pager on the column given as an integer,
        /// passing the direction on to the pager.
        /// </summary>
        public SimpleResponse SortFileList(int column, bool isAscending)
        {
            try
            {
                // OpenVirtualDisk creates this pager. If the session holds none, the call throws
                // and the catch reports key 339.
                Session.Instance.FileLevelRestorePager.SortInnerList(
                    fileListItems =>
                    {
                        // The integer is cast without checking. A value matching none of the three
                        // cases leaves the list in its current order, and the method still reports
                        // success.
                        FileLevelRestoreColumn mappedColumn = (FileLevelRestoreColumn)column;

                        switch (mappedColumn)
                        {
                            case FileLevelRestoreColumn.Name:
                                {
                                    fileListItems.Sort(
                                        (x, y) =>
                                        new NaturalSort().Compare(x.Name.ToLower(), y.Name.ToLower()));

                                    break;
                                }

                            case FileLevelRestoreColumn.FileSize:
                                {
                                    // Size and date are ordered through their SortableSize and
                                    // SortableDate values, using the same comparer as names.
                                    fileListItems.Sort(
                                        (x, y) =>
                                        new NaturalSort().Compare(x.SortableSize, y.SortableSize));

                                    break;
                                }

                            case FileLevelRestoreColumn.FileModifiedDate:
                                {
                                    fileListItems.Sort(
                                        (x, y) =>
                                        new NaturalSort().Compare(x.SortableDate, y.SortableDate));
                                    break;
                                }

                        }
                    },
                    isAscending);

                // Success carries an empty payload; the sorted data stays in the session pager.
                return ResponseMapper.MapSuccess(string.Empty);
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);

                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_339",
                    AgentServiceReturnResult.Error,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error,
                    string.Empty);
            }            
        }
    }
}
