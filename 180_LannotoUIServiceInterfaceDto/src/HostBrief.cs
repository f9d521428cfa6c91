/*
 * Carries one host's details as a data contract. Connection-related properties such as
 * HostAddress, HostPorts, SsoAddress, CredentialsId, Domain, Username and Password act as facades
 * over two backing sets, one for the management server and one for the hypervisor, and
 * UseManagementServerConnection chooses which set they read. They write only to the hypervisor
 * set, and only while that flag is false. Two deserialization callbacks raise a private flag so
 * the SsoAddress and Password setters ignore values arriving during deserialization.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class HostBrief
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public int HostType { get; set; }

        [DataMember]
        public string HostLabel { get; set; }

        /// <summary>
        /// The getter returns the management-server or hypervisor list itself, so changes made
        /// through the returned list alter that backing list. The setter stores into
        /// HypervisorPorts only while UseManagementServerConnection is false and otherwise drops
        /// the value.
        /// </summary>
        [DataMember]
        public List<int> HostPorts
        {
            get
            {
                return UseManagementServerConnection ? ManagementServerPorts : HypervisorPorts;
            }

            set
            {
                if (!UseManagementServerConnection)
                {
                    HypervisorPorts = value;
                }
            }
        }

        [DataMember]
        public string HostAddress
        {
            get
            {
                return UseManagementServerConnection ? ManagementServerAddress : HypervisorAddress;
            }

            set
            {
                if (!UseManagementServerConnection)
                {
                    HypervisorAddress = value;
                }
            }
        }

        /// <summary>
        /// Besides the flag check, the setter is skipped while deserializing is set. The incoming
        /// SsoAddress value therefore never overwrites HypervisorSsoAddress, which is restored only
        /// from its own member.
        /// </summary>
        [DataMember]
        public string SsoAddress
        {
            get
            {
                return UseManagementServerConnection ? ManagementServerSsoAddress : HypervisorSsoAddress;
            }

            set
            {
                if (!UseManagementServerConnection && !deserializing)
                {
                    HypervisorSsoAddress = value;
                }
            }
        }

        /// <summary>
        /// Facade getters read this flag on every access, and facade setters check it at the moment
        /// of assignment. Assign it before writing through the facades, or the values can land in
        /// the wrong set or be dropped.
        /// </summary>
        [DataMember]
        public bool UseManagementServerConnection { get; set; }

        [DataMember]
        public bool IsManaged { get; set; }

        /// <summary>
        /// Follows the same read-by-flag, write-to-hypervisor-only rule as HostAddress.
        /// </summary>
        [DataMember]
        public string CredentialsId
        {
            get
            {
                return UseManagementServerConnection ? ManagementServerCredentialsId : HypervisorCredentialsId;
            }

            set
            {
                if (!UseManagementServerConnection)
                {
                    HypervisorCredentialsId = value;
                }
            }
        }

        [DataMember]
        public string Domain
        {
            get
            {
                return UseManagementServerConnection ? ManagementServerDomain : HypervisorDomain;
            }

            set
            {
                if (!UseManagementServerConnection)
                {
                    HypervisorDomain = value;
                }
            }
        }

        /// <summary>
        /// Follows the same read-by-flag, write-to-hypervisor-only rule as HostAddress.
        /// </summary>
        [DataMember]
        public string Username
        {
            get
            {
                return UseManagementServerConnection ? ManagementServerUsername : HypervisorUsername;
            }

            set
            {
                if (!UseManagementServerConnection)
                {
                    HypervisorUsername = value;
                }
            }
        }

        /// <summary>
        /// Uses the same double guard as SsoAddress, so deserialized Password values reach
        /// HypervisorPassword only through that member.
        /// </summary>
        [DataMember]
        public string Password
        {
            get
            {
                return UseManagementServerConnection ? ManagementServerPassword : HypervisorPassword;
            }

            set
            {
                if (!UseManagementServerConnection && !deserializing)
                {
                    HypervisorPassword = value;
                }
            }
        }

        /// <summary>
        /// No facade setter writes to the management-server members, so they change only through
        /// direct assignment.
        /// </summary>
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

        [DataMember]
        public List<int> ManagementServerPorts { get; set; }

        /// <summary>
        /// The hypervisor members receive values either directly or through the facade setters
        /// while UseManagementServerConnection is false.
        /// </summary>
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
        public HostClusterBrief Cluster { get; set; }

        [DataMember]
        public string HardwareId { get; set; }

        [DataMember]
        public bool IsLocalHost { get; set; }

        [DataMember]
        public string AuthenticationToken { get; set; }

        [DataMember]
        public int VirtualMachineCount { get; set; }

        [DataMember]
        public List<string> VirtualMachineNames { get; set; }

        [DataMember]
        public bool HasConnectedLocations { get; set; }

        [DataMember]
        public bool AlreadyExists { get; set; }

        [DataMember]
        public bool IsEsxiStandalone { get; set; }

        [DataMember]
        public bool ConnectionSuccess { get; set; }

        [DataMember]
        public string ConnectionFailedReason { get; set; }

        [DataMember]
        public bool Authenticated { get; set; }

        [DataMember]
        public bool ShowInstall { get; set; }

        [DataMember]
        public bool ShowUpdate { get; set; }

        [DataMember]
        public LicenseDetailsBrief License { get; set; }

        [DataMember]
        public int HostEnvironmentStatus { get; set; }

        [DataMember]
        public bool Removed { get; set; }

        /// <summary>
        /// Creates the nested objects and every list up front so callers can read or add to them
        /// without null checks.
        /// </summary>
        public HostBrief()
        {
            VirtualMachineNames = new List<string>();
            Cluster = new HostClusterBrief();
            License = new LicenseDetailsBrief();
            HypervisorPorts = new List<int>();
            ManagementServerPorts = new List<int>();
        }

        /// <summary>
        /// Is true only between the OnDeserializing and OnDeserialized callbacks. It starts false,
        /// so ordinary assignments through the guarded setters take effect.
        /// </summary>
        private bool deserializing;

        /// <summary>
        /// Runs before members are populated and makes the SsoAddress and Password setters ignore
        /// their values.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            deserializing = true;
        }

        /// <summary>
        /// Clears the flag after population, so later assignments to SsoAddress and Password work
        /// normally again.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            deserializing = false;
        }
    }
}
