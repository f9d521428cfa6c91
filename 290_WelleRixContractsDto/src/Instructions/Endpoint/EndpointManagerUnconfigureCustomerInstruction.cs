/*
 * Instruction that sets InstructionType to UnconfigureCustomer when it is constructed and carries
 * the customer unconfiguration details as its single data member.
 */
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
    [DataContract]
    public class EndpointManagerUnconfigureCustomerInstruction : BaseInstruction
    {
        public EndpointManagerUnconfigureCustomerInstruction()
        {
            InstructionType = InstructionType.UnconfigureCustomer;
        }

        [DataMember]
        public EndpointManagerUnconfigureCustomerDetails UnconfigureCustomerDetails { get; set; }
    }
}
