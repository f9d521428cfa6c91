/*
 * Instruction that sets InstructionType to SkipFiles when it is constructed and carries the
 * skip-files details as its single data member.
 */
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
    [DataContract]
    public class EndpointManagerSkipFilesInstruction : BaseInstruction
    {
        public EndpointManagerSkipFilesInstruction()
        {
            InstructionType = InstructionType.SkipFiles;
        }

        [DataMember]
        public EndpointManagerSkipFilesDetails SkipFilesDetails { get; set; }
    }
}
