/*
 * A payload-free instruction tagged Backup; only the tag and the inherited salt travel with it.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    public class PhysicalServerBackupInstruction: BaseInstruction
    {
        public PhysicalServerBackupInstruction()
        {
            InstructionType = InstructionType.Backup;
        }
    }
}
