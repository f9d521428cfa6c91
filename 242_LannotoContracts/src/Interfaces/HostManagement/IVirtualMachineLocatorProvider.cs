/*
 * Declares VM location lookups: find the host node where a VM runs, and update VM placement across
 * a cluster.
 */
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.HostManagement
{
    public interface IVirtualMachineLocatorProvider
    {
        /// <summary>
        /// virtualMachineDbId is optional and updateConfig defaults to true, so callers pass false
        /// to keep the lookup from changing configuration.
        /// </summary>
        Vmb.SharedContracts.Data.Config.HostBase GetNodeWhereVmIsRunning(string hostId, string virtualMachineSystemId, string virtualMachineDbId = null, bool updateConfig = true);

        List<string> UpdateVmsOnCluster(string clusterId);
    }
}
