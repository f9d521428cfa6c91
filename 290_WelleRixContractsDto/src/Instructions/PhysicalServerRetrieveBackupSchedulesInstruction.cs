/*
 * A payload-free instruction tagged RetrieveBackupSchedules; only the tag and the inherited salt
 * are serialized.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    public class PhysicalServerRetrieveBackupSchedulesInstruction: BaseInstruction
    {
        public PhysicalServerRetrieveBackupSchedulesInstruction()
        {
            InstructionType = InstructionType.RetrieveBackupSchedules;
        }
    }
}
