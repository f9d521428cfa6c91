/*
 * Instruction that carries a BackupLocationPoolBrief and is tagged BackupLocationPool on
 * construction. It lacks the Serializable attribute that the other instructions here carry.
 */
using WelleRix.Contracts.Dto.PublicApi.BackupLocation;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    public class BackupLocationPoolInstruction : BaseInstruction
    {
        public BackupLocationPoolInstruction()
        {
            this.InstructionType = InstructionType.BackupLocationPool;
        }

        [DataMember]
        public BackupLocationPoolBrief BackupLocationPool { get; set; }
    }
}
