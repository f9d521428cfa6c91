/*
 * Fetches error notifications as JSON through GET operations: the latest ones, those for one job,
 * or a single one by id. Every argument is passed in the query string.
 */
namespace Lannoto.Services.UserInterface.Interface
{
    [System.ServiceModel.ServiceContract]
    public interface IUserInterfaceNotifications
    {
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle = System.ServiceModel.Web.WebMessageBodyStyle.WrappedRequest)]
        Dto.SimpleResponse GetLatestErrorNotifications();

        /// <summary>
        /// Both strings are separate query parameters bound by name, as in ?jobId=a&amp;id=b.
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle = System.ServiceModel.Web.WebMessageBodyStyle.WrappedRequest)]
        Dto.SimpleResponse GetErrorNotificationsByJobId(string jobId, string id);

        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle = System.ServiceModel.Web.WebMessageBodyStyle.WrappedRequest)]
        Dto.SimpleResponse GetErrorNotificationById(string id);
    }
}
