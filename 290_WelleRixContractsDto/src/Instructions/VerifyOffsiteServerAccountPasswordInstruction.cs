/*
 * Instruction DTO carrying an account id, a password and the EncryptionMethod used, implementing
 * IEncryption through CipherText.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums;
using JetBrains.Annotations;

namespace WelleRix.Contracts.Dto.Instructions
{
	[DataContract, PublicAPI]
	public class VerifyOffsiteServerAccountPasswordInstruction : BaseInstruction, IEncryption
	{
		public VerifyOffsiteServerAccountPasswordInstruction()
		{
			InstructionType = InstructionType.VerifyOffsiteServerAccountPassword;
		}

		public VerifyOffsiteServerAccountPasswordInstruction(string accountId, string password)
		{
			InstructionType = InstructionType.ForwardPassword;
			AccountId = accountId;
			Password = password;
		}

		[DataMember]
		public string AccountId { get; set; }

		[DataMember]
		public string Password { get; set; }

		/// <summary>
		/// CipherText reads and writes Password itself and has no DataMember attribute, so
		/// encryption through the interface replaces the serialized Password value.
		/// </summary>
		public string CipherText
		{
			get { return Password; }
			set { Password = value; }
		}

		[DataMember]
		public EncryptionMethod EncryptionUsed { get; set; }
	}
}
