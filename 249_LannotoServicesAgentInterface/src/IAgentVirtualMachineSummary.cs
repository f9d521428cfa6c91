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
	/// <summary>
	/// WCF contract for virtual-machine, infrastructure, instant-boot and immutable-location
	/// summaries.
	/// </summary>
	[ServiceContract]
	public interface IAgentVirtualMachineSummary
	{
		[OperationContract]
		ServiceReturn GetVirtualMachineSummaryView(string sessionToken, out List<VirtualMachineSummary> virtualMachineSummaries);

		/// <summary>
		/// Limits the summaries to the given cluster virtual-machine identifiers.
		/// </summary>
		[OperationContract]
		ServiceReturn GetVirtualMachineSummary(string sessionToken, List<ClusterVmIdentifier> clusterVmIdentifiers, out IEnumerable<VirtualMachineSummary> virtualMachineSummaries);

		[OperationContract]
		ServiceReturn GetVirtualMachine(string sessionToken, out IEnumerable<VirtualMachineBase> virtualMachines);

		[OperationContract]
		ServiceReturn<VirtualMachineBase> GetVirtualMachineBase(string sessionToken, ClusterVmIdentifier clusterVmIdentifier);

		[OperationContract]
		ServiceReturn GetVirtualMachineSummaryByHostId(string sessionToken, string hostId, out IEnumerable<VirtualMachineSummary> virtualMachineSummaries);

		/// <summary>
		/// Per-host errors come back keyed by host id in a sorted list, so one failing host does
		/// not hide results for the others.
		/// </summary>
		[OperationContract]
		ServiceReturn DiscoverAndInsertVirtualMachines(string sessionToken, List<string> hostIds, out SortedList<string, ErrorMessage> hostErrors, bool updateVmNamesInConfig, bool isManuallyTriggered);

		[OperationContract]
		ServiceReturn GetInfrastructureSummary(string sessionToken, out IEnumerable<InfrastructureSummary> infrastructureSummaries);

		[OperationContract]
		ServiceReturn GetActiveInstantBoots(string sessionToken, out List<ActiveInstantBoot> activeInstantBoots);

        /// <summary>
        /// Lists the immutable backup locations the agent reports as at risk.
        /// </summary>
        [OperationContract]
        ServiceReturn GetImmutableBackupLocationsAtRisk(string sessionToken, out List<ImmutableBackupLocationAtRisk> backupLocations);

	}
}
