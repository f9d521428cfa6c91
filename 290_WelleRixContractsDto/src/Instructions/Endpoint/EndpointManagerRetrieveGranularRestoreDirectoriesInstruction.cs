/*
 * Instruction that sets InstructionType to RetrieveGranularRestoreDirectories when it is created
 * and carries the granular restore directory retrieval details as its data member.
 */
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
    [DataContract]
    public class EndpointManagerRetrieveGranularRestoreDirectoriesInstruction : BaseInstruction
    {
        public EndpointManagerRetrieveGranularRestoreDirectoriesInstruction()
        {
            InstructionType = InstructionType.RetrieveGranularRestoreDirectories;
        }

        [DataMember]
        public EndpointManagerRetrieveGranularRestoreDirectoryDetails RetrieveGranularRestoreDirectoryDetails { get; set; }
    }
}
