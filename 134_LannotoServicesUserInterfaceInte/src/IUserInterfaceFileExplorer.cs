/*
 * Declares a WCF contract for file-system access over HTTP with JSON. It has a bare POST that
 * takes CreateNewDirectoryParameters, a GET that lists one directory as TreeviewNode items, and a
 * wrapped POST that lists logical drives for a HostBrief.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using Lannoto.Contracts.Data.DriveManagement.Rest;
using Lannoto.Services.UserInterface.Interface.Dto;

namespace Lannoto.Services.UserInterface.Interface
{
    [ServiceContract]
    public interface IUserInterfaceFileExplorer
    {
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse CreateNewDirectory(CreateNewDirectoryParameters directoryParameters);

        /// <summary>
        /// The default of true for ignoreHiddenOrSystem only applies to callers compiled against
        /// this interface. HTTP clients pass it in the query string, together with directoryPath
        /// and hostId.
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        IEnumerable<TreeviewNode> ListDirectory(string directoryPath, string hostId, bool ignoreHiddenOrSystem = true);

        /// <summary>
        /// The wrapped style is required here to carry refreshCache, refreshTimeout and hostBrief
        /// as three named properties of one JSON body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse ListLogicalDrives(bool refreshCache, int refreshTimeout, HostBrief hostBrief);
    }
}
