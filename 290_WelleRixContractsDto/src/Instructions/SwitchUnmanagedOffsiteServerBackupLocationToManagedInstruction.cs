/*
 * Instruction DTO tagged SwitchUnmanagedOffsiteServerBackupLocationToManaged whose single payload
 * is an UnmanagedOffsiteServerBackupLocationToManagedBrief describing the backup location to
 * switch.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.PublicApi.Infrastructure;
using JetBrains.Annotations;

namespace WelleRix.Contracts.Dto.Instructions
{
	[DataContract, PublicAPI]
	public class SwitchUnmanagedOffsiteServerBackupLocationToManagedInstruction : BaseInstruction
	{
		public SwitchUnmanagedOffsiteServerBackupLocationToManagedInstruction()
		{
			InstructionType = InstructionType.SwitchUnmanagedOffsiteServerBackupLocationToManaged;
		}

		[DataMember]
		public UnmanagedOffsiteServerBackupLocationToManagedBrief BackupLocation { get; set; }
	}
}
