/*
 * Instruction that sets InstructionType to SetGroupLabels when it is constructed and carries the
 * group label details as its one data member.
 */
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
    [DataContract]
    public class EndpointManagerSetGroupLabelsInstruction : BaseInstruction
    {
        public EndpointManagerSetGroupLabelsInstruction()
        {
            InstructionType = InstructionType.SetGroupLabels;
        }

        [DataMember]
        public EndpointManagerSetGroupLabelDetails SetGroupLabelDetails { get; set; }
    }
}
