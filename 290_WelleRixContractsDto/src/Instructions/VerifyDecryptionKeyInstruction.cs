/*
 * Serializable instruction DTO tagged VerifyDecryptionKey that carries a VM system id, a
 * decryption key, an EcHash and the EncryptionMethod used.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums;
using JetBrains.Annotations;

namespace WelleRix.Contracts.Dto.Instructions
{
	[Serializable, DataContract, PublicAPI]
	public class VerifyDecryptionKeyInstruction : BaseInstruction, IEncryption
	{
		public VerifyDecryptionKeyInstruction()
		{
			InstructionType = InstructionType.VerifyDecryptionKey;
		}

		[DataMember]
		public string VirtualMachineSystemId { get; set; }

		[DataMember]
		public string DecryptionKey { get; set; }

		/// <summary>
		/// IEncryption view of DecryptionKey; it is not a data member, so encrypting through
		/// CipherText changes the serialized DecryptionKey.
		/// </summary>
		public string CipherText
		{
			get { return DecryptionKey; }
			set { DecryptionKey = value; }
		}

		[DataMember]
		public string EcHash { get; set; }

		[DataMember]
		public EncryptionMethod EncryptionUsed { get; set; }
	}
}
