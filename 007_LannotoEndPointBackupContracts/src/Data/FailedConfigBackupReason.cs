/*
 * Gives reasons a configuration backup failed; Unknown, as value 0, is the default.
 */
namespace Lannoto.EndPointBackup.Contracts.Data
{
	public enum FailedConfigBackupReason
	{
		Unknown,
		StorageException,
		TooLarge
	}
}
