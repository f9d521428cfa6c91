/*
 * Data-contract view of one host that adds cluster membership, virtual machine data, licences and
 * connection-check results to the inherited connection fields. Its connection properties are
 * façades over the base class. Each getter picks the management-server or hypervisor field
 * according to UseManagementServerConnection. Each setter writes the hypervisor field, and only
 * while that flag is false. The constructor pre-fills the collections and nested objects so
 * callers can add to them without null checks.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class HostBrief : HostBaseBrief
    {
        /// <summary>
        /// Has no [DataMember], so a data-contract serializer leaves it out, although the other
        /// connection façades below are included.
        /// </summary>
        public List<int> HostPorts
        {
            get { return UseManagementServerConnection ? ManagementServerPorts : HypervisorPorts; }
            set
            {
                // When UseManagementServerConnection is true, the assignment is dropped without
                // error. For example, assigning a list holding 443 leaves ManagementServerPorts
                // unchanged, and the getter keeps returning it. Every setter below follows the
                // same rule, so set the flag first or write the hypervisor fields directly.
                if (!UseManagementServerConnection)
                    HypervisorPorts = value;
            }
        }

        [DataMember]
        public string HostAddress
        {
            get { return UseManagementServerConnection ? ManagementServerAddress : HypervisorAddress; }
            set
            {
                if (!UseManagementServerConnection)
                    HypervisorAddress = value;
            }
        }

        [DataMember]
        public string SsoAddress
        {
            get { return UseManagementServerConnection ? ManagementServerSsoAddress : HypervisorSsoAddress; }
            set
            {
                if (!UseManagementServerConnection)
                    HypervisorSsoAddress = value;
            }
        }

        [DataMember]
        public string CredentialsId
        {
            get { return UseManagementServerConnection ? ManagementServerCredentialsId : HypervisorCredentialsId; }
            set
            {
                if (!UseManagementServerConnection)
                    HypervisorCredentialsId = value;
            }
        }

        [DataMember]
        public string Domain
        {
            get { return UseManagementServerConnection ? ManagementServerDomain : HypervisorDomain; }
            set
            {
                if (!UseManagementServerConnection)
                    HypervisorDomain = value;
            }
        }

        [DataMember]
        public string Username
        {
            get { return UseManagementServerConnection ? ManagementServerUsername : HypervisorUsername; }
            set
            {
                if (!UseManagementServerConnection)
                    HypervisorUsername = value;
            }
        }

        [DataMember]
        public string Password
        {
            get { return UseManagementServerConnection ? ManagementServerPassword : HypervisorPassword; }
            set
            {
                if (!UseManagementServerConnection)
                    HypervisorPassword = value;
            }
        }

        /// <summary>
        /// HostClusterBrief holds a List&lt;HostBrief&gt;, so the two types refer to each other.
        /// Construction still ends, because the HostClusterBrief constructor creates only an empty
        /// list.
        /// </summary>
        [DataMember]
        public HostClusterBrief Cluster { get; set; }
        [DataMember]
        public int VirtualMachineCount { get; set; }
        [DataMember]
        public List<string> VirtualMachineNames { get; set; }
        [DataMember]
        public bool AlreadyExists { get; set; }
        [DataMember]
        public bool IsEsxiStandalone { get; set; }
        [DataMember]
        public string ProxmoxFilePath { get; set; }
        [DataMember]
        public bool ConnectionSuccess { get; set; }
        [DataMember]
        public string ConnectionFailedReason { get; set; }
        [DataMember]
        public bool ShowInstall { get; set; }
        [DataMember]
        public bool ShowUpdate { get; set; }
        [DataMember]
        public bool SkipFullValidation { get; set; }

        [DataMember]
        public LicenseDetailsBrief License { get; set; }
        [DataMember]
        public List<VirtualMachineLicenseBrief> VirtualMachineLicenseBrief { get; set; }

        /// <summary>
        /// Only instances built with new get these defaults. Serializers that skip constructors, as
        /// DataContractSerializer does, leave members missing from the payload null.
        /// </summary>
        public HostBrief()
        {
            VirtualMachineNames = new List<string>();
            Cluster = new HostClusterBrief();
            License = new LicenseDetailsBrief();
            HypervisorPorts = new List<int>();
            ManagementServerPorts = new List<int>();
            VirtualMachineLicenseBrief = new List<VirtualMachineLicenseBrief>();
        }

    }
}
