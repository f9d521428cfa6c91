using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Contracts.Data.SPLA2
{
    /// <summary>
    /// One record per virtual machine per Month and Year, so a machine backed up in two months
    /// yields two records.
    /// </summary>
    [DataContract]
    public class SplaUsage
    {
        /// <summary>Cluster GUID of the VM</summary>
        [DataMember]
        public string ClusterId { get; set; }

        /// <summary>Virtualization platform GUID of the VM</summary>
        [DataMember]
        public string VmSystemId { get; set; }

        /// <summary>Virtual Machine's name</summary>
        [DataMember]
        public string VmName { get; set; }

        /// <summary>Month when the backup was taken</summary>
        [DataMember]
        public int Month { get; set; }

        /// <summary>Year when the backup was taken</summary>
        [DataMember]
        public int Year { get; set; }

        /// <summary>Hypervisor type of the VM</summary>
        [DataMember]
        public HostType HypervisorType { get; set; }

        /// <summary>Additional information about the VM, eg. the VM present location.</summary>
        [DataMember]
        public string VmPath { get; set; }
    }
}
