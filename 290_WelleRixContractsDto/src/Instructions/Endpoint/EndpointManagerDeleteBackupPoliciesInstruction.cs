/*
 * Instruction DTO wrapping backup-policy deletion details; the constructor sets InstructionType to
 * DeleteBackupPolicies, and the single details property carries the whole request.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
	[DataContract]
	public class EndpointManagerDeleteBackupPoliciesInstruction : BaseInstruction
	{
		public EndpointManagerDeleteBackupPoliciesInstruction()
		{
			InstructionType = InstructionType.DeleteBackupPolicies;
		}

		[DataMember]
		public EndpointManagerDeleteBackupPolicyDetails DeleteBackupPolicyDetails { get; set; }
	}
}
