using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Vmware;
using Lannoto.Agent.Interface.Data;

namespace Lannoto.Agent.Interface
{
    /// <summary>
    /// Handles host-environment based commands
    /// </summary>
    [ServiceContract]
    public interface IAgentHostEnvironment
    {
        /// <summary>
        /// Returns the member hosts of a cluster; GetCluster goes the other way, from a host to its
        /// cluster.
        /// </summary>
        [OperationContract]
        AgentServiceReturn GetHostsInCluster(string sessionToken, HostCluster hostCluster, out List<Host> clusterHosts);

        [OperationContract]
        AgentServiceReturn GetCluster(string sessionToken, Host host, out HostCluster hostCluster);

        /// <summary>
        /// Lists the disks of one virtual machine on the given host.
        /// </summary>
        [OperationContract]
        AgentServiceReturn GetVirtualMachineDisks(string sessionToken, Host host, VirtualMachine virtualMachine, out List<VirtualDisk> disks);

        /// <summary>
        /// Tests the connection for each host
        /// </summary>
        [OperationContract]
        AgentServiceReturn TestHostConnection(string sessionToken, Host host, ConnectionsToTest connectionsToTest, 
            out bool successfulConnectionManagementConsole, out bool successfulConnectionHypervisor, out FailedHostConnectionReason failureReason, out string hostName);

        /// <summary>
        /// Gets the count of virtual machines on a Hyper-V host. Returns false if the host isn't Hyper-V.
        /// </summary>
        [OperationContract]
        AgentServiceReturn GetVirtualMachineCount(string sessionToken, Host host, out int count);

        /// <summary>
        /// Gets the list of datastores on a VMware host. If the host isn't VMware or there is a problem talking to
        /// the host method will return false.
        /// </summary>
        /// <returns>If a Hyper-V host the method will return true with an empty list</returns>
        [OperationContract]
        AgentServiceReturn GetHostDatastores(string sessionToken, Host host, out List<string> datastores);

        /// <summary>
        /// Batch form of GetHostDatastores, keyed by host, so Host must serialise as a dictionary
        /// key over the service.
        /// </summary>
        [OperationContract]
        AgentServiceReturn GetHostsDatastores(string sessionToken, List<Host> hosts, out Dictionary<Host, List<string>> hostsDatastores);

        /// <summary>
        /// Gets the number of cores on a host hypervisor (TotalPCores for VMWare)
        /// </summary>
        [OperationContract]
        AgentServiceReturn GetNumberOfCores(string sessionToken, Host host, out int numberOfCores);

        /// <summary>
        /// Gets the management console address for a VMware host
        /// </summary>
        [OperationContract]
        AgentServiceReturn GetManagementServerAddress(string sessionToken, Host host, out string managementServerAddress);

        /// <summary>
        /// Performs a live discovery on the specified host
        /// </summary>
        [OperationContract]
        AgentServiceReturn DiscoverEnvironment(string sessionToken, Host host, out List<Host> hosts);

        /// <summary>
        /// Removes a virtual machine
        /// </summary>
        [OperationContract]
        AgentServiceReturn DeleteVirtualMachine(string sessionToken, Host host, VirtualMachine virtualMachine);

        /// <summary>
        /// Checks whether the snapshot exists on this host. Currently only works for VMware.
        /// </summary>
        [OperationContract]
        AgentServiceReturn SnapshotExists(string sessionToken, string hostId, string vmSystemId, out bool exists);

        /// <summary>
        /// Checks whether the virtual machine exists on this host
        /// </summary>
        [OperationContract]
        AgentServiceReturn VirtualMachineExists(string sessionToken, Host host, VirtualMachine virtualMachine, out bool exists);
    }
}
