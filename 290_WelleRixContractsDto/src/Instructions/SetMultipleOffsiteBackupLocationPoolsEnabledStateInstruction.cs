/*
 * Instruction DTO tagged SetMultipleOffsiteBackupLocationPoolsEnabledState with one boolean flag.
 * The only constructor requires that flag, and the property has no setter, so the value is fixed
 * when the object is built.
 */
using System.Runtime.Serialization;
using JetBrains.Annotations;

namespace WelleRix.Contracts.Dto.Instructions
{
	[DataContract, PublicAPI]
	public class SetMultipleOffsiteBackupLocationPoolsEnabledStateInstruction : BaseInstruction
	{
		public SetMultipleOffsiteBackupLocationPoolsEnabledStateInstruction (bool multipleOffsiteBackupLocationPoolsEnabled)
		{
			InstructionType = InstructionType.SetMultipleOffsiteBackupLocationPoolsEnabledState;
			MultipleOffsiteBackupLocationPoolsEnabled = multipleOffsiteBackupLocationPoolsEnabled;
		}

		[DataMember]
		public bool MultipleOffsiteBackupLocationPoolsEnabled { get; }
	}
}
