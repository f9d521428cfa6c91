namespace Lannoto.EndPointBackup.Contracts.Data
{
	/// <summary>
	/// Success is 0, so a default value reads as success.
	/// </summary>
	public enum FailureReason
	{
		Success,

		GeneralError,

		AccessKeyInvalid,

		AuthenticationError,

		AccessKeyExpired
	}
}
