/*
 * Picks the name a file has in the backup location: files flagged as compressed there get the
 * compressed name, the rest get the plain one, and the tracking file always takes the uncompressed
 * name.
 */
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;

namespace Lannoto.Store.Foundation.Providers.Common
{
    public class BackupLocationFilenameProvider : IFilenameProvider
    {
        private BackupLocationFilenameProvider()
        {
        }

        public static readonly BackupLocationFilenameProvider Instance = new BackupLocationFilenameProvider();

        public string GetFileName(FileMetadata fileInfo)
        {
            // The compressed provider refuses files without this flag, so this check is what keeps
            // that path from throwing.
            if (!fileInfo.IsFileCompressedInBackupLocation)
            {
                return UncompressedFilenameProvider.Instance.GetFileName(fileInfo);
            }
            return CompressedFilenameProvider.Instance.GetFileName(fileInfo);
        }

        public string GetTrackingFileFileName()
        {
            return UncompressedFilenameProvider.Instance.GetTrackingFileFileName();
        }
    }
}
