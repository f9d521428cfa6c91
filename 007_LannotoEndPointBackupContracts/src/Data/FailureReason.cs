/*
 * Enumerates outcomes of registration or authentication requests, including several alias names.
 */
namespace Lannoto.EndPointBackup.Contracts.Data
{
	public enum FailureReason
	{
		Success,

		GeneralError,

		AccessKeyInvalid,

		AuthenticationError,

		AccessKeyExpired,
		IncorrectPrivateKey,
		InvalidCredentials,
		/// <summary>
		/// These names are aliases of earlier members and share their numbers; Unknown equals
		/// GeneralError (1), and None equals Success (0).
		/// </summary>
		Unknown = GeneralError,
		None = Success,
		KeyRejected = AccessKeyInvalid,
		WRONG_USERNAME_OR_PASSWORD = AuthenticationError,
		NotRegistered,
		InvalidAccessKey = AccessKeyInvalid,
		ExpiredAccessKey = AccessKeyExpired
	}
}
