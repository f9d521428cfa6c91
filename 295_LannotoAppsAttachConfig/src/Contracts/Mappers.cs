/*
 * Extension methods that turn config host records into DEI objects, one for replication hosts and
 * one for ordinary hosts. Each method returns null for a null input. Otherwise it builds a new
 * object and copies the matching fields across one by one.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.OffsiteServer.Data.Config;
using Lannoto.Contracts.OffsiteServer.Service.Data.Dto;
using System.Linq;

namespace Lannoto.Apps.AttachConfig.Contracts
{
    public static class Mappers
    {
        /// <summary>
        /// Null maps to null. A replication host holds its cluster only as the foreign key
        /// ClusterFk, so the result gets a new ClusterDei that carries just that id and no other
        /// cluster details.
        /// </summary>
        public static ReplicationHostDei ToReplicationHostDei(this ReplicationHost host)
        {
            if (host == null)
            {
                return null;
            }

            var hostDei = new ReplicationHostDei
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

            return hostDei;
        }

        public static HostDei ToHostDei(this Host host)
        {
            if (host == null)
            {
                return null;
            }

            // The source ID becomes Id. HostPorts is copied into a new array, so this mapping
            // fails if host.HostPorts is null. The other fields are assigned as they are.
            var hostDei = new HostDei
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

            return hostDei;
        }
    }
}
