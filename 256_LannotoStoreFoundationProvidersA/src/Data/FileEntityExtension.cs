/*
 * Builds the table row for a file. The row key is the file name given by the backup location
 * provider, and the partition key is the caller's identifier. Metadata and category come from the
 * file info, and the checksum comes from the extra metadata. The entity and version timestamp are
 * copied when the payload carries them. A file without checksum bytes, or whose timestamp is not
 * UTC or has a sub-second part, is rejected with an exception instead of being converted.
 */
using Lannoto.Common.Tracing;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;
using Lannoto.Store.Foundation.Providers.Azure.Exceptions;
using Lannoto.Store.Foundation.Providers.Common;
using System;

namespace Lannoto.Store.Foundation.Providers.Azure.Data
{
    /// <summary>
    ///     Extension methods for the <see cref="FileEntity" /> class
    /// </summary>
    public static class FileEntityExtension
    {
        /// <summary>
        ///     Converts a <see cref="FileSite" /> to a <see cref="FileEntity" />
        /// </summary>
        /// <param name="file">The original file.</param>
        /// <exception cref="ChecksumMissingException">If the checksum is not set</exception>
        public static FileEntity ToFileEntity(this FileSite file, string identifier)
        {
            // The same file info always yields the same row key, so repeated saves of one file
            // address the same row.
            var filename = BackupLocationFilenameProvider.Instance.GetFileName(file.FileInfo);
            var result =
                new FileEntity(identifier, filename)
                {
                    FileMetadata = file.FileInfo,
                    Category = (int) file.FileInfo.Category,
                };

            // CheckSum should mandatory be set for any file saved to Azure.
            if (file.FileExtraMetadata.Count <= 0)
            {
                Tracer.Error("SetFileChecksum called with no checksum set. Filename: " + filename);
                throw new ChecksumMissingException();
            }

            // The checksum is kept as Base64 text of the extra metadata's Array.
            result.Checksum = Convert.ToBase64String(file.FileExtraMetadata.Array);

            if (file.FileInfo.Payload is EntityPayload payload)
            {
                result.Entity = payload.Entity;

                if (payload is EntityTimestampPayload timestampPayload)
                {
                    var timestamp = timestampPayload.Timestamp;
                    if (timestamp.Kind != DateTimeKind.Utc)
                        throw new InvalidOperationException("Timestamp is invalid, must be UTC format.");
                    // A timestamp of 12:00:00.500 leaves 5,000,000 ticks after whole seconds and
                    // is rejected. Exactly 12:00:00 leaves 0 and passes.
                    if ((timestamp.Ticks % TimeSpan.TicksPerSecond) > 0)
                        throw new InvalidOperationException("Timestamp is invalid, must not have milliseconds.");

                    result.VersionTimestamp = timestampPayload.Timestamp;
                }

            }

            // Payloads that are not entity payloads leave Entity and VersionTimestamp null.
            return result;
        }
    }
}
