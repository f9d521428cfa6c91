/*
 * Lists the two backup kinds; FileFolder, as value 0, is the default.
 */
namespace Lannoto.EndPointBackup.Contracts.Data
{
	public enum BackupTypes
	{
		FileFolder,
		FullImage
	}
}
