/*
 * Tagged ClearMspData like ClearMspDataInstruction, but with no Clear flag, so the tag alone
 * doesn't tell the two apart.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    public class PhysicalServerClearMspDataInstruction: BaseInstruction
    {
        public PhysicalServerClearMspDataInstruction()
        {
            InstructionType = InstructionType.ClearMspData;
        }
    }
}
