/*
 * Instruction DTO that carries a backup-policy assignment details object; the constructor sets
 * InstructionType to AssignBackupPolicies so the receiver knows how to read it.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
	[DataContract]
	public class EndpointManagerAssignBackupPoliciesInstruction : BaseInstruction
	{
		public EndpointManagerAssignBackupPoliciesInstruction()
		{
			InstructionType = InstructionType.AssignBackupPolicies;
		}

		[DataMember]
		public EndpointManagerAssignBackupPolicyDetails AssignBackupPolicyDetails { get; set; }
	}
}
