/*
 * Carries a request to create a folder named FolderName under Path.
 */
namespace Lannoto.EndPointBackup.Contracts.Data.Api.BackupLocation
{
	public class CreateDirectoryBrief
	{
		public string Path { get; set; }

		public string FolderName { get; set; }
	}
}
