/*
 * Translates vSphere host and virtual machine power states, and managed object type names, into
 * the product's own InfrastructureStatus and NodeType values; each mapping is a plain switch that
 * falls back to Unknown.
 */
namespace Lannoto.Providers.Vmware.Helpers
{
    #region Using Directives
    using Lannoto.Contracts.Data.HostManagement;
    using Vim25Api;
    using Lannoto.Contracts.Data.Common;
    using Lannoto.Vmb.SharedContracts.Data.Config;

    #endregion Using Directives
    public static class Mapper
    {
        /// <summary>
        /// Maintenance mode takes priority over power state, so a powered-on host in maintenance is
        /// reported as Maintenance, not Online.
        /// </summary>
        public static InfrastructureStatus InfrastructureStatus(HostSystemPowerState powerState, bool inMaintenanceMode)
        {
            if (inMaintenanceMode)
            {
                return Lannoto.Contracts.Data.HostManagement.InfrastructureStatus.Maintenance;
            }
            switch (powerState)
            {
                case HostSystemPowerState.poweredOn:
                    return Lannoto.Contracts.Data.HostManagement.InfrastructureStatus.Online;

                case HostSystemPowerState.poweredOff:
                // Standby and unknown hosts count as Offline rather than Unknown; Unknown is left
                // for values outside the enum.
                case HostSystemPowerState.standBy:
                case HostSystemPowerState.unknown:
                    return Lannoto.Contracts.Data.HostManagement.InfrastructureStatus.Offline;
                default:
                    return Lannoto.Contracts.Data.HostManagement.InfrastructureStatus.Unknown;
            }
        }
        /// <summary>
        /// Suspended machines count as Offline alongside powered-off ones, and any other value maps
        /// to Unknown.
        /// </summary>
        public static InfrastructureStatus InfrastructureStatus(VirtualMachinePowerState powerState)
        {
            switch (powerState)
            {
                case VirtualMachinePowerState.poweredOn:
                    return Lannoto.Contracts.Data.HostManagement.InfrastructureStatus.Online;

                case VirtualMachinePowerState.poweredOff:
                case VirtualMachinePowerState.suspended:
                    return Lannoto.Contracts.Data.HostManagement.InfrastructureStatus.Offline;
                default:
                    return Lannoto.Contracts.Data.HostManagement.InfrastructureStatus.Unknown;
            }
        }
        /// <summary>
        /// Matches the type string exactly and case-sensitively. HostSystem and ComputeResource
        /// both become Host, and any other type, including a null string, becomes Unknown. A null
        /// mor itself throws.
        /// </summary>
        public static NodeType NodeType(ManagedObjectReference mor)
        {
            switch (mor.type)
            {
                case "Folder":
                    return Lannoto.Contracts.Data.HostManagement.NodeType.Folder;
                case "HostSystem":
                    return Lannoto.Contracts.Data.HostManagement.NodeType.Host;
                case "Datacenter":
                    return Lannoto.Contracts.Data.HostManagement.NodeType.Datacenter;
                case "ClusterComputeResource":
                    return Lannoto.Contracts.Data.HostManagement.NodeType.Cluster;
                case "ComputeResource":
                    return Lannoto.Contracts.Data.HostManagement.NodeType.Host;
                default:
                    return Lannoto.Contracts.Data.HostManagement.NodeType.Unknown;
            }
        }
    }
}
