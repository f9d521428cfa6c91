/*
 * Instruction DTO wrapping backup-data deletion details; the constructor sets DeleteBackupData as
 * its InstructionType, and the details object is its only added member.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.EndpointSdk.InstructionDetails;

namespace WelleRix.Contracts.Dto.Instructions.Endpoint
{
	[DataContract]
	public class EndpointManagerDeleteBackupDataInstruction : BaseInstruction
	{
		public EndpointManagerDeleteBackupDataInstruction()
		{
			InstructionType = InstructionType.DeleteBackupData;
		}

		[DataMember]
		public EndpointManagerDeleteBackupDataDetails DeleteBackupDataDetails { get; set; }
	}
}
