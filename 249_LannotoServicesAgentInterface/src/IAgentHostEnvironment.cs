/*
 * Contract for querying and acting on a hypervisor environment. It covers clusters, disks,
 * datastores, management server address, discovery, snapshots, operating system type and
 * connection tests. Calls identify the host by a HostBase, a full Host, a session token with host
 * id, or raw address and credentials, and a few take no host at all. IsAzureStackHci returns a
 * bare bool, so it carries no ServiceReturn status.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.Services;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Vmware;
using WelleRix.Contracts.Dto.AgentApi.Connector;
using FailedHostConnectionReason = Lannoto.Vmb.SharedContracts.Data.HostManagement.FailedHostConnectionReason;
using HostCluster = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostCluster;
using HostOperatingSystemType = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType;

namespace Lannoto.Services.Agent.Interface
{
    [ServiceContract]
    public interface IAgentHostEnvironment
    {
        [OperationContract]
        ServiceReturn GetCluster(HostBase host, out HostCluster hostCluster);

        [OperationContract]
        ServiceReturn GetVirtualMachineDisks(HostBase host, VirtualMachine virtualMachine, out List<VirtualDisk> disks);

        /// <summary>
        /// The management console and hypervisor connections are reported separately, so one can
        /// succeed while the other fails. failureReason and hostName come back alongside, and
        /// skipFullValidation defaults to false.
        /// </summary>
        [OperationContract]
        ServiceReturn TestHostConnection(HostBase host, ConnectionsToTest connectionsToTest, out bool successfulConnectionManagementConsole, out bool successfulConnectionHypervisor, out FailedHostConnectionReason failureReason, out string hostName, bool skipFullValidation = false);

        [OperationContract]
        ServiceReturn GetVirtualMachineCount(string sessionToken, string hostId, out int count);
        [OperationContract]
        ServiceReturn<int> GetVirtualMachineWithCdpCount(string sessionToken);
        [OperationContract]
        ServiceReturn GetHostDatastores(HostBase host, out List<string> datastores);

        /// <summary>
        /// It takes no host argument and returns a map keyed by HostBase, so the set of hosts comes
        /// from the agent rather than the caller.
        /// </summary>
        [OperationContract]
        ServiceReturn GetHostsDatastores(out Dictionary<HostBase, List<string>> hostsDatastores);

        [OperationContract]
        ServiceReturn GetManagementServerAddress(HostBase host, out string managementServerAddress);

        [OperationContract]
        ServiceReturn DiscoverEnvironment(HostBase host, out List<Host> hosts);
        
        /// <summary>
        /// Takes a full Host rather than a HostBase or host id, together with the VM to delete.
        /// </summary>
        [OperationContract]
        ServiceReturn DeleteVirtualMachine(string sessionToken, Host host,
            VirtualMachine virtualMachine);

        [OperationContract]
        ServiceReturn SnapshotExists(string sessionToken, string hostId,
            string vmSystemId, out bool exists);

        [OperationContract]
        ServiceReturn GetHostExternalIdentifier(HostBase host, out HostExternalIdentifier hostExternalIdentifier);
        
        [OperationContract]
        ServiceReturn<HostOperatingSystemType> GetHostOperatingSystemType(string sessionToken,
            string hostId);

        /// <summary>
        /// There is no out parameter, so the answer is carried by the returned ServiceReturn
        /// itself.
        /// </summary>
        [OperationContract]
        ServiceReturn IsWindows10(HostType hostType, string hostAddress, string username, string password);

        [OperationContract]
        bool IsAzureStackHci(HostBase host);

        [OperationContract]
        ServiceReturn CheckVmWareIssue(out bool showVmWareIssue);

        [OperationContract]
        ServiceReturn GetProxmoxFleecingStorage(HostBase host, out List<string> fleecingStorages);
    }
}
