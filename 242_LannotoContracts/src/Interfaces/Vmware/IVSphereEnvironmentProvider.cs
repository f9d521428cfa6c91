using System.Collections.Generic;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Contracts.Interfaces.Vmware
{
    /// <summary>
    /// Queries a vSphere host or vCenter server for environment details.
    /// </summary>
    public interface IVSphereEnvironmentProvider
    {
        string GetVCenterAddress(HostBase host);

        /// <summary>
        /// Discovers the ESXi hosts available to a vCenter server.
        /// </summary>
        /// <param name="host">vCenter server host</param>
        /// <returns>A list of host information</returns>
        List<Host> DiscoverVCenterEnvironment(HostBase host);

        /// <summary>
        /// Determines if a VM snapshot for the specified VM exists.
        /// </summary>
        /// <param name="host">Remote host or vCenter server under which the VM resides</param>
        /// <param name="virtualMachine">VM to query</param>
        /// <returns>True if the snapshot exists, false otherwise</returns>
        bool SnapshotExists(HostBase host, VirtualMachineBase virtualMachine);

        string GetHostVersion(HostBase host);

        string GetVirtualMachineHardwareVersion(HostBase host, VirtualMachineBase virtualMachine);

        /// <summary>
        /// Free space on the named datastore, returned as a long.
        /// </summary>
        long GetDatastoreFreeSpace(HostBase host, string datastoreName);
    }
}
