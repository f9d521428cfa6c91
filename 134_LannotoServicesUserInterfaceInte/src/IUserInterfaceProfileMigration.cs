/*
 * Offers one argument-free GET that starts the profile migration tool and answers with a JSON
 * Dto.SimpleResponse.
 */
namespace Lannoto.Services.UserInterface.Interface
{
    [System.ServiceModel.ServiceContract]
    public interface IUserInterfaceProfileMigration
    {
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json)]
        Dto.SimpleResponse StartProfileMigrationTool();
    }
}
