/*
 * Carries a serializable summary of one replication host for data-contract serialization: its
 * identity, names, address, ports, version, status values and a count of replicated VMs. Only
 * IsLocalHost is computed; every other member is a plain auto-property.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    [DataContract]
    public class ReplicationHostBaseBrief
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

        /// <summary>
        /// A host can expose several ports, so they travel as a list rather than a single value.
        /// </summary>
        [DataMember]
        public List<int> HostPorts { get; set; }

        [DataMember]
        public bool UseManagementServerConnection { get; set; }

        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public HostAccessibilityStatus AccessibilityStatus { get; set; }

        [DataMember]
        public HostEnvironmentStatus HostEnvironmentStatus { get; set; }

        [DataMember]
        public HostOperatingSystemType HostOperatingSystemType { get; set; }

        [DataMember]
        public int ReplicatedVMs { get; set; }

        private bool isLocalHost;
        [DataMember]
        public bool IsLocalHost {
            get => string.Equals(HostAddress, "localhost", System.StringComparison.OrdinalIgnoreCase);
            set => this.isLocalHost = value;
        }
    }
}
