/*
 * Contract for querying a Proxmox environment. It covers testing host connections, reading the
 * cluster or standalone node layout, and reading the operating system and PVE version. It also
 * returns datastores per host, virtual machines and their disks, infrastructure summaries and host
 * identifiers.
 */
using WelleRix.Contracts.Dto.AgentApi.Connector;
using Lannoto.Contracts.Data.HostManagement;
using FailedHostConnectionReason = Lannoto.Vmb.SharedContracts.Data.HostManagement.FailedHostConnectionReason;
using HostCluster = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostCluster;
using HostOperatingSystemType = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Providers.Proxmox.Model.Pve;
using System;
using System.Collections.Generic;
using Lannoto.Providers.Ssh;
using Lannoto.Providers.CoreStuff;

namespace Lannoto.Providers.Proxmox.Contracts
{
    public interface IEnvironmentOpera
    {
        /// <summary>
        /// Results come back through out parameters: separate success flags for the management
        /// server and the hypervisor, a failure reason and the reported host name.
        /// </summary>
        void TestHostConnection(HostBase host, Guid sblInstallationStoreId,
            bool hypervisorOnly, bool pluginChecks, 
            out bool successfulConnectionManagementServer, out bool successfulConnectionHypervisor,
            out FailedHostConnectionReason failureReason, out string hostName,
            SshCommandProfile sshProfile);

        Dictionary<HostBase, List< string>> GetHostsDatastores(List<HostBase> hosts);
        HostCluster GetClusterNodesOrStandaloneNode(SshCommandProfile sshProfile);

        HostOperatingSystemType GetOperatingSystem(out PveVersion pveVersion, SshCommandProfile sshProfile);


        List<VirtualMachine> GetHostVirtualMachines(HostBase host);

        List<InfrastructureSummary> GetInfrastructure(HostBase hostToQuery, 
            List<HostBase> hostsInCluster, List<InfrastructureSummary> existingInfrastructureSummaries);
        List<VirtualDisk> GetVirtualDisks(HostBase host, VirtualMachine vm);
        HostExternalIdentifier GetHostExternalIdentifier(HostBase host);
    }
}
