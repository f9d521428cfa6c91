/*
 * Carries a job id under the JobErrorMessage tag. JobErrorMessageInstruction sets the same tag
 * alongside a language id.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    public class PhysicalServerJobErrorMessageInstruction: BaseInstruction
    {
        public PhysicalServerJobErrorMessageInstruction()
        {
            InstructionType = InstructionType.JobErrorMessage;
        }

        [DataMember]
        public string JobId { get; set; }
    }
}
