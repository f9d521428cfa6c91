/*
 * Short description of a virtual machine and its host. It holds the cluster and host ids, the host
 * type and operating system as integer codes, the host description, label and address, and the
 * machine's system id, id, type and name. The class has no constructor, so the codes default to
 * zero and the strings to null.
 */
using System.Linq.Expressions;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class VirtualMachineBrief 
    {
        [DataMember]
        public string ClusterId { get; set; }
        [DataMember]
        public string HostId { get; set; }
        [DataMember]
        public int HostType { get; set; }
        [DataMember]
        public int HostOperatingSystem { get; set; }
        [DataMember]
        public string HostDescription { get; set; }
        [DataMember]
        public string HostLabel { get; set; }
        [DataMember]
        public string HostAddress { get; set; }
        [DataMember]
        public string VirtualMachineSystemId { get; set; }
        [DataMember]
        public string VirtualMachineId { get; set; }
        [DataMember]
        public string VirtualMachineType { get; set; }
        [DataMember]
        public string VirtualMachineName { get; set; }
    }
}
