/*
 * Numbers configuration backup formats; it starts at 1, so default(ConfigBackupVersions), which is
 * 0, is not a named version.
 */
namespace Lannoto.EndPointBackup.Contracts.Data
{
	public enum ConfigBackupVersions
	{
		Version1 = 1
	}
}
