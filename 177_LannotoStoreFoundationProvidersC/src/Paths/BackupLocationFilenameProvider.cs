/*
 * Chooses a naming scheme for a backup-location file from its metadata and delegates to that
 * provider, exposed through one shared instance.
 */
using Lannoto.Store.Foundation.Contracts.FileDetails;

namespace Lannoto.Store.Foundation.Providers.Common.Paths
{
	public class BackupLocationFilenameProvider : IFilenameProvider
	{
		public static readonly BackupLocationFilenameProvider Instance = new BackupLocationFilenameProvider();

		private BackupLocationFilenameProvider()
		{
		}

		public string GetFileName(FileMetadata fileInfo)
		{
			IFilenameProvider filenameProvider;
			// Compression is checked first, so a file that is both compressed and timestamped gets
			// the compressed name.
			if (fileInfo.IsFileCompressedInBackupLocation)
			{
				filenameProvider = CompressedFilenameProvider.Instance;
			} else if (fileInfo.IsFileTimestamped){
				filenameProvider = TimestampedFilenameProvider.Instance;
			}
			else
			{
				filenameProvider = UncompressedFilenameProvider.Instance;
			}

			return filenameProvider.GetFileName(fileInfo);
		}
	}
}
