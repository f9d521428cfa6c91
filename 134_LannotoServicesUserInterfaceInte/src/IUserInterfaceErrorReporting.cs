/*
 * Declares a WCF contract for error reports. A bare POST takes an ErrorReportRequestBrief, a
 * wrapped POST takes a report path, and two parameterless GET operations abort either step. Every
 * operation returns SimpleResponse as JSON.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using Lannoto.Services.UserInterface.Interface.Dto;

namespace Lannoto.Services.UserInterface.Interface
{
    [ServiceContract]
    public interface IUserInterfaceErrorReporting
    {
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse InitiateErrorReportGeneration(ErrorReportRequestBrief errorReportRequestBrief);

        /// <summary>
        /// Because this is a wrapped POST, the path travels in the JSON body as
        /// {"pathToErrorReport": "..."} rather than in the URL, so it does not need to be escaped
        /// into a query string.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse UploadErrorReport(string pathToErrorReport);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse AbortErrorReportUpload();

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse AbortErrorReportGeneration();
    }
}
