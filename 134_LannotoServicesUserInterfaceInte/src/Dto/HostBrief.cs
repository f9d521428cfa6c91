/*
 * Extends HostBaseBrief with the host's own connection details and its cluster. It adds virtual
 * machine counts and names, the connection outcome, install and update display flags, and license
 * data, all serialized as one data contract.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class HostBrief:HostBaseBrief
    {
        [DataMember]
        public List<int> HostPorts { get; set; }

        [DataMember]
        public string HostAddress { get; set; }

        [DataMember]
        public string SsoAddress { get; set; }

        [DataMember]
        public string CredentialsId { get; set; }

        [DataMember]
        public string Domain { get; set; }

        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public string Password { get; set; }

        /// <summary>
        /// HostClusterBrief lists HostBrief entries in its Hosts, so the two types can reference
        /// each other. No IsReference setting appears on either contract.
        /// </summary>
        [DataMember]
        public HostClusterBrief Cluster { get; set; }

        /// <summary>
        /// The count and the name list are separate members, and nothing here keeps them in step.
        /// </summary>
        [DataMember]
        public int VirtualMachineCount { get; set; }

        [DataMember]
        public List<string> VirtualMachineNames { get; set; }

        [DataMember]
        public bool AlreadyExists { get; set; }

        [DataMember]
        public bool IsEsxiStandalone { get; set; }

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

        [DataMember]
        public List<VirtualMachineLicenseBrief> VirtualMachineLicenseBrief { get; set; }
    }
}
