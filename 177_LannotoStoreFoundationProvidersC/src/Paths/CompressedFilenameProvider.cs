/*
 * Names compressed files by taking the timestamped or plain name for the file and appending
 * ".altc". Files not flagged as compressed in the backup location are rejected. The constructor is
 * private, so the one shared instance is reached through Instance.
 */
using System;
using Lannoto.Store.Foundation.Contracts.FileDetails;

namespace Lannoto.Store.Foundation.Providers.Common.Paths
{
    public class CompressedFilenameProvider : IFilenameProvider
    {
        private CompressedFilenameProvider()
        {
        }

        /// <summary>
        /// Always throws, so tracking files cannot be given a compressed name.
        /// </summary>
        public string GetTrackingFileFileName()
        {
            throw new NotSupportedException("File must not be compressed: TrackingFile");
        }

        public string GetFileName(FileMetadata fileInfo)
        {
            if (!fileInfo.IsFileCompressedInBackupLocation)
            {
                throw new NotSupportedException($"File must not be compressed: {fileInfo}");
            }
            var filenameProvider = fileInfo.IsFileTimestamped ? (IFilenameProvider) TimestampedFilenameProvider.Instance : UncompressedFilenameProvider.Instance;
            var filename = filenameProvider.GetFileName(fileInfo);
            return $"{filename}.altc";
        }

        public static CompressedFilenameProvider Instance = new CompressedFilenameProvider();
    }
}
