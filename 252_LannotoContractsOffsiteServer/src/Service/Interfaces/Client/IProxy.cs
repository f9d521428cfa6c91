/*
 * Groups the calls a client makes to a remote offsite server service into six sub-proxies, exposed
 * as read-only properties on IProxy. Every method takes ControlConnectionDetails to choose the
 * target. All of them except ISessionsProxy.StartSession also take a string session id, so
 * StartSession is the one call that can be made without one. Replication calls that act on one
 * replication are further keyed by a Guid replicationSessionId. Most results derive from named
 * response types, and BaseResponse is used where only success or failure comes back.
 */
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication;
using Lannoto.Obs.SharedContracts;
using Lannoto.Obs.SharedContracts.Service.Data.Connection;
using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using System;
using System.Collections.Generic;

namespace Lannoto.Contracts.OffsiteServer.Service.Interfaces.Client
{
	public interface IProxy
	{
		IBusTransferProxy BusTransferProxy { get; }

		IConfigurationProxy ConfigurationProxy { get; }

		IJobsProxy JobsProxy { get; }

		IReplicationControlProxy ReplicationControlProxy { get; }

		IRestoreableOperationsProxy RestoreableOperationsProxy { get; }

		ISessionsProxy Sessions { get; }
	}

	public interface IBusTransferProxy
	{
		StartBusTransferResponse Start(ControlConnectionDetails connectionDetails, string sessionId);
	}

	public interface IConfigurationProxy
	{
		BaseResponse UpdateRetentionPolicy(ControlConnectionDetails connectionDetails, List<EntityRetentionPolicy> retentionPolicies, string sessionId);
	}

	public interface IJobsProxy
	{
		/// <summary>
		/// The async flag here and on SendInstruction and StartJob is passed through to the
		/// service; the signature alone does not show how it changes the reply.
		/// </summary>
		JobResultResponse EndJob(ControlConnectionDetails connectionDetails, string sessionId, bool async);

		JobStatusResponse GetJobStatus(ControlConnectionDetails connectionDetails, string sessionId);

		InstructionResponse SendInstruction(ControlConnectionDetails connectionDetails, Instruction instruction, string sessionId, bool async);

		StartJobResponse StartJob(ControlConnectionDetails connectionDetails, JobDetails jobDetails, string sessionId, bool async);
	}

	public interface IReplicationControlProxy
	{
		/// <summary>
		/// Destroy, ReplicationRollback, ReplicationAttach and ReplicationDetach each carry an
		/// abort flag alongside the replication Guid.
		/// </summary>
		ReplicationDestroyResponse Destroy(ControlConnectionDetails connectionDetails, string sessionId, Guid replicationSessionId, bool abort);

		ReplicationAddVersionResponse AddVersion(ControlConnectionDetails connectionDetails, string sessionId,
			Guid replicationSessionId, AddReplicationVersionDetails versionDetails);

		ReplicationEndSessionResponse PollSessionEnded(ControlConnectionDetails connectionDetails, string sessionId,
			Guid replicationSessionId, ReplicationSessionEndedDetails sessionEndedDetails);

		/// <summary>
		/// Takes no replicationSessionId, unlike the calls that act on an existing replication, and
		/// returns a ReplicationStartSessionResponse.
		/// </summary>
		ReplicationStartSessionResponse StartReplicationSession(ControlConnectionDetails connectionDetails, string sessionId,
			StartReplicationSessionDetails startReplicationSessionDetails);

		ReplicationPerformRollbackResponse ReplicationRollback(ControlConnectionDetails connectionDetails, string sessionId, Guid replicationSessionId, bool abort);

		BaseResponse ReplicationKeepAlive(ControlConnectionDetails connectionDetails, string sessionId, Guid replicationSessionId);

		/// <summary>
		/// versionToAttach selects the replicated version by its DateTime, and newVmName gives the
		/// name for the attached machine.
		/// </summary>
		ReplicationAttachResponse ReplicationAttach(ControlConnectionDetails connectionDetails, string sessionId,
			Guid replicationSessionId, DateTime versionToAttach, string newVmName, bool abort);

		/// <summary>
		/// discard is a separate flag from abort, so callers set the two independently.
		/// </summary>
		ReplicationDetachResponse ReplicationDetach(ControlConnectionDetails connectionDetails, string sessionId,
			Guid replicationSessionId, bool discard, bool abort);

		ReplicationGetHostDetailsResponse ReplicationGetServerHostDetails(
			ControlConnectionDetails connectionDetails, string sessionId);

		/// <summary>
		/// Takes the VMs to check as a list of VirtualMachineHostDei and has no
		/// replicationSessionId.
		/// </summary>
		ReplicationGetBootedStatusResponse ReplicationGetVmsReplicationBootedStatus(
		   ControlConnectionDetails connectionDetails, string sessionId, List<VirtualMachineHostDei> vms);

		BaseResponse UpdateReplicationStatus(
			ControlConnectionDetails connectionDetails, string sessionId, ReplicationUpdateStatus newStatusDetails);

		/// <summary>
		/// Returns a plain List of ReplicationHost instead of a response wrapper, so there is no
		/// response object to carry a status.
		/// </summary>
		List<ReplicationHost> ReplicationGetServerReplicationHosts(
		   ControlConnectionDetails connectionDetails, string sessionId);
	}

	public interface IRestoreableOperationsProxy
	{
		RestoreDetailsResponse GetRestoreDetails(ControlConnectionDetails connectionDetails, RestoreDetailsRequest restoreDetailsRequest, string sessionId);
	}

	public interface ISessionsProxy
	{
		BaseResponse EndSession(ControlConnectionDetails connectionDetails, string sessionId);

		/// <summary>
		/// Takes SessionDetails and returns a SessionResponse.
		/// </summary>
		SessionResponse StartSession(ControlConnectionDetails connectionDetails, SessionDetails sessionDetails);
	}
}
