/*
 * Two extension methods copy host configuration entities into transfer objects field by field.
 * Each method returns null when the source host is null and otherwise builds a new object. Neither
 * touches shared state, so they can be called in any order.
 */
using System.Linq;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.OffsiteServer.Data.Config;
using Lannoto.Contracts.OffsiteServer.Service.Data.Dto;

namespace Lannoto.Apps.AttachConfig.Contracts
{
    public static class Mappers
    {
        /// <summary>
        /// Copies each listed field directly. ClusterFk becomes a new ClusterDei that carries only
        /// ClusterId, so any other cluster fields on the result stay at their defaults.
        /// </summary>
        public static ReplicationHostDei ToReplicationHostDei(this ReplicationHost host)
        {
            if (host != null)
            {
                return new ReplicationHostDei()
                {
                    Id = host.Id,
                    HostName = host.HostName,
                    HostLabel = host.HostLabel,
                    HostType = host.HostType,
                    HostAddress = host.HostAddress,
                    HardwareId = host.HardwareId,
                    HostPorts = host.HostPorts,
                    UseManagementServerConnection = host.UseManagementServerConnection,
                    Version = host.Version,
                    HostOperatingSystemType = host.HostOperatingSystemType,
                    Cluster = new ClusterDei { ClusterId = host.ClusterFk }
                };
            }
            return null;
        }

        /// <summary>
        /// Copies the host onto a HostDei. HostPorts is copied into a fresh array through LINQ
        /// ToArray, so HostPorts must not be null. Later changes to the source port list do not
        /// show in the result.
        /// </summary>
        public static HostDei ToHostDei(this Vmb.SharedContracts.Data.Config.HostBase host)
        {
            if (host != null)
            {
                return new HostDei
                {
                    Id = host.ID,
                    HostName = host.HostName,
                    HostAddress = host.HostAddress,
                    HostLabel = host.HostLabel,
                    HostPorts = host.HostPorts.ToArray(),
                    HostType = host.HostType,
                    AuthenticationToken = host.AuthenticationToken,
                    ClusterId = host.ClusterId,
                    AutoBackupAllVms = host.AutoBackupAllVms,
                    HardwareId = host.HardwareId,
                    ManagedByBackupAgentId = host.ManagedByBackupAgentId,
                    UseManagementServerConnection = host.UseManagementServerConnection
                };
            }
            return null;
        }
    }
}
