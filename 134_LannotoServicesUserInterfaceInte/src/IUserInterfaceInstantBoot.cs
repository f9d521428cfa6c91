/*
 * Declares the instant boot operations as JSON web endpoints, each answering with a
 * SimpleResponse. Only the session start is a POST; every other call is a GET whose single string,
 * the session id, travels in the query string, because WebGet without a UriTemplate maps
 * parameters that way.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using Lannoto.Services.UserInterface.Interface.Dto;

namespace Lannoto.Services.UserInterface.Interface
{
    /// <summary>
    /// The controller's instant boot operations (the engine's api/InstantBoot repeats them).
    /// </summary>
    [ServiceContract]
    public interface IUserInterfaceInstantBoot
    {
        /// <summary>
        /// WrappedRequest is needed because two parameters share one POST body: the JSON object
        /// carries each one under its parameter name, as instruction and isPrimary.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        SimpleResponse InstantBootStartSession(InstructionBrief instruction, bool isPrimary);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse InstantBootMakeLiveVm(string instantBootSessionId);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse InstantBootDiscardVm(string instantBootSessionId);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse InstantBootGetSessionStatus(string instantBootSessionId);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse InstantBootEndSession(string instantBootSessionId);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse InstantBootIsRetryable(string instantBootSessionId);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse InstantBootRetry(string instantBootSessionId);

        /// <summary>
        /// With no parameter this is a bare GET with no query string.
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse RetrieveActiveInstantBoots();
    }
}
