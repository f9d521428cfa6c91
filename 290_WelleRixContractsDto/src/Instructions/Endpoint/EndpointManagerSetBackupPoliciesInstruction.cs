/*
 * Instruction that sets InstructionType to SetBackupPolicies when it is constructed and carries
 * the backup policy settings details as its data member.
 */
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
    [DataContract]
    public class EndpointManagerSetBackupPoliciesInstruction : BaseInstruction
    {
        public EndpointManagerSetBackupPoliciesInstruction()
        {
            InstructionType = InstructionType.SetBackupPolicies;
        }

        [DataMember]
        public EndpointManagerSetBackupPolicyDetails SetBackupPolicyDetails { get; set; }
    }
}
