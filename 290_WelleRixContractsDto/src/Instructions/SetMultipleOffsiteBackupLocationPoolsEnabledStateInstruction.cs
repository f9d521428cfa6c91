using System.Runtime.Serialization;
using JetBrains.Annotations;

namespace WelleRix.Contracts.Dto.Instructions
{
	[DataContract, PublicAPI]
	public class SetMultipleOffsiteBackupLocationPoolsEnabledStateInstruction : BaseInstruction
	{
		/// <summary>
		/// There is no parameterless constructor, and the property below has a private setter, so it can be
		/// set only through this constructor.
		/// </summary>
		public SetMultipleOffsiteBackupLocationPoolsEnabledStateInstruction (bool multipleOffsiteBackupLocationPoolsEnabled)
		{
			InstructionType = InstructionType.SetMultipleOffsiteBackupLocationPoolsEnabledState;
			MultipleOffsiteBackupLocationPoolsEnabled = multipleOffsiteBackupLocationPoolsEnabled;
		}

		/// <summary>
		/// The private setter lets DataContractSerializer fill the property when it reads
		/// the message.
		/// </summary>
		[DataMember]
		public bool MultipleOffsiteBackupLocationPoolsEnabled { get; private set; }
	}
}
