/*
 * Declares a WCF contract for connection handling and simple lookups. Every operation is an HTTP
 * GET except AttemptConnect, which takes a ConnectionBrief as a bare JSON POST body. All
 * operations return SimpleResponse as JSON except LiveChat, which returns a raw Message.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using Lannoto.Services.UserInterface.Interface.Dto;

namespace Lannoto.Services.UserInterface.Interface
{
    [ServiceContract]
    public interface IUserInterfaceConnectivity
    {
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetHeartbeat(bool getMountedDriveStatusResult);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse AttemptConnect(ConnectionBrief connection);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse ForgetConnection(bool toggle);

        /// <summary>
        /// The C# default of false only applies to callers compiled against this interface. An HTTP
        /// client passes removePersistentConnections in the query string.
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse ChangeConnection(bool removePersistentConnections = false);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetLanguage();

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetConnectionInfo();

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetPathToLogs();


        /// <summary>
        /// Returning Message bypasses the JSON formatter, so the implementation builds the whole
        /// reply, including its body and content type.
        /// </summary>
        [OperationContract]
        [WebGet]
        Message LiveChat();
    }
}
