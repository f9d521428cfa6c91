/*
 * Instruction DTO tagged VerifyBackupLocation whose single payload is the BackupLocationBrief to
 * check.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.PublicApi.BackupLocation;
using JetBrains.Annotations;

namespace WelleRix.Contracts.Dto.Instructions
{
	[DataContract, PublicAPI]
	public class VerifyBackupLocationInstruction : BaseInstruction
	{
		public VerifyBackupLocationInstruction()
		{
			InstructionType = InstructionType.VerifyBackupLocation;
		}

		[DataMember]
		public BackupLocationBrief BackupLocation { get; set; }
	}
}
