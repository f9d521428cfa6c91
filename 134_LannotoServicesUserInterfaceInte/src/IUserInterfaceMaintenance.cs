/*
 * Offers one argument-free GET that aborts maintenance mode and answers with a JSON
 * Dto.SimpleResponse.
 */
namespace Lannoto.Services.UserInterface.Interface
{
    [System.ServiceModel.ServiceContract]
    public interface IUserInterfaceMaintenance
    {
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle = System.ServiceModel.Web.WebMessageBodyStyle.WrappedRequest)]
        Dto.SimpleResponse AbortMaintenanceMode();
    }
}
