/*
 * Request to instant-boot one virtual machine, naming its cluster, host and machine and carrying
 * the boot settings in InstructionParameters.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    public class InstantBootBrief
    {
        [DataMember]
        public string ClusterId { get; set; }
        [DataMember]
        public string HostId { get; set; }
        /// <summary>
        /// Typed as the HostType enum, whereas InstructionBrief and
        /// HostsWithVirtualMachineLicensesBrief carry the host type as an int.
        /// </summary>
        [DataMember]
        public HostType HostType { get; set; }
        [DataMember]
        public string HostName { get; set; }
        [DataMember]
        public string HostLabel { get; set; }
        [DataMember]
        public string VirtualMachineSystemId { get; set; }
        [DataMember]
        public string VirtualMachineDbId { get; set; }
        [DataMember]
        public string VirtualMachineName { get; set; }
        [DataMember]
        public InstantBootInstructionParametersBrief InstructionParameters { get; set; }
    }
}
