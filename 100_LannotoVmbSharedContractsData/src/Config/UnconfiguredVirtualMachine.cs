/*
 * Serializable data contract holding a virtual machine's identity together with the cluster and
 * host it sits on, described by id, type, name, label and address, plus a flag for a removed host.
 */
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    /// <summary>
    /// Every property carries DataMember, so all ten are serialized.
    /// </summary>
    [DataContract]
    public class UnconfiguredVirtualMachine
    {
        [DataMember]
        public string ClusterId { get; set; }
        [DataMember]
        public string HostId { get; set; }
        [DataMember]
        public HostType HostType { get; set; }
        [DataMember]
        public string HostName { get; set; }
        [DataMember]
        public string HostLabel { get; set; }
        [DataMember]
        public string HostAddress { get; set; }
        [DataMember]
        public string VirtualMachineSystemId { get; set; }
        [DataMember]
        public VirtualMachineType VirtualMachineType { get; set; }
        [DataMember]
        public string VirtualMachineName { get; set; }
        [DataMember]
        public bool HostRemoved { get; set; }
    }
}
