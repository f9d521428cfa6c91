/*
 * Compact job description for progress entries: ids for job, host, cluster and VM, host and VM
 * names, and operation, sub-operation, host type and result as ints, plus a cancel flag and a
 * customer display name. No Name is set, so keys match property names, including the uppercase ID.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    [DataContract]
    public class SlimJobBrief
    {
        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string HostLabel { get; set; }

        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        [DataMember]
        public string VirtualMachineDbId { get; set; }

        [DataMember]
        public string VmName { get; set; }

        [DataMember]
        public int JobOperationType { get; set; }

        [DataMember]
        public int JobSubOperationType { get; set; }

        [DataMember]
        public int HostType { get; set; }

        [DataMember]
        public int OperationResult { get; set; }

        [DataMember]
        public bool Cancelled { get; set; }

        [DataMember]
        public string CustomerDisplayName { get; set; }
    }
}
