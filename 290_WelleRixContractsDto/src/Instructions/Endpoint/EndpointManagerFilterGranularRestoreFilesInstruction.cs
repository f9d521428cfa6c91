/*
 * Instruction whose constructor stamps InstructionType as FilterGranularRestoreFiles, carrying the
 * file filter details for a granular restore in its single data member.
 */
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
    [DataContract]
    public class EndpointManagerFilterGranularRestoreFilesInstruction : BaseInstruction
    {
        public EndpointManagerFilterGranularRestoreFilesInstruction()
        {
            InstructionType = InstructionType.FilterGranularRestoreFiles;
        }

        [DataMember]
        public EndpointManagerFilterGranularRestoreFileDetails FilterGranularRestoreFileDetails { get; set; }
    }
}
