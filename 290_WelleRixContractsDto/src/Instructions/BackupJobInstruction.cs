/*
 * Job instruction tagged Backup on construction. It names the target virtual machine by both a
 * database id and a display name.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    [System.Serializable]
    public class BackupJobInstruction : JobInstruction
    {
        public BackupJobInstruction()
        {
            InstructionType = InstructionType.Backup;
        }

        [DataMember]
        public string VirtualMachineDbId { get; set; }

        [DataMember]
        public string VirtualMachineName { get; set; }
    }
}
