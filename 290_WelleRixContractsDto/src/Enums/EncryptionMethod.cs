using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Enums
{
	/// <summary>
	/// Description: Provides options for how a value is/must be encrypted.
	/// </summary>
	[Serializable()]
	[DataContract]
	public enum EncryptionMethod
	{
		/// <summary>
		/// Unknown;
		/// </summary>
		[EnumMember]
		Unknown = 0,
		/// <summary>
		/// Values are pinned explicitly; the number sent with a cipher text selects how it is
		/// decrypted.
		/// </summary>
		[EnumMember]
		RSAEncryption_Default = 1,
		[EnumMember]
		RSAEncryptionPadding_OaepSHA256 = 2,
		[EnumMember]
		HybridCryptography = 3
	}
}
