/*
 * WCF REST contract for the UI's replication actions, with every reply serialized as JSON in a
 * SimpleResponse. The four VM operations are POSTs whose bare JSON body is deserialized directly
 * into a single brief object. The summary, refresh and delete calls are GETs with no body.
 */
using Lannoto.Contracts.OffsiteServer.Service.Data.Dto;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Lannoto.Contracts.OffsiteServer.Service.Interfaces
{
	[ServiceContract]
	public interface IOffsiteServerUiServiceReplication
	{
		[OperationContract]
		[WebInvoke(UriTemplate = "replication/getreplicationversions", Method = "POST",
			RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Bare)]
		SimpleResponse GetReplicationVersions(ReplicationVmDetailsTargetOperationBrief versionDetails);

		[OperationContract]
		[WebInvoke(UriTemplate = "replication/attachandpoweronvm", Method = "POST",
			RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Bare)]
		SimpleResponse AttachAndPowerOnVm(ReplicationVmDetailsAttachBrief versionDetails);

		/// <summary>
		/// Clients reach this through the route poweroffanddiscardvm, not through the method name,
		/// so changing the UriTemplate changes the public address.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "replication/poweroffanddiscardvm", Method = "POST",
			RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Bare)]
		SimpleResponse TurnOffAndDiscardVm(ReplicationVmDetailsTargetOperationBrief versionDetails);

		[OperationContract]
		[WebInvoke(UriTemplate = "replication/shutdownandmakevmlive", Method = "POST",
			RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Bare)]
		SimpleResponse ShutdownAndMakeVmLive(ReplicationVmDetailsTargetOperationBrief versionDetails);

		[OperationContract]
		[WebInvoke(UriTemplate = "replication/summary", Method = "GET",
			ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse ReplicationSummary();

		[OperationContract]
		[WebInvoke(UriTemplate = "replication/refresh/summary", Method = "GET",
			ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse RefreshReplicationSummary();

		/// <summary>
		/// The {id} path segment binds by name to the string parameter id, so renaming either one
		/// breaks the binding.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "replication/delete/{id}", Method = "GET",
			 ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse DeleteReplication(string id);
	}
}
