/*
 * Relays the Exchange item-level restore requests from the user interface to the agent service.
 * Each call first checks Session.Instance, opens a connection through proxy.OpenConnection and
 * passes the session, host and Exchange session tokens to the agent. It captures the agent's
 * ServiceReturn in a local inside the callback and reads it after OpenConnection returns. Results
 * go back as JSON inside a SimpleResponse built by ResponseMapper. GetExchangeSubFolders fills the
 * shared Session.Instance.ExchangeSubNodes cache, and GetExchangeSubNode and later non-root folder
 * lookups read that cache, so folder listing has to run before those lookups.
 */
using Lannoto.Services.UserInterface.Worker.Helpers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.ServiceModel;
using System.Linq;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Lannoto.Contracts.Data.Services;
using Lannoto.Resources.Strings;
using Lannoto.Contracts.Data.DriveManagement;
using Lannoto.Contracts.Data.DriveManagement.Rest;
using Lannoto.Services.Agent.Interface;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Data.FileLevelRestore;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    public partial class UserInterfaceService
    {
        /// <summary>
        /// Asks the agent to load the child nodes of one Exchange item. The payload is only the
        /// agent's boolean flag, not the nodes themselves.
        /// </summary>
        public SimpleResponse RequestTreeSubNodes(ExchangeItemIdBrief exchangeItemIdBrief)
        {
            try
            {
                // While the Exchange session is being disposed, every call except
                // GetExchangeSubFolders returns a page-alert failure at once and never contacts
                // the agent.
                if (Session.Instance.ExchangeDisposing)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_248",
                        ServiceReturnResult.Failure,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error
                    );
                }

                // Converts the UI brief into the agent's ExchangeItemID before the connection
                // opens, so a mapping exception is caught below and returns the 316 failure
                // without contacting the agent.
                var mappedExchangeItemId = ExchangeItemLevelRestoreMapper.MapBrief(exchangeItemIdBrief);

                ServiceReturn requestTreeNodesResult = null;
                var success = false;
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (serviceProxy) =>
                {
                    requestTreeNodesResult = serviceProxy.RequestExchangeTreeNodeSubNodes(Session.Instance.SessionToken, Session.Instance.FlrConnectedToHost, mappedExchangeItemId, Session.Instance.ExchangeSessionToken);
                    // ResultObject is cast to bool before ReturnResult is checked. A result object
                    // that is not a bool throws here and ends in the catch block rather than in
                    // the 315 branch.
                    success = (bool)requestTreeNodesResult.ResultObject;
                });

                // A non-success result from the agent is passed through as the failure's return
                // result, together with the full ServiceReturn, for logging.
                if (requestTreeNodesResult.ReturnResult != ServiceReturnResult.Success)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to request exchange tree nodes.");

                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_315",
                        requestTreeNodesResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error,
                        string.Empty,
                        logProvider,
                        MethodBase.GetCurrentMethod().Name,
                        requestTreeNodesResult
                    );
                }

                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(JsonConvert.SerializeObject(success)));
            }
            catch (Exception exc)
            {
                // Every unexpected exception, including a null result when the callback did not
                // assign one, is traced and mapped to the generic 316 failure.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exc);
                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_316",
                    ServiceReturnResult.Failure,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error
                );
            }
        }

        /// <summary>
        /// Loads the root mailbox nodes and the total item count. When max is positive and below
        /// that total, it also queues up to max items on the agent, first from the work-file store
        /// and then from the recoverable-items root. The token of the last queue call goes back
        /// with the nodes as the verification token. lastVerificationToken is not read here.
        /// </summary>
        public SimpleResponse GetExchangeMailboxes(int max, long lastVerificationToken)
        {
            try
            {
                if (Session.Instance.ExchangeDisposing)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_248",
                        ServiceReturnResult.Failure,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error
                    );
                }

                // This single variable holds the root-node result and is later overwritten by the
                // first count-only queue call. The check after the connection therefore reports a
                // failure from either of those calls.
                ServiceReturn retrieveTreeNodesResult = null;
                var treeViewNodes = new List<ExchangeTreeNode>();
                // Stays 0 unless a queue call returns a positive token, so a caller gets 0 when
                // nothing was queued.
                var verificationToken = default(long);
                var mailCount = 0;
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (serviceProxy) =>
                {
                    retrieveTreeNodesResult = serviceProxy.RetrieveExchangeTreeNodeRootMailbox(Session.Instance.SessionToken, Session.Instance.FlrConnectedToHost, Session.Instance.ExchangeSessionToken);

                    // Without the root nodes nothing else is attempted, and the failure surfaces
                    // through the check after the connection.
                    if (retrieveTreeNodesResult.ReturnResult != ServiceReturnResult.Success)
                    {
                        return;
                    }

                    treeViewNodes.AddRange((IEnumerable<ExchangeTreeNode>)retrieveTreeNodesResult.ResultObject);

                    // mailCount is the sum of the work-file store count and the recoverable-items
                    // count. A count call that fails adds nothing, so a partial total is still
                    // returned rather than an error.
                    var getExchangeMailboxItemCountworkFile = serviceProxy.GetExchangeMailboxItemCount(
                        Session.Instance.SessionToken,
                        Session.Instance.FlrConnectedToHost,
                        Session.Instance.ExchangeSessionToken,
                        ExchangeItemLevelRestoreConstants.WORK_FILE_STORE_PATH);

                    if (getExchangeMailboxItemCountworkFile.ReturnResult == ServiceReturnResult.Success)
                    {
                        mailCount = (int)getExchangeMailboxItemCountworkFile.ResultObject;
                    }

                    var getExchangeMailboxItemCountRecoverableItem = serviceProxy.GetExchangeMailboxItemCount(
                        Session.Instance.SessionToken,
                        Session.Instance.FlrConnectedToHost,
                        Session.Instance.ExchangeSessionToken,
                        ExchangeItemLevelRestoreConstants.RECEOVERABLE_ITEM_ROOT_PATH);

                    if (getExchangeMailboxItemCountRecoverableItem.ReturnResult == ServiceReturnResult.Success)
                    {
                        mailCount += (int)getExchangeMailboxItemCountRecoverableItem.ResultObject;
                    }

                    // A max of zero or less, or one that already covers every item, means no
                    // queueing. For example, with max 50 and 30 + 20 items, the method returns the
                    // nodes with token 0.
                    if (max <= 0 || max >= mailCount)
                    {
                        return;
                    }

                    // Items left after the first max. For example, with 30 work-file and 20
                    // recoverable items and max 40, mailCount is 50 and remainingCount is 10.
                    int remainingCount = mailCount - max;
                    bool countOnly = true;
                    ServiceReturn serviceReturn;
                    // The count-only call (true) returns an int item count, capped by the max
                    // passed in, for the work-file store. Only a failure here fails the whole
                    // request.
                    retrieveTreeNodesResult = serviceProxy.QueueExchangeItem(
                        Session.Instance.SessionToken,
                        Session.Instance.FlrConnectedToHost,
                        Session.Instance.ExchangeSessionToken,
                        ExchangeItemLevelRestoreConstants.WORK_FILE_STORE_PATH,
                        countOnly,
                        max,
                        0);
                    if (retrieveTreeNodesResult.ReturnResult != ServiceReturnResult.Success)
                    {
                        return;
                    }
                    var itemTotalCount = (int)retrieveTreeNodesResult.ResultObject;
                    var queueToken = default(long);

                    // A second call with countOnly false queues that many items and returns a long
                    // queue token. Its ReturnResult is not checked before the cast.
                    if (itemTotalCount > 0)
                    {
                        serviceReturn = serviceProxy.QueueExchangeItem(
                            Session.Instance.SessionToken,
                            Session.Instance.FlrConnectedToHost,
                            Session.Instance.ExchangeSessionToken,
                            ExchangeItemLevelRestoreConstants.WORK_FILE_STORE_PATH,
                            false,
                            itemTotalCount, 0);
                        queueToken = (long)serviceReturn.ResultObject;
                    }

                    // When the work-file store supplied fewer than max, the shortfall is taken
                    // from the recoverable-items root. In the 30/20, max 40 example, 40 - 30 = 10
                    // more are counted and queued, and the newer token replaces the earlier one.
                    if (itemTotalCount != max)
                    {
                        serviceReturn = serviceProxy.QueueExchangeItem(
                            Session.Instance.SessionToken,
                            Session.Instance.FlrConnectedToHost,
                            Session.Instance.ExchangeSessionToken,
                            ExchangeItemLevelRestoreConstants.RECEOVERABLE_ITEM_ROOT_PATH,
                            countOnly,
                            max - itemTotalCount,
                            0);
                        // A failure here stops further queueing but leaves retrieveTreeNodesResult
                        // successful, so the nodes are still returned with whatever token was
                        // stored so far, possibly 0.
                        if (!(serviceReturn.ReturnResult.Equals(ServiceReturnResult.Success)))
                        {
                            return;
                        }
                        itemTotalCount = (int)serviceReturn.ResultObject;
                        if (itemTotalCount > 0)
                        {
                            serviceReturn = serviceProxy.QueueExchangeItem(
                                Session.Instance.SessionToken,
                                Session.Instance.FlrConnectedToHost,
                                Session.Instance.ExchangeSessionToken,
                                ExchangeItemLevelRestoreConstants.RECEOVERABLE_ITEM_ROOT_PATH,
                                false, itemTotalCount, 0);
                            queueToken = (long)serviceReturn.ResultObject;
                        }
                    }

                    // The token is published before the optional last step, so an early return
                    // below still reports the queue created so far.
                    if (queueToken > 0L)
                    {
                        verificationToken = queueToken;
                    }

                    // Continues only when remainingCount exceeds max. In the 30/20, max 40
                    // example, 40 >= 10, so it returns here. With max 5 and the same counts,
                    // remainingCount is 45, so it continues.
                    if (max <= 0 || max >= remainingCount)
                    {
                        return;
                    }

                    // Counts up to remainingCount items in the recoverable-items root. A failure
                    // or a zero count ends the callback and keeps the earlier verification token.
                    serviceReturn = serviceProxy.QueueExchangeItem(
                        Session.Instance.SessionToken,
                        Session.Instance.FlrConnectedToHost,
                        Session.Instance.ExchangeSessionToken,
                        ExchangeItemLevelRestoreConstants.RECEOVERABLE_ITEM_ROOT_PATH,
                        countOnly,
                        remainingCount, 0);
                    if (!serviceReturn.ReturnResult.Equals(ServiceReturnResult.Success))
                    {
                        return;
                    }
                    itemTotalCount = (int)serviceReturn.ResultObject;
                    if (itemTotalCount <= 0)
                    {
                        return;
                    }
                    // This is the only queue call that passes the existing queueToken instead of
                    // 0. The token it returns becomes the verification token.
                    serviceReturn = serviceProxy.QueueExchangeItem(
                        Session.Instance.SessionToken,
                        Session.Instance.FlrConnectedToHost,
                        Session.Instance.ExchangeSessionToken,
                        ExchangeItemLevelRestoreConstants.RECEOVERABLE_ITEM_ROOT_PATH,
                        false,
                        itemTotalCount,
                        queueToken);

                    verificationToken = (long)serviceReturn.ResultObject;
                });

                // Any exception inside the callback skips this check, goes to the catch block and
                // returns the 318 failure.
                if (retrieveTreeNodesResult.ReturnResult != ServiceReturnResult.Success)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to retreive exchange tree nodes.");

                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_317",
                        retrieveTreeNodesResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error,
                        string.Empty,
                        logProvider,
                        MethodBase.GetCurrentMethod().Name,
                        retrieveTreeNodesResult
                    );
                }

                // The root nodes, the final token and the summed item count are mapped together
                // into the single payload the UI receives.
                var mappedTreeNodes = ExchangeItemLevelRestoreMapper.MapMailbox(treeViewNodes, verificationToken, mailCount);

                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(mappedTreeNodes));
            }
            catch (Exception exc)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exc);
                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_318",
                    ServiceReturnResult.Failure,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error
                );
            }
        }

        /// <summary>
        /// Returns one cached tree node by its UI tree id, without contacting the agent.
        /// </summary>
        public SimpleResponse GetExchangeSubNode(string treeId)
        {
            try
            {
                if (Session.Instance.ExchangeDisposing)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_248",
                        ServiceReturnResult.Failure,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error
                    );
                }

                var mappedTreeId = ExchangeItemLevelRestoreMapper.MapTreeId(treeId);

                // The cache is filled only by GetExchangeSubFolders, so an id whose folder list
                // was never fetched this session gets the 319 failure.
                if (!(Session.Instance.ExchangeSubNodes.ContainsKey(mappedTreeId.Id)))
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_319",
                        ServiceReturnResult.Failure,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error
                        );
                }

                var exchangeTreeNode = Session.Instance.ExchangeSubNodes[mappedTreeId.Id];
                // Reuses the mailbox mapper with a one-node list and zeros for the token and
                // count, so the payload has the same shape as GetExchangeMailboxes.
                var mappedExchangeTreeNode = ExchangeItemLevelRestoreMapper.MapMailbox(new List<ExchangeTreeNode> { exchangeTreeNode }, 0, 0);

                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(mappedExchangeTreeNode));
            }
            catch (Exception exc)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exc);
                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_320",
                    ServiceReturnResult.Failure,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error
                    );
            }
        }

        /// <summary>
        /// Asks the agent to prepare preview items for one tree node. The payload is only the
        /// agent's boolean flag.
        /// </summary>
        public SimpleResponse RequestExchangeEmailPreviews(ExchangeTreeNodeBrief exchangeTreeNodeBrief)
        {
            try
            {
                if (Session.Instance.ExchangeDisposing)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_248",
                        ServiceReturnResult.Failure,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error
                    );
                }

                var success = false;
                var mappedExchangeTreeNode = ExchangeItemLevelRestoreMapper.Map(exchangeTreeNodeBrief);

                ServiceReturn requestPreviewItemsResult = null;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (serviceProxy) =>
                {
                    requestPreviewItemsResult = serviceProxy.RequestExchangePreviewItems(
                        Session.Instance.SessionToken,
                        Session.Instance.FlrConnectedToHost,
                        Session.Instance.ExchangeSessionToken,
                        mappedExchangeTreeNode
                    );

                    // As in the other flag methods, the cast runs before ReturnResult is checked,
                    // so a result object that is not a bool goes to the catch and returns the 250
                    // failure.
                    success = (bool)requestPreviewItemsResult.ResultObject;
                });

                if (requestPreviewItemsResult.ReturnResult != ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_249",
                        requestPreviewItemsResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error,
                        string.Empty,
                        logProvider,
                        MethodBase.GetCurrentMethod().Name,
                        requestPreviewItemsResult
                    );
                }

                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(success));
            }
            catch (Exception exc)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exc);
                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_250",
                    ServiceReturnResult.Failure,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error
                );
            }
        }

        /// <summary>
        /// Returns one page of previews for the current folder. page is 1-based and amount is the
        /// page size. folderSubCount is the folder's item count as supplied by the caller, and it
        /// decides the pager status.
        /// </summary>
        public SimpleResponse GetExchangeItemPage(int page, int amount, int folderSubCount)
        {
            try
            {
                if (Session.Instance.ExchangeDisposing)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_248",
                        ServiceReturnResult.Failure,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error
                    );
                }

                ServiceReturn retrievePreviewItemsResult = null;
                var exchangePreviewList = new List<ExchangePreview>();
                var exchangePagerResult = new ExchangePagerResult();

                // Page 0 is treated as page 1, so startCount never goes negative for page 0.
                if (page == 0)
                {
                    page = 1;
                }

                // Zero-based offset of the first item. For example, page 3 with amount 20 gives
                // startCount 40 and StartItemNumber 41.
                var startCount = amount * (page - 1);

                exchangePagerResult.StartItemNumber = startCount + 1;

                // An offset past the folder count returns an empty NearEnd page without contacting
                // the agent. For example, offset 40 with folderSubCount 35 does this.
                if (startCount > folderSubCount)
                {
                    exchangePagerResult.PagerStatus = PagerStatus.NearEnd;
                    exchangePagerResult.LastPage = page;
                    exchangePagerResult.Emails = new List<ExchangeEmailPreviewBrief>();

                    return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(exchangePagerResult));
                }

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (serviceProxy) =>
                {
                    retrievePreviewItemsResult = serviceProxy.GetExchangePreviewItemsFromCache(
                        Session.Instance.SessionToken,
                        Session.Instance.FlrConnectedToHost,
                        Session.Instance.ExchangeSessionToken,
                        startCount,
                        amount
                    );

                    // On failure the list stays empty and the code after the connection returns
                    // the 321 failure.
                    if (retrievePreviewItemsResult.ReturnResult != ServiceReturnResult.Success)
                    {
                        return;
                    }

                    exchangePreviewList.AddRange((IEnumerable<ExchangePreview>)retrievePreviewItemsResult.ResultObject);
                });

                if (retrievePreviewItemsResult.ReturnResult == ServiceReturnResult.Success)
                {
                    exchangePagerResult.StartItemNumber = startCount + 1;
                    // Equals startCount plus the number of items actually returned. For example,
                    // 40 + 10 = 50.
                    exchangePagerResult.EndItemNumber = ((page - 1) * amount) + exchangePreviewList.Count;

                    // Reaching or passing folderSubCount marks this page as the last one. For
                    // example, EndItemNumber 50 with folderSubCount 50 gives NearEnd and LastPage
                    // 3.
                    if ((startCount <= folderSubCount) && (exchangePagerResult.EndItemNumber >= folderSubCount))
                    {
                        exchangePagerResult.PagerStatus = PagerStatus.NearEnd;
                        exchangePagerResult.LastPage = page;
                    }
                    else
                    {
                        // EndItemNumber - startCount is the returned item count. A short page that
                        // did not reach folderSubCount is NearFront, and a full page is
                        // MiddlePage.
                        if (amount > exchangePagerResult.EndItemNumber - startCount)
                        {
                            exchangePagerResult.PagerStatus = PagerStatus.NearFront;
                        }
                        else
                        {
                            exchangePagerResult.PagerStatus = PagerStatus.MiddlePage;
                        }
                    }

                    exchangePagerResult.Emails = ExchangeItemLevelRestoreMapper.MapEmailList(exchangePreviewList);

                    return ResponseMapper.MapSuccess(
                        JsonConvert.SerializeObject(exchangePagerResult)
                    );
                }

                // Only a non-success agent result reaches this point. Exceptions, including a null
                // result, go to the catch block.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to retreive exchange emails.");

                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_321",
                    retrievePreviewItemsResult.ReturnResult,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error
                );
            }
            catch (Exception exc)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exc);
                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_322",
                    ServiceReturnResult.Failure,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error
                );
            }
        }

        /// <summary>
        /// Lists the mail subfolders under a tree node as TreeviewNode objects for the tree view
        /// and caches each folder's node. It returns a plain list rather than a SimpleResponse, so
        /// every failure produces an empty list instead of an error.
        /// </summary>
        public IEnumerable<TreeviewNode> GetExchangeSubFolders(string treeId, string currentPath)
        {
            try
            {
                // Ids starting with "$$" are mapped directly as tree ids. Any other id is a
                // backslash path whose last non-empty segment must already be a key in
                // ExchangeSubNodes.
                var isRoot = treeId.StartsWith("$$");
                // A path with no non-empty segment makes Last throw, and a segment missing from
                // the cache throws KeyNotFoundException. Both are caught below and return an empty
                // list.
                var exchangeItemId = isRoot
                    ? ExchangeItemLevelRestoreMapper.MapTreeId(treeId)
                    : Session.Instance.ExchangeSubNodes[treeId.Split('\\').Last(x => !string.IsNullOrEmpty(x))].ItemID;

                ServiceReturn subFolderResult = null;
                var exchangeTreeNodes = new List<ExchangeTreeNode>();

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (serviceProxy) =>
                {
                    subFolderResult = serviceProxy.RetrieveExchangeTreeNodeMailSubFolder(Session.Instance.SessionToken, Session.Instance.FlrConnectedToHost, exchangeItemId, Session.Instance.ExchangeSessionToken);
                    // ResultObject is added to the list before ReturnResult is checked, so a
                    // failed call whose result object is not a node sequence throws into the catch
                    // block.
                    exchangeTreeNodes.AddRange((IEnumerable<ExchangeTreeNode>)subFolderResult.ResultObject);
                });

                List<TreeviewNode> nodeList = new List<TreeviewNode>();

                if (subFolderResult.ReturnResult != ServiceReturnResult.Success)
                {
                    return nodeList;
                }

                foreach (var exchangeTreeNode in exchangeTreeNodes)
                {
                    // The first node cached under an id is kept, so fetching the same folder again
                    // does not replace its cached data.
                    if (!(Session.Instance.ExchangeSubNodes.ContainsKey(exchangeTreeNode.ItemID.Id)))
                    {
                        Session.Instance.ExchangeSubNodes.Add(exchangeTreeNode.ItemID.Id, exchangeTreeNode);
                    }

                    // The path built here is what later calls pass back as treeId and currentPath.
                    // For a root id it is ParentId\Id\childId\. Otherwise the child id is appended
                    // to currentPath, so "a\b\" with child "c" gives "a\b\c\". A positive Count
                    // gives the filled folder icon and a label such as "Inbox (12)".
                    nodeList.Add(new TreeviewNode()
                    {
                        children = exchangeTreeNode.Expandable,
                        icon = exchangeTreeNode.Count > 0 ? $"fa fa-folder" : "fa fa-folder-o",
                        id = ExchangeItemLevelRestoreMapper.MapTreeId(exchangeTreeNode.ItemID),
                        path = isRoot
                            ? (exchangeItemId.ParentId + "\\" + exchangeItemId.Id + @"\" + exchangeTreeNode.ItemID.Id + @"\")
                            : ($"{currentPath}{exchangeTreeNode.ItemID.Id}" + @"\"),
                        text = exchangeTreeNode.Name + (exchangeTreeNode.Count > 0 ? $" ({exchangeTreeNode.Count})" : ""),
                        type = "folder"
                    });
                }

                return nodeList;
            }
            catch (Exception exc)
            {
                // Exceptions are only traced, so the tree simply shows no subfolders.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exc);

                return new List<TreeviewNode>();
            }
        }

        /// <summary>
        /// Converts the UI's selected items into agent ExchangeItemIDs and queues them for
        /// extraction on the agent in one call. The success payload is an empty JSON string.
        /// </summary>
        public SimpleResponse BatchRulesetItems(List<ExchangeItemIdBrief> rulesetBatch)
        {
            try
            {
                if (Session.Instance.ExchangeDisposing)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_248",
                        ServiceReturnResult.Failure,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error
                    );
                }

                var exchangeItemIds = new List<ExchangeItemID>();

                foreach (var item in rulesetBatch)
                {
                    // An item with both ParentId and Types null carries only a tree id string, so
                    // it is decoded from Id. Every other item is mapped field by field. A null
                    // rulesetBatch throws in the loop and returns the 324 failure.
                    if (item.ParentId == null && item.Types == null)
                    {
                        exchangeItemIds.Add(ExchangeItemLevelRestoreMapper.MapTreeId(item.Id));
                    }
                    else
                    {
                        exchangeItemIds.Add(ExchangeItemLevelRestoreMapper.MapId(item));
                    }
                }

                ServiceReturn exchangeQueueExtractItemResult = null;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (serviceProxy) =>
                {
                    // One call carries the whole batch. An empty batch is still sent to the agent
                    // as an empty list.
                    exchangeQueueExtractItemResult = serviceProxy.ExchangeQueueExtractItems(
                        Session.Instance.SessionToken,
                        Session.Instance.FlrConnectedToHost,
                        exchangeItemIds,
                        Session.Instance.ExchangeSessionToken
                    );
                });

                if (exchangeQueueExtractItemResult.ReturnResult != ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_323",
                        exchangeQueueExtractItemResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error
                    );
                }

                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(string.Empty));
            }
            catch (Exception exc)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exc);
                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_324",
                    ServiceReturnResult.Failure,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error
                );
            }
        }

        /// <summary>
        /// Asks the agent to extract the Exchange items to the given destination and returns the
        /// agent's boolean flag. Its failure codes run from 254 to 256 instead of the 248 used by
        /// the other disposing checks.
        /// </summary>
        public SimpleResponse ExchangeExtract(string destination)
        {
            try
            {
                if (Session.Instance.ExchangeDisposing)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_254",
                        ServiceReturnResult.Failure,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error
                    );
                }

                ServiceReturn extractResult = null;
                var success = false;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (serviceProxy) =>
                {
                    extractResult = serviceProxy.LevelRestoreExchangeExtract(
                         Session.Instance.SessionToken,
                         Session.Instance.FlrConnectedToHost,
                         Session.Instance.ExchangeSessionToken,
                         destination);

                    // The cast runs before ReturnResult is checked, so a result object that is not
                    // a bool goes to the catch and returns the 256 failure.
                    success = (bool)extractResult.ResultObject;
                });

                if (extractResult.ReturnResult != ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_255",
                        extractResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error,
                        string.Empty,
                        logProvider,
                        MethodBase.GetCurrentMethod().Name,
                        extractResult
                    );
                }

                // The extracting flag is set only after the agent reports success, so a failed or
                // throwing call leaves the session state unchanged.
                Session.Instance.ExchangeLevelRestoreExtracting = true;

                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(success));
            }
            catch (Exception exc)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exc);
                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_256",
                    ServiceReturnResult.Failure,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error
                );
            }
        }
    }
}
