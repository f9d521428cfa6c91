/*
 * Declares a WCF contract of JSON-over-HTTP operations under the Msp prefix, plus one
 * welcome-message read. Credential objects, MspCredentialBrief and
 * SecurityChallengeCredentialsBrief, are sent only in wrapped POST bodies. The four GET operations
 * take at most one integer, through the query string. Every operation returns SimpleResponse.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using Lannoto.Services.UserInterface.Interface.Dto;

namespace Lannoto.Services.UserInterface.Interface
{
    [ServiceContract]
    public interface IUserInterfaceCloudManagementConsole
    {
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse MspTestConnection(MspCredentialBrief mspCredentials);

        /// <summary>
        /// The wrapped body carries mspCredentials and the allowManagement flag as named properties
        /// of a single JSON object.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse MspConnect(MspCredentialBrief mspCredentials, bool allowManagement);

        /// <summary>
        /// Although it sets values, this is a GET, so currentConnectionStatus arrives as a
        /// query-string integer, for example MspSetGlobals?currentConnectionStatus=2. A value that
        /// does not parse as an int fails in WCF before the implementation runs.
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse MspSetGlobals(int currentConnectionStatus);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse MspGetCurrentGlobals();

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse MspReconnect();

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse MspUnregister(SecurityChallengeCredentialsBrief securityChallengeCredentialsBrief);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse RetrieveRegisterWelcomeMessage();
    }
}
