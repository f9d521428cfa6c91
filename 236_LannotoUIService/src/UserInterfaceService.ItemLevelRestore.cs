/*
 * Serves file browsing of backup virtual disks and Exchange item-level restore by relaying each
 * request to the agent through proxy.OpenConnection and turning the agent's out results into
 * SimpleResponse JSON. GetFileList starts an asynchronous listing on the agent, drains it batch by
 * batch and ends the operation. It then either returns the whole list or sorts it into the session
 * pager, which serves later pages of the same directory. GetFlrBrowser builds tree nodes from
 * partitions, directories and .edb files, using GetFileList's raw mode. The Exchange methods share
 * Session.Instance state: InitializeExchangeStream sets the session flags, the sub-node dictionary
 * and the session token, and the other Exchange calls refuse to run while ExchangeDisposing is
 * set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using Lannoto.Agent.Interface;
using Lannoto.Agent.Interface.Data;
using Lannoto.Agent.Proxy;
using Lannoto.Contracts.Data.DriveManagement.Rest;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Contracts.Interfaces.ErrorReporting;
using Lannoto.UI.Service.Auxiliary_Classes.FileLevelRestore;
using Lannoto.UI.Service.Contracts.FileLevelRestore;
using Lannoto.UI.Service.Helpers;
using Lannoto.UI.Service.Interface;
using Lannoto.UI.Service.Interface.Dto;
using Lannoto.UI.Service.Mappers;
using IDiskService = Lannoto.Agent.Interface.IDiskService;
using IFileLevelRestoreService = Lannoto.Agent.Interface.IFileLevelRestoreService;
using IVirtualMachineService = Lannoto.Agent.Interface.IVirtualMachineService;
using IVirtualMachineStoreService = Lannoto.Agent.Interface.IVirtualMachineStoreService;

namespace Lannoto.UI.Service
{
    public partial class UserInterfaceService : IUserInterfaceService
    {
        #region Item Level Restore

        /// <summary>
        /// Two modes: page -1 with amount 0 returns the complete, unsorted listing as JSON and
        /// leaves the pager untouched, while any other pair returns one page from
        /// Session.Instance.FileLevelRestorePager. GetFlrBrowser uses the raw mode.
        /// </summary>
        public SimpleResponse GetFileList(string virtualDiskId, string directoryPath, int page,
            int amount)
        {
            try
            {
                // A repeat request for the directory that is already cached is served from the
                // session pager, with no agent round trip. Only a new path, or a request for the
                // raw list, triggers a fresh listing.
                if (Session.Instance.FileLevelRestorePager.SamePath(directoryPath) && !(page == -1 && amount == 0))
                {
                    FileLevelRestorePagerResult result = Session.Instance.FileLevelRestorePager.GetPage(page, amount);
                    return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(result));
                }
                List<FileListItemBrief> files = new List<FileListItemBrief>();
                ListFilesAsyncResult listFilesAsyncResult = null;
                bool listFilesAsync = false;
                // ListFilesAsync only starts the listing on the agent; its bool return lands in
                // listFilesAsync and its status in listFilesAsyncResult, and the entries are
                // fetched afterwards by GetFileList calls.
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                    delegate(IAgentService service) { listFilesAsync = service.ListFilesAsync(virtualDiskId, directoryPath, out listFilesAsyncResult); });
                // The agent-level status is checked before the boolean, so a transport or service
                // failure is reported under its own code and a false return only under the next
                // one.
                if (listFilesAsyncResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_235", listFilesAsyncResult.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, this.logProvider,
                        MethodBase.GetCurrentMethod().Name, listFilesAsyncResult);
                }
                if (!listFilesAsync)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_236", listFilesAsyncResult.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, this.logProvider,
                        MethodBase.GetCurrentMethod().Name, listFilesAsyncResult);
                }
                bool error = false;
                GetFileListResult getResults;
                GetFileListResult getResultsResult;

                // Each agent GetFileList call hands back one batch plus an EndOfResult flag, so
                // the loop keeps fetching until the agent reports the last batch. A batch that
                // reports an error only sets the flag: its lines are still parsed and the loop
                // continues, so EndOperation below still runs before the failure is returned.
                do
                {
                    // Both out targets are cleared each pass so that values from a previous batch
                    // are never read again.
                    getResults = null;
                    getResultsResult = null;
                    proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                        delegate(IAgentService service) { service.GetFileList(out getResults, out getResultsResult);  });

                    if (getResults.ErrorMessage != null || getResultsResult.ReturnResult != AgentServiceReturnResult.Success)
                    {
                        error = true;
                    }
                    for (int i = 0; i < getResults.Result.Length; i++)
                    {
                        // Each entry is pipe-delimited. Field 0 is the byte size, field 1 the date
                        // and field 3 the full path, and field 2 is not used here. For example
                        // "1024|d|x|C:\dir\a.txt" yields Name "a.txt" and SortableSize "1024",
                        // while Size holds the readable form.
                        string[] line = getResults.Result[i].Split('|');
                        // Hash is a fresh GUID on every listing, so it identifies an entry only
                        // within this one result and differs when the same directory is listed
                        // again.
                        FileListItemBrief file = new FileListItemBrief()
                        {
                            Name = Path.GetFileName(line[3]),
                            Size = Utilities.FormatBytesReadable(long.Parse(line[0])),
                            Date = ItemLevelRestore.FormatDateTime(line[1], ItemLevelRestore.TextualShort, false),
                            ShowFile = true,
                            Hash = Guid.NewGuid().ToString(),
                            SortableDate = ItemLevelRestore.FormatDateTime(line[1], ItemLevelRestore.Sortable, false),
                            SortableSize = line[0]
                        };
                        files.Add(file);
                    }
                } while (!getResults.EndOfResult);
                bool success = false;
                AgentServiceReturnResult endOperationResult = null;
                // EndOperation closes the listing on the agent. It runs after the loop whether or
                // not a batch failed, so the agent-side operation is ended before either failure
                // path below returns.
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                    delegate(IAgentService service)
                    {
                        service.EndOperation(out success, out endOperationResult);
                    });

                if (error)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_237", listFilesAsyncResult.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, this.logProvider,
                        MethodBase.GetCurrentMethod().Name, listFilesAsyncResult);
                }
                if (endOperationResult.ReturnResult != AgentServiceReturnResult.Success || !success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_238", listFilesAsyncResult.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, this.logProvider,
                        MethodBase.GetCurrentMethod().Name, listFilesAsyncResult);
                }
                // The raw result goes back unsorted and is not cached, so the pager keeps whatever
                // directory it held before.
                if (page == -1 && amount == 0)
                {
                    return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(files));
                }
                // Names are lowercased before the NaturalSort comparison, so ordering ignores
                // case.
                files.Sort((x, y) => new NaturalSort().Compare(x.Name.ToLower(), y.Name.ToLower()));
                // Caching the sorted list under directoryPath is what lets the SamePath check at
                // the top serve later pages for this directory without another agent listing.
                Session.Instance.FileLevelRestorePager.ReplaceFiles(directoryPath, files);
                FileLevelRestorePagerResult pageResult = Session.Instance.FileLevelRestorePager.GetPage(page, amount);
                return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(pageResult));
            }
            catch (Exception ex)
            {
                // Any exception, including a parse failure on a malformed line, is traced and
                // mapped to a generic failure. This call passes no log provider or result object,
                // unlike the other failure paths.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_239", AgentServiceReturnResult.UnknownError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, null, null, null);
            }
        }

        /// <summary>
        /// Produces the child nodes for one level of the browser tree. A path starting with three
        /// backslashes lists partitions, and a bare partition number ending in a backslash is
        /// opened first. Any other path lists subdirectories followed by .edb files. An unreadable
        /// partition or any exception yields an empty list.
        /// </summary>
        public IEnumerable<TreeviewNode> GetFlrBrowser(string virtualDiskId, string directoryPath)
        {
            try
            {
                var tree = new List<TreeviewNode>();

                //special case when browsing backup disk(different from guest/archive)
                if (directoryPath.StartsWith(@"\\\")) //enum vdisk windows
                {
                    // The prefix is removed and the rest split on backslashes, and each non-blank
                    // numeric segment becomes a partition node. For example "\\\0\1" gives
                    // segments "0" and "1", shown as "Partition 1" and "Partition 2" with paths
                    // "0\\" and "1\\". Non-numeric segments are skipped.
                    var windowsFolder = directoryPath.Replace(@"\\\", "").Split(new[] { '\\' });
                    foreach (string vDiskDrive in windowsFolder)
                    {
                        if (!vDiskDrive.Trim().Equals(string.Empty) && int.TryParse(vDiskDrive, out int driveNumber))
                        {
                            tree.Add(new TreeviewNode
                            {
                                id = Guid.NewGuid().ToString(),
                                type = "folder", //file,folder,drive,partition
                                icon = "fa fa-folder icon-lg", //https://fontawesome.com/v4.7.0/icons/
                                text = Path.GetFileName("Partition " + (driveNumber + 1)),
                                children = true,
                                path = vDiskDrive + @"\\"
                            });
                        }
                    }
                }
                else //enum vdisk partition
                {
                    bool canRead = true;
                    // Stripping every backslash and parsing what is left detects a path such as
                    // "1\" that names a whole partition. That partition is opened through
                    // OpenPartition before listing, and a Data value of "False" marks it
                    // unreadable.
                    if (int.TryParse(directoryPath.Replace(@"\", ""), out int partitionNumber) && directoryPath.EndsWith(@"\"))
                    {
                        SimpleResponse response = OpenPartition(new PartitionBrief()
                        {
                            PartitionNumber = partitionNumber,
                            VirtualDiskId = virtualDiskId,
                        });
                        if (response.Data == "False")
                        {
                            canRead = false;
                        }
                    }
                    if (!canRead)
                    {
                        return tree;
                    }

                    // The directory result is materialized once so that the count check and
                    // AddRange do not enumerate it twice.
                    IEnumerable<TreeviewNode> directories = GetDirectoryList(virtualDiskId, directoryPath);
                    IList<TreeviewNode> list = directories as IList<TreeviewNode> ?? directories.ToList();
                    if (list.Count > 0)
                    {
                        tree.AddRange(list);
                        // At this point the tree holds only directories, so the sort orders
                        // folders alone and the file nodes added below stay after them.
                        tree.Sort((x, y) => new NaturalSort().Compare(x.text?.ToLower() ?? "", y.text?.ToLower() ?? ""));
                    }
                    // Raw mode (-1, 0) returns the full list without replacing the pager cache
                    // used for paged file views.
                    SimpleResponse filesResponse = GetFileList(virtualDiskId, directoryPath, -1, 0);
                    var files = new JsonSerializer().Deserialize <List<FileListItemBrief>>(filesResponse.Data);
                    files.Sort((x, y) => new NaturalSort().Compare(x.Name?.ToLower() ?? "", y.Name?.ToLower() ?? ""));
                    // Only names ending in ".edb" (case-insensitive) become file nodes. A
                    // directoryPath that already ends in a backslash is concatenated directly, and
                    // otherwise Path.Combine inserts the separator.
                    tree.AddRange(files.Where(x => x.Name.ToLower().EndsWith(".edb")).Select(file => new TreeviewNode()
                    {
                        id = Guid.NewGuid().ToString(),
                        type = "file", //file,folder,drive,partition
                        icon = "fa fa-file icon-lg", //https://fontawesome.com/v4.7.0/icons/
                        text = file.Name,
                        children = false,
                        path = directoryPath.EndsWith(@"\") ? directoryPath + file.Name : Path.Combine(directoryPath, file.Name)
                    }));
                }
                return tree;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return new List<TreeviewNode>();
            }
        }
        #endregion

        #region Item Level Restore

        /// <summary>
        /// The session flags are set before the try block, so they stay set even if initialization
        /// fails. ExchangeSubNodes is replaced with an empty dictionary, which discards any nodes
        /// cached by an earlier session before GetExchangeSubNode reads from it.
        /// </summary>
        public SimpleResponse InitializeExchangeStream(ExchangeStreamBrief exchangeStreamBrief,
            BackupLocationBrief backupLocationBrief, string hostId, string virtualMachineSystemId)
        {
            Session.Instance.ExchangeInitialized = true;
            Session.Instance.ExchangeDisposing = false;
            try
            {
                Guid exchangeSessionToken = Guid.Empty;
                AgentServiceReturnResult initializeStreamResult = null;
                Session.Instance.ExchangeSubNodes = new Dictionary<string, ExchangeTreeNode>();
                // The agent call uses the long timeout type and receives the two briefs after
                // mapping to agent contracts, with the new session token returned through an out
                // parameter.
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                     delegate (IAgentService service)
                     {
                         initializeStreamResult = service.InitializeExchangeStream(
                                 Lannoto.UI.Service.Mappers.ExchangeItemLevelRestoreMapper.Map(exchangeStreamBrief),
                                 Lannoto.UI.Service.Mappers.BackupLocationMapper.Map(backupLocationBrief),
                                 out exchangeSessionToken);
                     }, null, AgentServiceClientManager.AgentServiceTimeoutType.Long);
                if (initializeStreamResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_263", initializeStreamResult.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, this.logProvider,
                        MethodBase.GetCurrentMethod().Name, initializeStreamResult);
                }
                // The token is stored only after a successful initialization; on failure any
                // earlier token stays in the session.
                Session.Instance.ExchangeSessionToken = exchangeSessionToken;
                // A successful result carries only a serialized empty string as its data.
                return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(string.Empty));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_264", AgentServiceReturnResult.UnknownError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, null, null, null);
            }
        }

        public SimpleResponse RequestTreeSubNodes(ExchangeItemIdBrief exchangeItemIdBrief)
        {
            try
            {
                // While the session is being disposed, each Exchange request here returns the same
                // failure without contacting the agent.
                if (Session.Instance.ExchangeDisposing)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_248", AgentServiceReturnResult.UnknownError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, null, null, null);
                }
                ExchangeItemID mappedExchangeItemId =ExchangeItemLevelRestoreMapper.MapBrief(exchangeItemIdBrief);
                AgentServiceReturnResult requestTreeNodesResult = null;
                bool success = false;
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                    delegate(IAgentService service)
                    {
                        service.RequestExchangeTreeSubNodes(mappedExchangeItemId, out success,
                            out requestTreeNodesResult);
                    });
                if (requestTreeNodesResult.ReturnResult == AgentServiceReturnResult.Success)
                {
                    // The success flag is serialized twice, so the response data is a JSON string
                    // that itself contains JSON. RequestExchangeEmailPreviews serializes its flag
                    // only once.
                    return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(new JsonSerializer().Serialize(success)));
                }
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to request exchange tree nodes.");
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_315", requestTreeNodesResult.ReturnResult,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, this.logProvider,
                    MethodBase.GetCurrentMethod().Name, requestTreeNodesResult);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_316", AgentServiceReturnResult.UnknownError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, null, null, null);
            }
        }

        /// <summary>
        /// max and lastVerificationToken go to the agent unchanged. The agent returns the mailbox
        /// nodes together with a new verification token and a mail count, and MapMailbox packages
        /// all three into the response.
        /// </summary>
        public SimpleResponse GetExchangeMailboxes(int max, long lastVerificationToken)
        {
            try
            {
                if (Session.Instance.ExchangeDisposing)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_248", AgentServiceReturnResult.UnknownError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, null, null, null);
                }
                AgentServiceReturnResult retrieveTreeNodesResult = null;
                // The empty list is only an initial value; the agent's out parameter replaces it.
                List<ExchangeTreeNode> treeViewNodes = new List<ExchangeTreeNode>();
                long verificationToken = 0;
                int mailCount = 0;
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                    delegate(IAgentService service)
                    {
                        service.GetExchangeMailboxes(max, lastVerificationToken, out treeViewNodes, out verificationToken, out mailCount,
                            out retrieveTreeNodesResult);
                    });
                if (retrieveTreeNodesResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to retreive exchange tree nodes.");
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_317",
                        retrieveTreeNodesResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error,
                        string.Empty, this.logProvider, MethodBase.GetCurrentMethod().Name,
                        retrieveTreeNodesResult);
                }

                return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(ExchangeItemLevelRestoreMapper
                    .MapMailbox(treeViewNodes, verificationToken, mailCount)));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_318", AgentServiceReturnResult.UnknownError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, null, null, null);
            }
        }

        /// <summary>
        /// Answers purely from the session cache without calling the agent. MapTreeId turns the
        /// tree id into an item id whose Id keys ExchangeSubNodes, which InitializeExchangeStream
        /// resets.
        /// </summary>
        public SimpleResponse GetExchangeSubNode(string treeId)
        {
            try
            {
                if (Session.Instance.ExchangeDisposing)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_248", AgentServiceReturnResult.UnknownError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, null, null, null);
                }
                ExchangeItemID id = Lannoto.UI.Service.Mappers.ExchangeItemLevelRestoreMapper.MapTreeId(treeId);
                // A missing key returns a failure response instead of letting the dictionary
                // indexer throw.
                if (!Session.Instance.ExchangeSubNodes.ContainsKey(id.Id))
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_319", AgentServiceReturnResult.UnknownError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, null, null, null);
                }
                ExchangeTreeNode item = Session.Instance.ExchangeSubNodes[id.Id];
                // The single node is wrapped in a list with token and count of zero so it uses the
                // same MapMailbox response shape as GetExchangeMailboxes.
                return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(Lannoto.UI.Service.Mappers.ExchangeItemLevelRestoreMapper
                    .MapMailbox(new List<ExchangeTreeNode> { item}, 0, 0)));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_320", AgentServiceReturnResult.UnknownError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, null, null, null);
            }
        }

        /// <summary>
        /// The brief is mapped to an agent tree node, and the agent is asked to prepare preview
        /// items for it. Only the agent's success flag is returned to the caller.
        /// </summary>
        public SimpleResponse RequestExchangeEmailPreviews(ExchangeTreeNodeBrief exchangeTreeNodeBrief)
        {
            try
            {
                if (Session.Instance.ExchangeDisposing)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_248", AgentServiceReturnResult.UnknownError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, null, null, null);
                }
                bool success = false;
                ExchangeTreeNode exchangeTreeNode = Lannoto.UI.Service.Mappers.ExchangeItemLevelRestoreMapper.Map(exchangeTreeNodeBrief);
                AgentServiceReturnResult requestPreviewItemsResult = null;
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                    delegate(IAgentService service)
                    {
                        service.RequestExchangePreviewItems(exchangeTreeNode, out success,
                            out requestPreviewItemsResult);
                    });
                if (requestPreviewItemsResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_249",
                        requestPreviewItemsResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error,
                        string.Empty, this.logProvider, MethodBase.GetCurrentMethod().Name,
                        requestPreviewItemsResult);
                }
                return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(success));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_250", AgentServiceReturnResult.UnknownError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, null, null, null);
            }
        }

        #endregion
    }
}
