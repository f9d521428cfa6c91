/*
 * Describes a host as a serializable data contract. It holds the host's identity and type, and two
 * parallel connection blocks for a management server and a hypervisor. Each block has an address,
 * credentials id, domain, username, password, SSO address and ports. It also holds state flags,
 * concurrency limits and a license key reference. HostBrief extends it, and because both are data
 * contracts, a HostBrief on the wire carries these members too. Nothing here validates or links
 * the fields, so callers decide which connection block applies.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class HostBaseBrief
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string HostName { get; set; }

        /// <summary>
        /// This is a plain int rather than an enum, so any integer can arrive here and this class
        /// checks no range. HostEnvironmentStatus and HostOperatingSystemType below follow the same
        /// pattern.
        /// </summary>
        [DataMember]
        public int HostType { get; set; }

        [DataMember]
        public string HostLabel { get; set; }

        [DataMember]
        public bool UseManagementServerConnection { get; set; }

        [DataMember]
        public bool IsManaged { get; set; }

        [DataMember]
        public string ManagementServerAddress { get; set; }

        [DataMember]
        public string ManagementServerCredentialsId { get; set; }

        [DataMember]
        public string ManagementServerDomain { get; set; }

        [DataMember]
        public string ManagementServerUsername { get; set; }

        [DataMember]
        public string ManagementServerPassword { get; set; }

        [DataMember]
        public string ManagementServerSsoAddress { get; set; }

        /// <summary>
        /// The list has no initializer, so it stays null until assigned and must be checked before
        /// iterating. HypervisorPorts below behaves the same way.
        /// </summary>
        [DataMember]
        public List<int> ManagementServerPorts { get; set; }

        [DataMember]
        public string HypervisorAddress { get; set; }

        [DataMember]
        public string HypervisorCredentialsId { get; set; }

        [DataMember]
        public string HypervisorDomain { get; set; }

        [DataMember]
        public string HypervisorUsername { get; set; }

        [DataMember]
        public string HypervisorPassword { get; set; }

        [DataMember]
        public string HypervisorSsoAddress { get; set; }

        [DataMember]
        public List<int> HypervisorPorts { get; set; }

        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string HardwareId { get; set; }

        [DataMember]
        public bool IsLocalHost { get; set; }

        [DataMember]
        public string AuthenticationToken { get; set; }

        [DataMember]
        public bool HasConnectedLocations { get; set; }

        [DataMember]
        public bool Authenticated { get; set; }

        [DataMember]
        public int HostEnvironmentStatus { get; set; }

        [DataMember]
        public bool Removed { get; set; }

        /// <summary>
        /// These are plain ints with no bounds enforced here, so zero or negative values pass
        /// through unchanged.
        /// </summary>
        [DataMember]
        public int MaxConcurrency { get; set; }

        [DataMember]
        public int MaxOffsiteConcurrency { get; set; }

        [DataMember]
        public string ManagedByBackupAgentId { get; set; }

        [DataMember]
        public bool RestoreOnly { get; set; }

        [DataMember]
        public int HostOperatingSystemType { get; set; }

        [DataMember]
        public bool IsAzureStackHci { get; set; }

        [DataMember]
        public string LicenseKeyId { get; set; }
    }
}
