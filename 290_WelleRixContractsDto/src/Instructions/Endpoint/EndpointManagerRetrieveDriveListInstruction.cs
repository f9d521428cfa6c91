/*
 * Instruction whose constructor sets InstructionType to GetDriveList and which carries the drive
 * list retrieval details as its one data member.
 */
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
    [DataContract]
    public class EndpointManagerRetrieveDriveListInstruction : BaseInstruction
    {
        public EndpointManagerRetrieveDriveListInstruction()
        {
            InstructionType = InstructionType.GetDriveList;
        }

        [DataMember]
        public EndpointManagerRetrieveDriveListDetails RetrieveDriveListDetails { get; set; }
    }
}
