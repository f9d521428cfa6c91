/*
 * Instruction DTO tagged SetMasterEncryptionKey that carries a single Key string as its payload.
 */
using System.Runtime.Serialization;
using JetBrains.Annotations;

namespace WelleRix.Contracts.Dto.Instructions
{
	[DataContract, PublicAPI]
	public class SetMasterEncryptionKeyInstruction : BaseInstruction
	{
		public SetMasterEncryptionKeyInstruction()
		{
			InstructionType = InstructionType.SetMasterEncryptionKey;
		}

		[DataMember]
		public string Key { get; set; }
	}
}
