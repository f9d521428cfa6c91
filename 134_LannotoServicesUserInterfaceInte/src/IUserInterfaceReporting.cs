/*
 * Returns replication history for one virtual machine, archived operations, and error history as
 * JSON through GET operations.
 */
namespace Lannoto.Services.UserInterface.Interface
{
    [System.ServiceModel.ServiceContract]
    public interface IUserInterfaceReporting
    {
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle = System.ServiceModel.Web.WebMessageBodyStyle.WrappedRequest)]
        Dto.SimpleResponse GetReplicationHistory(string virtualMachineId, bool onlyRecent);

        /// <summary>
        /// Each argument is its own query parameter, as in
        /// ?options=...&amp;includeVmWare=true&amp;includeHyperV=false; options is a plain string,
        /// so any structure inside it is left to the implementation.
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle = System.ServiceModel.Web.WebMessageBodyStyle.WrappedRequest)]
        Dto.SimpleResponse GetArchivedOperations(string options, bool includeVmWare, bool includeHyperV);

        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json, BodyStyle = System.ServiceModel.Web.WebMessageBodyStyle.WrappedRequest)]
        Dto.SimpleResponse GetErrorHistory(string options);
    }
}
