/*
 * Instruction whose constructor sets InstructionType to the plain value Restore and which carries
 * the restore start details as its data member.
 */
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
    [DataContract]
    public class EndpointManagerStartRestoreInstruction : BaseInstruction
    {
        public EndpointManagerStartRestoreInstruction()
        {
            InstructionType = InstructionType.Restore;
        }

        [DataMember]
        public EndpointManagerStartRestoreDetails StartRestoreDetails { get; set; }
    }
}
