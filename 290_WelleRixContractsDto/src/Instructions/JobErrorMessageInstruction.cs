/*
 * Names a job and a language id under the JobErrorMessage tag.
 * PhysicalServerJobErrorMessageInstruction uses the same tag with only the job id.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions
{
    [Serializable]
    [DataContract]
    public class JobErrorMessageInstruction : BaseInstruction
    {
        public JobErrorMessageInstruction()
        {
            InstructionType = InstructionType.JobErrorMessage;
        }

        [DataMember]
        public string JobId { get; set; }

        [DataMember]
        public string LanguageId { get; set; }
    }
}
