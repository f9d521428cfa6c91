/*
 * Declares the replication operations as JSON web endpoints, each answering with a SimpleResponse.
 * Each POST has one argument sent bare as the whole body: a brief object for setup, disable and
 * the single VM summary, a JSON array of VM briefs for pause, continue and boot status.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using Lannoto.Services.UserInterface.Interface.Dto;

namespace Lannoto.Services.UserInterface.Interface
{
    /// <summary>
    /// The controller's replication operations (the engine's api/Replication repeats them).
    /// </summary>
    [ServiceContract]
    public interface IUserInterfaceReplication
    {
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse SetupReplication(EnableReplicationBrief replication);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse DisableReplication(DisableReplicationBrief replicationInfo);

        /// <summary>
        /// The body is a JSON array, so a caller acting on one machine still sends a list of one.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse PauseReplication(List<VirtualMachineBrief> vms);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse ContinueReplication(List<VirtualMachineBrief> vms);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetBootStatusFromReplicationServer(List<VirtualMachineBrief> vms);

        /// <summary>
        /// The only GET here, so it takes no argument.
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetReplicationInfrastructureTree();

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetVirtualMachineReplicationSummary(VirtualMachineBrief vm);
    }
}
