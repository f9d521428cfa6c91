/*
 * Extends JobInstruction with a virtual machine database id, a virtual machine name and a backup
 * location pool id, under the OffsiteCopy tag. PhysicalServerTakeOffsiteCopyInstruction uses the
 * same tag.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions
{
    [Serializable]
    public class OffsiteCopyJobInstruction : JobInstruction
    {
        public OffsiteCopyJobInstruction()
        {
            InstructionType = InstructionType.OffsiteCopy;
        }

        [DataMember]
        public string VirtualMachineDbId { get; set; }

        [DataMember]
        public string VirtualMachineName { get; set; }

        [DataMember]
        public string BackupLocationPoolId { get; set; }
    }
}
