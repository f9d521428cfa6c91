/*
 * Identifies one backup location pool by its PoolId string, under the DeleteBackupLocationPool
 * tag.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    public class DeleteBackupLocationPoolInstruction : BaseInstruction
    {
        public DeleteBackupLocationPoolInstruction()
        {
            InstructionType = InstructionType.DeleteBackupLocationPool;
        }

        [DataMember]
        public string PoolId { get; set; }
    }
}
