using WelleRix.Contracts.Dto.Enums;

namespace WelleRix.Contracts.Dto
{
	/// <summary>
	/// Description: Contains properties necessary for communicating decryption method used.
	/// </summary>
	public interface IEncryption
	{
		/// <summary>
		/// The cipher text is read according to EncryptionUsed, so both must be set together.
		/// </summary>
		string CipherText { get; set; }
		EncryptionMethod EncryptionUsed { get; set; }
	}
}
