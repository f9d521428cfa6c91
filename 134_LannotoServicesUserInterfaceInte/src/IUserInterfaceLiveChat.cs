/*
 * Offers two JSON GET operations, one for live chat status and one for support statistics.
 * licenseValue travels in the query string, as in ?licenseValue=2, and is parsed as an int.
 */
namespace Lannoto.Services.UserInterface.Interface
{
    [System.ServiceModel.ServiceContract]
    public interface IUserInterfaceLiveChat
    {
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle = System.ServiceModel.Web.WebMessageBodyStyle.WrappedRequest)]
        Dto.SimpleResponse RetrieveLiveChatStatus(int licenseValue);

        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json)]
        Dto.SimpleResponse RetrieveSupportStatistics();
    }
}
