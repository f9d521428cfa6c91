/*
 * Data contract describing a replication host: identity, label, type, address, hardware id, ports,
 * cluster and credential keys, version, reachability, operating system type and a removed flag.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using System.Collections.Generic;
using System.Runtime.Serialization;
namespace Lannoto.Contracts.OffsiteServer.Data.Config
{
    [DataContract]
    public class ReplicationHost
    {
        [DataMember]
        public string Id { get; set; }
      
        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string HostLabel { get; set; }

        [DataMember]
        public HostType HostType { get; set; }

        [DataMember]
        public string HostAddress { get; set; }

        [DataMember]
        public string HardwareId { get; set; }

        [DataMember]
        public List<int> HostPorts { get; set; }

        [DataMember]
        public string ClusterFk { get; set; }

        /// <summary>
        /// CredentialFk holds a credential's key while Credential can carry the object itself;
        /// nothing in this class keeps the two in step.
        /// </summary>
        [DataMember]
        public string CredentialFk { get; set; }

        [DataMember]
        public Credential Credential { get; set; }

        [DataMember]
        public bool UseManagementServerConnection { get; set; }

        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public HostAccessibilityStatus AccessibilityStatus { get; set; }
        
        [DataMember]
        public HostOperatingSystemType HostOperatingSystemType { get; set; }

        /// <summary>
        /// Marks the host as removed while the record itself remains; nothing here hides such
        /// hosts.
        /// </summary>
        [DataMember]
        public bool Removed { get; set; }
    }
}
