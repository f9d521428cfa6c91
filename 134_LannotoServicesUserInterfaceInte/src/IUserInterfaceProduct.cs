/*
 * Groups product calls for the UI: prerequisite checks for a connection, user preferences,
 * branding, update checks, update and diagnostics settings, and whether the UI runs on the agent
 * machine. Each is exposed over HTTP with its result in a Dto.SimpleResponse. The GETs take any
 * arguments from the query string, and the POSTs take wrapped JSON bodies.
 */
namespace Lannoto.Services.UserInterface.Interface
{
    [System.ServiceModel.ServiceContract]
    public interface IUserInterfaceProduct
    {
        /// <summary>
        /// The ConnectionBrief arrives under a "connectionBrief" member of the wrapped body, not as
        /// the body itself.
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", RequestFormat = System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle = System.ServiceModel.Web.WebMessageBodyStyle.WrappedRequest)]
        Dto.SimpleResponse GetProductPrereq(Dto.ConnectionBrief connectionBrief);

        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json)]
        Dto.SimpleResponse RetrieveUserPreferences();

        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json)]
        Dto.SimpleResponse GetProductBrandManager();

        /// <summary>
        /// This is a GET even though it takes an argument; backgroundCall is read from the query
        /// string, as in ?backgroundCall=true.
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json)]
        Dto.SimpleResponse CheckForUpdates(bool backgroundCall);

        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", RequestFormat = System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle = System.ServiceModel.Web.WebMessageBodyStyle.WrappedRequest)]
        Dto.SimpleResponse SetUpdateGlobals(Dto.UpdateGlobalsBrief updateGlobalsBrief);

        /// <summary>
        /// Wrapped like SetUpdateGlobals, so the body is {"diagnosticGlobalsBrief":{...}}.
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(Method = "POST", RequestFormat = System.ServiceModel.Web.WebMessageFormat.Json, ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle = System.ServiceModel.Web.WebMessageBodyStyle.WrappedRequest)]
        Dto.SimpleResponse SetDiagnosticsGlobals(Dto.DiagnosticGlobalsBrief diagnosticGlobalsBrief);

        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json)]
        Dto.SimpleResponse GetDiagnosticsInfo();

        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json)]
        Dto.SimpleResponse IsUserInterfaceOnAgentMachine();
    }
}
