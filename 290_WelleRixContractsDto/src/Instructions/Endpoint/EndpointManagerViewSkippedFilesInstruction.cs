/*
 * Instruction that sets InstructionType to ViewSkippedFiles when it is constructed and carries the
 * skipped-files viewing details as its single data member.
 */
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
    [DataContract]
    public class EndpointManagerViewSkippedFilesInstruction : BaseInstruction
    {
        public EndpointManagerViewSkippedFilesInstruction()
        {
            InstructionType = InstructionType.ViewSkippedFiles;
        }

        [DataMember]
        public EndpointManagerViewSkippedFilesDetails ViewSkippedFilesDetails { get; set; }
    }
}
