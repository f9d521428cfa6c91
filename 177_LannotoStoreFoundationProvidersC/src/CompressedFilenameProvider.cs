/*
 * Names files stored compressed by adding ".altc" to the uncompressed name, so "D007.altrdf"
 * becomes "D007.altrdf.altc"; files not flagged as compressed, and the tracking file, are refused
 * with NotSupportedException.
 */
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using System;

namespace Lannoto.Store.Foundation.Providers.Common
{
    public class CompressedFilenameProvider : IFilenameProvider
    {
        private CompressedFilenameProvider()
        {
        }

        public static CompressedFilenameProvider Instance = new CompressedFilenameProvider();

        public string GetTrackingFileFileName()
        {
            throw new NotSupportedException("File must not be compressed: TrackingFile");
        }

        public string GetFileName(FileMetadata fileInfo)
        {
            if (!fileInfo.IsFileCompressedInBackupLocation)
            {
                throw new NotSupportedException(string.Format("File must not be compressed: {0}", fileInfo));
            }
            // Reusing the uncompressed naming means the two forms of a file differ only by the
            // suffix.
            string uncompressedFileName = UncompressedFilenameProvider.Instance.GetFileName(fileInfo);
            return string.Format("{0}.altc", uncompressedFileName);
        }
    }
}
