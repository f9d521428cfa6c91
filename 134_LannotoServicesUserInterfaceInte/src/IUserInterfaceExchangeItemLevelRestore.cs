/*
 * Declares a WCF contract for browsing and extracting Exchange items over HTTP with JSON.
 * InitializeExchangeStream receives stream, backup location, host, virtual machine and cluster
 * details in one wrapped POST. The other operations address mailboxes, tree nodes, item pages and
 * extraction through tree ids, item briefs or paging numbers. Most operations return
 * SimpleResponse, but GetFlrBrowser and GetExchangeSubFolders return TreeviewNode sequences
 * directly.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using Lannoto.Contracts.Data.DriveManagement.Rest;
using Lannoto.Services.UserInterface.Interface.Dto;

namespace Lannoto.Services.UserInterface.Interface
{
    [ServiceContract]
    public interface IUserInterfaceExchangeItemLevelRestore
    {
        /// <summary>
        /// The node sequence is returned as a plain JSON array rather than inside SimpleResponse.
        /// Clients of this operation and of GetExchangeSubFolders must therefore parse a different
        /// shape from the other operations in this contract.
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        IEnumerable<TreeviewNode> GetFlrBrowser(string virtualDiskId,string directoryPath);

        /// <summary>
        /// WCF allows six parameters in one POST body only in wrapped style. The JSON object needs
        /// properties named exchangeStreamBrief, backupLocationBrief, hostId,
        /// virtualMachineSystemId, versionFormat and clusterId, and versionFormat must be a JSON
        /// integer.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse InitializeExchangeStream(ExchangeStreamBrief exchangeStreamBrief, BackupLocationBrief backupLocationBrief, string hostId,
            string virtualMachineSystemId, int versionFormat, string clusterId);

        /// <summary>
        /// Both values are parsed from the query string. Because lastVerificationToken is a long,
        /// it accepts values beyond the int range, such as 3000000000, while max must fit in an
        /// int.
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetExchangeMailboxes(int max, long lastVerificationToken);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse RequestTreeSubNodes(ExchangeItemIdBrief exchangeItemIdBrief);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetExchangeSubNode(string treeId);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse RequestExchangeEmailPreviews(ExchangeTreeNodeBrief exchangeTreeNodeBrief);

        /// <summary>
        /// All three paging values come from the query string as integers, for example
        /// GetExchangeItemPage?page=2&amp;amount=50&amp;folderSubCount=10.
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetExchangeItemPage(int page, int amount, int folderSubCount);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        IEnumerable<TreeviewNode> GetExchangeSubFolders(string treeId, string currentPath);

        /// <summary>
        /// The batch is posted as a JSON array inside a wrapped object, {"rulesetBatch": [...]}, so
        /// every item brief in the batch travels in a single request.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse BatchRulesetItems(List<ExchangeItemIdBrief> rulesetBatch);

        /// <summary>
        /// destination travels in the query string of a GET, so the client must URL-encode
        /// characters such as spaces before sending it.
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse ExchangeExtract(string destination);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse ResetExchangeExtractionList();

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse CancelExchangeExtraction();

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse ResetExchange();

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse GetFullExchangeEmail(ExchangeItemIdBrief exchangeItemIdBrief);

        /// <summary>
        /// Both values come from the query string, for example
        /// SortExchangeItemList?column=1&amp;isAscending=false. A non-integer column or a
        /// non-boolean flag fails parsing in WCF.
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse SortExchangeItemList(int column, bool isAscending);
    }
}
