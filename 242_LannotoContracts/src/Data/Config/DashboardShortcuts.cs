/*
 * Flags and a host count for the dashboard shortcuts, showing whether hosts, backup locations,
 * location assignments and backups exist yet.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    public class DashboardShortcuts
    {
        [DataMember]
        public bool HasHosts { get; set; }

        [DataMember]
        public int HostCount { get; set; }

        [DataMember]
        public bool HasBackupLocations { get; set; } = false;

        [DataMember]
        public bool HasAssignedLocations { get; set; } = false;

        [DataMember]
        public bool HasBackedUp { get; set; }
    }
}
