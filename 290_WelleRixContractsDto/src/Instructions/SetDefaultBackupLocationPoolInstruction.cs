/*
 * Instruction DTO tagged SetDefaultBackupLocationPool whose single payload is a
 * BackupLocationPoolBaseBrief describing the pool to use as default.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.PublicApi.BackupLocation;
using JetBrains.Annotations;

namespace WelleRix.Contracts.Dto.Instructions
{
	[DataContract, PublicAPI]
	public class SetDefaultBackupLocationPoolInstruction : BaseInstruction
	{
		public SetDefaultBackupLocationPoolInstruction()
		{
			InstructionType = InstructionType.SetDefaultBackupLocationPool;
		}

		[DataMember]
		public BackupLocationPoolBaseBrief BackupLocationPool { get; set; }
	}
}
