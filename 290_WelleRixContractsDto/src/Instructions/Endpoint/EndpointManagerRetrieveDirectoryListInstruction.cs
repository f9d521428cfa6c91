/*
 * Instruction whose constructor sets InstructionType to DirectoryList, a value without the
 * Retrieve prefix, and which carries the directory listing details.
 */
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
    [DataContract]
    public class EndpointManagerRetrieveDirectoryListInstruction : BaseInstruction
    {
        public EndpointManagerRetrieveDirectoryListInstruction()
        {
            InstructionType = InstructionType.DirectoryList;
        }

        [DataMember]
        public EndpointManagerRetrieveDirectoryListDetails RetrieveDirectoryListDetails { get; set; }
    }
}
