/*
 * Contract for listing replicated VM versions and starting attach, discard or make-live operations
 * on the replication target. The three Async methods return void, so no outcome reaches the caller
 * through this interface.
 */
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication;
using System;
using Lannoto.Vmb.SharedContracts.Data.Config;


namespace Lannoto.Contracts.OffsiteServer.Service.Interfaces.Replication
{
	public interface IReplicationTargetAttachOperationsManager
	{
		ReplicationAvailableVersion[] GetReplicationAvailableVersions(string accountId, string vmName, string clusterId, string vmSystemId, HostType hostType, string replicationHostI);

		/// <summary>
		/// Takes separate source and attach VM names, and the version is chosen by its DateTime.
		/// </summary>
		void AttachAndPowerOnVmAsync(string accountId, string sourceVmName, string attachVmName, string clusterId, string vmSystemId,
			DateTime version, HostType hostType, string replicationHostI);

		void TurnOffAndDiscardVmAsync(string accountId, string vmName, string clusterId, string vmSystemId, HostType hostType, string replicationHostI);

		void ShutdownAndMakeVmLiveAsync(string accountId, string vmName, string clusterId, string vmSystemId, HostType hostType, string replicationHostI);
	}
}
