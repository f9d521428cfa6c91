/*
 * Instruction that sets InstructionType to RetrieveRestorableVersions when it is constructed and
 * carries the restorable version retrieval details as its single data member.
 */
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
    [DataContract]
    public class EndpointManagerRetrieveRestorableVersionsInstruction : BaseInstruction
    {
        public EndpointManagerRetrieveRestorableVersionsInstruction()
        {
            InstructionType = InstructionType.RetrieveRestorableVersions;
        }

        [DataMember]
        public EndpointManagerRetrieveRestorableVersionDetails RetrieveRestorableVersionDetails { get; set; }
    }
}
