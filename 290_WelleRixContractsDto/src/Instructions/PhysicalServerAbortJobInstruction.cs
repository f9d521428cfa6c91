/*
 * Carries one job id under the AbortJob tag. The id is a plain string, and no format is enforced
 * here.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    public class PhysicalServerAbortJobInstruction: BaseInstruction
    {
        public PhysicalServerAbortJobInstruction()
        {
            InstructionType = InstructionType.AbortJob;
        }

        [DataMember]
        public string JobId { get; set; }
    }
}
