/*
 * Enumerates Epm connection problems, with explicit numbers from 0 (None) to 4.
 */
namespace Lannoto.EndPointBackup.Contracts.Data
{
	public enum EpmConnIssue
	{
		None = 0,

		InvalidVersion = 1,

		InvalidAccessKey = 2,

		ConnectionFailed = 3,
		ConnTimeout = 4
	}
}
