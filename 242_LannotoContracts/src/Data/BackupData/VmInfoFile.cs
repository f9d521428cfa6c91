/*
 * Data contract that identifies a virtual machine by its name and id, together with the ids and
 * names of its host, cluster and customer, all as strings.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.BackupData
{
    [DataContract]
    public class VmInfoFile
    {
        [DataMember]
        public string VirtualMachineName { get; set; }

        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string CustomerId { get; set; }

        [DataMember]
        public string VirtualMachineId { get; set; }
    }
}
