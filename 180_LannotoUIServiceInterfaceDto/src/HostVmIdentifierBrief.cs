/*
 * A serializable data contract pairing a host with one virtual machine; each of its seven
 * properties is a DataMember, so all of them are carried when the object is serialized.
 */
using System.Runtime.Serialization;

namespace Lannoto.UI.Service.Interface.Dto
{
    [DataContract]
    public class HostVmIdentifierBrief
    {
        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public int HostType { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string HostLabel { get; set; }

        /// <summary>
        /// The machine has two separate string identifiers, this one and VirtualMachineDbId, which
        /// are carried independently.
        /// </summary>
        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        [DataMember]
        public string VirtualMachineDbId { get; set; }

        [DataMember]
        public string VirtualMachineName { get; set; }
    }
}
