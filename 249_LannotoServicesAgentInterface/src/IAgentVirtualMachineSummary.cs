/*
 * Declares WCF read calls for virtual machine and infrastructure summaries, plus virtual machine
 * discovery, active instant boots and immutable backup locations at risk. Several of these queries
 * return bare lists or sequences with no ServiceReturn, so they carry no status object.
 */
using System.Collections.Generic;
using System.ServiceModel;

using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Services;

using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.InstantBoot;
using Lannoto.Contracts.Data.Config;
using ClusterVmIdentifier = Lannoto.Vmb.SharedContracts.Data.Config.ClusterVmIdentifier;

namespace Lannoto.Services.Agent.Interface
{
	[ServiceContract]
	public interface IAgentVirtualMachineSummary
	{
		[OperationContract]
		List<VirtualMachineSummary> GetVirtualMachineSummaryView();

		/// <summary>
		/// clusterVmIdentifiers defaults to null, and the compiler supplies that default only for
		/// C# callers.
		/// </summary>
		[OperationContract]
		IEnumerable<VirtualMachineSummary> GetVirtualMachineSummary(List<ClusterVmIdentifier> clusterVmIdentifiers = null);

		[OperationContract]
		IEnumerable<VirtualMachineBase> GetVirtualMachine();

		[OperationContract]
		VirtualMachineBase GetVirtualMachineBase(ClusterVmIdentifier clusterVmIdentifier);

		[OperationContract]
		IEnumerable<VirtualMachineSummary> GetVirtualMachineSummaryByHostId(string hostId);

		/// <summary>
		/// hostErrors is a SortedList keyed by string, so its entries come back ordered by key. The
		/// out parameter comes before the two bool flags in the call.
		/// </summary>
		[OperationContract]
		ServiceReturn DiscoverAndInsertVirtualMachines(List<string> hostIds, out SortedList<string, ErrorMessage> hostErrors, bool updateVmNamesInConfig, bool isManuallyTriggered);

		[OperationContract]
		List<InfrastructureSummary> GetInfrastructureSummary();

		/// <summary>
		/// The only member of this contract that takes a session token.
		/// </summary>
		[OperationContract]
		ServiceReturn GetActiveInstantBoots(string sessionToken, out List<ActiveInstantBoot> activeInstantBoots);

        [OperationContract]
        List<ImmutableBackupLocationAtRisk> GetImmutableBackupLocationsAtRisk();

	}
}
