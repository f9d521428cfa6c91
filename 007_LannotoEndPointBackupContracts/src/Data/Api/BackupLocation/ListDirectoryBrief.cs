/*
 * Asks for a listing of the directory at Path, with the option to skip hidden or system entries.
 */
namespace Lannoto.EndPointBackup.Contracts.Data.Api.BackupLocation
{
	public class ListDirectoryBrief
	{
		public string Path { get; set; }

		public bool IgnoreHiddenOrSystem { get; set; }
	}
}
