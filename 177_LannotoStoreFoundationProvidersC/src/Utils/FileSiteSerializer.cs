/*
 * Writes a file site to a stream and reads it back in the same field order: format version,
 * metadata record, path, state and an optional checksum. Both methods leave the stream open.
 */
using System.IO;
using System.Text;
using Lannoto.Store.Foundation.Contracts.FileDetails;

namespace Lannoto.Store.Foundation.Providers.Common.Utils
{
    /// <summary>
    /// Keeps a file site beside a working folder file: its metadata record, local path, state and
    /// the checksum the backup location reported.
    /// </summary>
    public static class FileSiteSerializer
    {
        private const int FormatVersion = 1;

        public static void Serialize(FileSite fileSite, Stream stream)
        {
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(FormatVersion);
                fileSite.FileInfo.WriteTo(writer);
                // A null path is written as an empty string and read back as null, so an empty
                // path also comes back as null.
                writer.Write(fileSite.TemporaryFileLocationPath ?? string.Empty);
                writer.Write((int)fileSite.FileState);
                // A length of -1 marks a missing checksum. An empty checksum writes 0 and reads
                // back as an empty array.
                writer.Write(fileSite.BackupLocationFileChecksum?.Length ?? -1);
                if (fileSite.BackupLocationFileChecksum != null)
                {
                    writer.Write(fileSite.BackupLocationFileChecksum);
                }
            }
        }

        public static FileSite Deserialize(Stream stream)
        {
            using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                var version = reader.ReadInt32();
                // Any version other than 1 is rejected before anything else is read.
                if (version != FormatVersion)
                {
                    throw new InvalidDataException($"Unknown file site format {version}");
                }

                // The metadata record is read with the tracking file format version, not with the
                // file site's own version.
                var fileSite = new FileSite(FileMetadata.ReadFrom(reader, Contracts.FileDetails.Constants.TrackingFileFormatVersion, "file site"));
                var path = reader.ReadString();
                fileSite.TemporaryFileLocationPath = path.Length == 0 ? null : path;
                fileSite.FileState = (FileState)reader.ReadInt32();
                var checksumLength = reader.ReadInt32();
                fileSite.BackupLocationFileChecksum = checksumLength < 0 ? null : reader.ReadBytes(checksumLength);
                return fileSite;
            }
        }
    }
}
