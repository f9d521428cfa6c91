/*
 * Abstract base of the chart contracts. It carries the location, cluster, host and virtual machine
 * ids and names that every derived chart row shares.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.History
{
    [DataContract]
    public abstract class BaseChart
    {
        [DataMember]
        public string LocationId { get; set; }
        [DataMember]
        public string LocationName { get; set; }
        [DataMember]
        public string ClusterId { get; set; }
        [DataMember]
        public string VirtualMachineSystemId { get; set; }
        [DataMember]
        public string VirtualMachineName { get; set; }
        [DataMember]
        public string HostId { get; set; }
        [DataMember]
        public string HostName { get; set; }
    }
}
