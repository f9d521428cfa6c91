/*
 * Holds the host and virtual machine fields shared by job-type instructions. It has no constructor
 * of its own, so the tag is set by subclasses such as OffsiteCopyJobInstruction.
 */
using System;
using System.Runtime.Serialization;

using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.Instructions
{
    [Serializable]
    [DataContract]
    public class JobInstruction : BaseInstruction
    {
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
        public HostType HostType { get; set; }
    }
}
