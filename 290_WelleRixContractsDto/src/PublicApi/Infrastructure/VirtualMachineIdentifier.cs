/*
 * Identifies a virtual machine by cluster, system id, database id and host, all plain strings with
 * no check that any is set.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    [DataContract]
    public class VirtualMachineIdentifier
    {
        [DataMember]
        public string ClusterId { get; set; }
        [DataMember]
        public string VirtualMachineSystemId { get; set; }
        [DataMember]
        public string VirtualMachineDbId { get; set; }
        [DataMember]
        public string HostId { get; set; }
    }
}
