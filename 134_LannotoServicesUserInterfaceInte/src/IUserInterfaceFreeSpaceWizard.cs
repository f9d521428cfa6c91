using System.ServiceModel;
using System.ServiceModel.Web;

using Lannoto.Services.UserInterface.Interface.Dto;

namespace Lannoto.Services.UserInterface.Interface
{
    /// <summary>
    /// Service contact for the free space wizard.
    /// </summary>
    [ServiceContract]
    public interface IUserInterfaceFreeSpaceWizard
    {
        /// <summary>
        /// Frees space by deleting the requested backup versions.
        /// </summary>
        /// <param name="deleteBackupVersionsRequestBrief">The backup versions to delete.</param>
        /// <returns>
        /// The the response.
        /// </returns>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse FreeSpace(DeleteBackupVersionsRequestBrief deleteBackupVersionsRequestBrief);
    }
}
