/*
 * WCF REST contract for the virtual machine summary view. It covers summary nodes for a host, the
 * infrastructure tree, per-VM updates, deletion, backup settings and a default retention-days
 * check. All but one operation are JSON GETs whose scalar arguments bind from the query string.
 * The one that takes a list of cluster and VM identifiers is a POST with a JSON body. Each
 * operation returns a SimpleResponse.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using Lannoto.Services.UserInterface.Interface.Dto;
using System.Collections.Generic;

namespace Lannoto.Services.UserInterface.Interface
{
    	/// <summary>
		/// User interface service contract.
		/// </summary>
		[ServiceContract]
		public interface IUserInterfaceVirtualMachineSummary
		{
			[OperationContract]
			[WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
            SimpleResponse GetSummaryNodes(string hostId);

			[OperationContract]
			[WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
            SimpleResponse GetInfrastructureTree(bool plotVirtualMachines, bool configuredOnly);

            [OperationContract]
            [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
            SimpleResponse GetVmSummaryUpdate(bool isPrimary, string clusterId, string virtualMachineSystemId);

            /// <summary>
            /// Deletion is mapped with WebGet, so callers invoke it with a GET and pass both ids as
            /// query parameters.
            /// </summary>
            [OperationContract]
            [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
            SimpleResponse DeleteVirtualMachine(string clusterId, string virtualMachineSystemId);

			[OperationContract]
			[WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
            SimpleResponse GetVmBackupSettings(List<ClusterVmIdentifierBrief> clusterVmIdentifiers);

            [OperationContract]
            [WebGet(ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
            SimpleResponse HasDefaultRetentionDays(bool offsite);
		}
}
