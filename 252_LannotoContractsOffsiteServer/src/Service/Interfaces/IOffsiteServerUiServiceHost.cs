/*
 * Declares the JSON routes that manage replication hosts. Create and update post a JSON array, so
 * several hosts go in one request. Delete and cluster removal take an id from the path. Listing
 * and connection testing take nothing. Every route answers with a SimpleResponse.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using Lannoto.Contracts.OffsiteServer.Service.Data.Dto;

namespace Lannoto.Contracts.OffsiteServer.Service.Interfaces
{
	/// <summary>
	/// The replication target hosts of the offsite server, as the UI service offers them. Routes
	/// are this build's, in the form of IOffsiteServerUiServiceReplication's.
	/// </summary>
	[ServiceContract]
	public interface IOffsiteServerUiServiceHost
	{
		/// <summary>
		/// The body is a bare JSON array of ReplicationHostDei, the same shape
		/// UpdateReplicationHost takes.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "host/create", Method = "POST",
			RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Bare)]
		SimpleResponse CreateReplicationHost(List<ReplicationHostDei> hosts);

		/// <summary>
		/// The cluster id, like the host id for deletion, arrives as a string from the last path
		/// segment, with no body.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "host/removecluster/{clusterId}", Method = "GET",
			ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse RemoveCluster(string clusterId);

		[OperationContract]
		[WebInvoke(UriTemplate = "host/list", Method = "GET",
			ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse GetReplicationHosts();

		[OperationContract]
		[WebInvoke(UriTemplate = "host/delete/{hostId}", Method = "GET",
			ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse DeleteReplicationHost(string hostId);

		[OperationContract]
		[WebInvoke(UriTemplate = "host/testconnection", Method = "GET",
			ResponseFormat = WebMessageFormat.Json)]
		SimpleResponse TestReplicationHostConnection();

		[OperationContract]
		[WebInvoke(UriTemplate = "host/update", Method = "POST",
			RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json,
			BodyStyle = WebMessageBodyStyle.Bare)]
		SimpleResponse UpdateReplicationHost(List<ReplicationHostDei> hosts);
	}
}
