/*
 * Declares the WCF operations that drive a replication session on the offsite server, and every
 * one takes the control-channel session string as its first argument. Calls that act on a single
 * replication session also take its Guid, while the host queries and the status update take only
 * the control session. Most calls answer with a typed response object; the keep-alive and the
 * status update answer with a plain BaseResponse, and the host list comes back as a bare list.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;

namespace Lannoto.Contracts.OffsiteServer.Service.Interfaces
{
	/// <summary>
	/// Replication control calls on the offsite server's control channel. sessionId is the one
	/// StartSession returned; replicationSessionId names the replication session that
	/// StartReplicationSession began.
	/// </summary>
	[ServiceContract]
	public interface IOffsiteServerRestReplicationControl
	{
		[OperationContract]
		ReplicationStartSessionResponse StartReplicationSession(string sessionId, StartReplicationSessionDetails startReplicationSessionDetails);

		/// <summary>
		/// Destroy, rollback, attach and detach each carry an abort flag beside the two session
		/// ids, and detach adds a discard flag as well.
		/// </summary>
		[OperationContract]
		ReplicationDestroyResponse DestroyReplicationFolder(string sessionId, Guid replicationSessionId, bool abort);

		[OperationContract]
		ReplicationAddVersionResponse AddReplicationVersion(string sessionId, Guid replicationSessionId, AddReplicationVersionDetails versionDetails);

		[OperationContract]
		ReplicationEndSessionResponse ReplicationSessionEnded(string sessionId, Guid replicationSessionId, ReplicationSessionEndedDetails sessionEndedDetails);

		[OperationContract]
		ReplicationPerformRollbackResponse ReplicationRollback(string sessionId, Guid replicationSessionId, bool abort);

		/// <summary>
		/// Takes no body: the two ids alone say what is kept alive, and the answer carries only the
		/// base response fields.
		/// </summary>
		[OperationContract]
		BaseResponse ReplicationKeepAlive(string sessionId, Guid replicationSessionId);

		[OperationContract]
		ReplicationAttachResponse ReplicationAttach(string sessionId, Guid replicationSessionId, DateTime versionToAttach, string newVmName, bool abort);

		[OperationContract]
		ReplicationDetachResponse ReplicationDetach(string sessionId, Guid replicationSessionId, bool discard, bool abort);

		[OperationContract]
		ReplicationGetHostDetailsResponse ReplicationGetServerHostDetails(string sessionId);

		/// <summary>
		/// Returns the host list itself with no response wrapper, unlike the other host query
		/// beside it.
		/// </summary>
		[OperationContract]
		List<ReplicationHost> ReplicationGetServerReplicationHosts(string sessionId);

		[OperationContract]
		ReplicationGetBootedStatusResponse ReplicationGetVmsReplicationBootedStatus(string sessionId, List<VirtualMachineHostDei> vms);

		[OperationContract]
		BaseResponse UpdateReplicationStatus(string sessionId, ReplicationUpdateStatus newStatusDetails);
	}
}
