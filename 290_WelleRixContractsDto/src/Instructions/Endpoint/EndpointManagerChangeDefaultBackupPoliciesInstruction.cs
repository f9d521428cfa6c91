/*
 * Instruction DTO carrying the details for changing default backup policies; its constructor tags
 * it ChangeDefaultBackupPolicies, and the single details member is its entire payload beyond the
 * base fields.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
	[DataContract]
	public class EndpointManagerChangeDefaultBackupPoliciesInstruction : BaseInstruction
	{
		public EndpointManagerChangeDefaultBackupPoliciesInstruction()
		{
			InstructionType = InstructionType.ChangeDefaultBackupPolicies;
		}

		[DataMember]
		public EndpointManagerChangeDefaultBackupPolicyDetails ChangeDefaultBackupPolicyDetails { get; set; }
	}
}
