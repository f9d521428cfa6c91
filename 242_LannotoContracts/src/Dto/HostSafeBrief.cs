/*
 * Data-contract view of a host with the same connection façade as HostBrief. It leaves out
 * Username, Password, the virtual machine names and the validation flags, and uses a
 * HostSafeClusterBrief in place of the full cluster. Getters choose the management-server or
 * hypervisor field by UseManagementServerConnection, and setters write the hypervisor field only
 * while that flag is false.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class HostSafeBrief : HostBaseBrief
    {
        /// <summary>
        /// Unlike HostBrief.HostPorts, this property is a data member, so the selected port list is
        /// serialized.
        /// </summary>
        [DataMember]
        public List<int> HostPorts
        {
            get { return UseManagementServerConnection ? ManagementServerPorts : HypervisorPorts; }
            set
            {
                // When the management-server flag is true, the value is discarded. For example,
                // assigning a list holding 8006 leaves ManagementServerPorts as it was, and the
                // getter still returns that list.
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
        public HostSafeClusterBrief Cluster { get; set; }
        [DataMember]
        public bool ConnectionSuccess { get; set; }
        [DataMember]
        public string ConnectionFailedReason { get; set; }
        [DataMember]
        public bool ShowInstall { get; set; }
        [DataMember]
        public bool ShowUpdate { get; set; }

        [DataMember]
        public LicenseDetailsBrief License { get; set; }
        /// <summary>
        /// Holds LicenseDetailsBrief items, not the VirtualMachineLicenseBrief items of the
        /// same-named property on HostBrief, so converting between the two needs a per-item
        /// mapping.
        /// </summary>
        [DataMember]
        public List<LicenseDetailsBrief> VirtualMachineLicenseBrief { get; set; }
        [DataMember]
        public int HostAccessibilityStatus { get; set; }

        /// <summary>
        /// Pre-creates the nested objects and lists but not the strings. HostSafeClusterBrief has
        /// no constructor, so its ClusterPorts stays null.
        /// </summary>
        public HostSafeBrief()
        {
            Cluster = new HostSafeClusterBrief();
            License = new LicenseDetailsBrief();
            HypervisorPorts = new List<int>();
            ManagementServerPorts = new List<int>();
            VirtualMachineLicenseBrief = new List<LicenseDetailsBrief>();
        }
    }
}
