/*
 * Declares WCF operations that set up, disable, pause and inspect replication of virtual machines.
 * Setup takes host-qualified VirtualMachineHostDei identifiers, a pool id and a target host
 * summary, while disable and pause take VirtualMachineDei lists. Every call takes a session token
 * except SetupReplication and GetVirtualMachineReplicationSummaryWithUnconfigured.
 */
using System.Collections.Generic;
using System.ServiceModel;

using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.ReplicationSummary;
using Lannoto.Contracts.Data.Services;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.Config;
using LocationManagement = Lannoto.Contracts.Data.LocationManagement;
using HostManagement = Lannoto.Contracts.Data.HostManagement;

namespace Lannoto.Services.Agent.Interface
{
	[ServiceContract]
	public interface IAgentReplication
	{
		[OperationContract]
		ServiceReturn SetupReplication(List<VirtualMachineHostDei> virtualMachineIdentifiers, string replicationPoolId, ReplicationTargetHostSummary targetHostDetails, CdpMaxFrequency cdpFrequency, string settingsReplicationTargetHostId);
		
		/// <summary>
		/// disableCdp defaults to false. As an optional parameter, the default is filled in only by
		/// C# callers that compile against this interface.
		/// </summary>
		[OperationContract]
		ServiceReturn DisableReplication(string sessionToken, List<VirtualMachineDei> virtualMachineIdentifiers, bool disableCdp = false);

		/// <summary>
		/// A single pauseResume flag applies to every identifier in the list.
		/// </summary>
		[OperationContract]
		ServiceReturn PauseReplication(string sessionToken, List<VirtualMachineDei> virtualMachineIdentifiers, bool pauseResume);

		[OperationContract]
		ServiceReturn GetReplicationVmsBootStatus(string sessionToken, List<VirtualMachineHostDei> virtualMachineIdentifiers);

		/// <summary>
		/// Gets all the configured replicated Virtual Machines on this Hyper V Host including those not backed up
		/// </summary>
		[OperationContract]
		List<VirtualMachineReplicationSummary> GetVirtualMachineReplicationSummaryWithUnconfigured();

		/// <summary>
		/// Returns the virtual machines through an out IEnumerable rather than a ServiceReturn
		/// payload.
		/// </summary>
		[OperationContract]
		ServiceReturn GetRelicationVirtualMachineBackupSettings(string sessionToken, out IEnumerable<VirtualMachine> virtualMachines);

		[OperationContract]
		ServiceReturn<VirtualMachineReplicationSummary> GetVirtualMachineReplicationInfo(string sessionToken, VirtualMachineDei virtualMachineIdentifier);

		/// <summary>
		/// filterReplicationHosts is a nullable HostType, so null is allowed. status comes back as
		/// a ServerLocationStatus from the aliased LocationManagement namespace.
		/// </summary>
		[OperationContract]
		ServiceReturn<List<HostManagement.ReplicationHost>> GetServerReplicationHosts(string sessionToken, ServerBackupLocation location, HostType? filterReplicationHosts, out LocationManagement.ServerLocationStatus status);
	}
}
