/*
 * Instruction that sets InstructionType to RetrieveBackupPolicies when it is constructed and
 * carries the backup policy retrieval details as its data member.
 */
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
    [DataContract]
    public class EndpointManagerRetrieveBackupPoliciesInstruction : BaseInstruction
    {
        public EndpointManagerRetrieveBackupPoliciesInstruction()
        {
            InstructionType = InstructionType.RetrieveBackupPolicies;
        }

        [DataMember]
        public EndpointManagerRetrieveBackupPolicyDetails RetrieveBackupPolicyDetails { get; set; }
    }
}
