/*
 * Declares a contract for querying a virtualization environment: testing host connections, listing
 * datastores, virtual machines and virtual disks, reporting cluster and operating system, building
 * infrastructure summaries, and getting a host's external identifier.
 */
using System.Collections.Generic;

namespace Lannoto.Providers.Proxmox.Contracts
{
    public interface IEnvironment
    {
        /// <summary>
        /// Returns its results only through out parameters: separate success flags for the
        /// management server and the hypervisor, a failure reason and the host name.
        /// </summary>
        void TestHostConnection(Vmb.SharedContracts.Data.Config.HostBase host, bool hypervisorOnly,
            out bool successfulConnectionManagementServer, out bool successfulConnectionHypervisor,
            out Vmb.SharedContracts.Data.HostManagement.FailedHostConnectionReason failureReason, out string hostName);
        /// <summary>
        /// The result is keyed by host objects, each mapped to a list of strings.
        /// </summary>
        Dictionary<Vmb.SharedContracts.Data.Config.HostBase, List<string>> GetHostsDatastores(List<Vmb.SharedContracts.Data.Config.HostBase> hosts);
        Vmb.SharedContracts.Data.HostManagement.HostCluster GetCluster();
        Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType GetOperatingSystem();
        List<Vmb.SharedContracts.Data.Config.VirtualMachine> GetHostVirtualMachines(Vmb.SharedContracts.Data.Config.HostBase host);
        /// <summary>
        /// Takes the existing summaries as input; parentId is optional and defaults to null.
        /// </summary>
        List<Lannoto.Contracts.Data.HostManagement.InfrastructureSummary> GetInfrastructure(List<Lannoto.Contracts.Data.HostManagement.InfrastructureSummary> existingInfrastructureSummaries, string hostId, string clusterId, bool includeVms, string parentId = null);
        List<Lannoto.Contracts.Data.HostManagement.VirtualDisk> GetVirtualDisks(Vmb.SharedContracts.Data.Config.HostBase host, Vmb.SharedContracts.Data.Config.VirtualMachine vm);
        WelleRix.Contracts.Dto.AgentApi.Connector.HostExternalIdentifier GetHostExternalIdentifier(Vmb.SharedContracts.Data.Config.HostBase host);
    }
}
