/*
 * Declares a WCF contract of JSON-over-HTTP operations on instances described by
 * MinifiedCmcInstanceBrief. Three parameterless GET operations return lists or trigger actions.
 * Six POST operations use the wrapped request style, so each POST body is a JSON object whose
 * properties carry the method parameter names. Every operation returns SimpleResponse, so clients
 * read all results the same way.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using Lannoto.Services.UserInterface.Interface.Dto;

namespace Lannoto.Services.UserInterface.Interface
{
    [ServiceContract]
    public interface IUserInterfaceCentralMonitoringConsole
    {
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse RetrieveAhbInstances();

        /// <summary>
        /// The wrapped style applies even with a single parameter. The body must be
        /// {"minifiedCmcInstanceBrief": {...}}, not the brief on its own.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse TestInstanceConnection(MinifiedCmcInstanceBrief minifiedCmcInstanceBrief);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse AddAhbInstance(MinifiedCmcInstanceBrief minifiedCmcInstanceBrief);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse RemoveAhbInstance(MinifiedCmcInstanceBrief minifiedCmcInstanceBrief);


        /// <summary>
        /// Two briefs of the same type can travel in one body only because the style is wrapped.
        /// WCF tells oldCmcInstanceBrief and minifiedCmcInstanceBrief apart only by property name,
        /// so clients must send exactly these names.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse UpdateAhbInstance(MinifiedCmcInstanceBrief oldCmcInstanceBrief, MinifiedCmcInstanceBrief minifiedCmcInstanceBrief);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse RefreshAhbInstance(MinifiedCmcInstanceBrief minifiedCmcInstanceBrief);

        /// <summary>
        /// Because this is a wrapped POST, hostId goes inside the same JSON body as the brief, not
        /// in the query string.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse ResetHostReconnectionStatus(MinifiedCmcInstanceBrief minifiedCmcInstanceBrief, string hostId);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse RetrieveAgentInstances();

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse StartCmcFromScratch();
    }
}
