/*
 * Instruction that sets InstructionType to ModifyIpAddress when it is created and carries the IP
 * address change details as its one data member.
 */
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
    [DataContract]
    public class EndpointManagerModifyIpAddressInstruction : BaseInstruction
    {
        public EndpointManagerModifyIpAddressInstruction()
        {
            InstructionType = InstructionType.ModifyIpAddress;
        }

        [DataMember]
        public EndpointManagerModifyIpAddressDetails ModifyIpAddressDetails { get; set; }
    }
}
