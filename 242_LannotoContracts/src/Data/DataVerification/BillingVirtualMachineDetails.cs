/*
 * Serializable identity of one virtual machine, giving its cluster, system id, name and host,
 * without the backup or verification fields.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.DataVerification
{
    [DataContract]
    public class BillingVirtualMachineDetails
    {
        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public string VirtualMachineName { get; set; }

        [DataMember]
        public string HostName { get; set; }
    }
}
