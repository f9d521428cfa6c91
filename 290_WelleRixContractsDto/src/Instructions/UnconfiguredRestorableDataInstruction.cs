/*
 * Instruction DTO tagged UnconfiguredRestorableData whose single payload is the
 * BackupLocationBrief it refers to.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.PublicApi.BackupLocation;
using JetBrains.Annotations;

namespace WelleRix.Contracts.Dto.Instructions
{
	[DataContract, PublicAPI]
	public class UnconfiguredRestorableDataInstruction : BaseInstruction
	{
		public UnconfiguredRestorableDataInstruction()
		{
			InstructionType = InstructionType.UnconfiguredRestorableData;
		}

		[DataMember]
		public BackupLocationBrief BackupLocation { get; set; }
	}
}
