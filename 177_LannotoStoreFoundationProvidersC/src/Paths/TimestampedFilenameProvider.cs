/*
 * Names files whose category keeps several versions side by side. It places the file's timestamp,
 * formatted as yyyyMMdd'T'HHmmssK with the invariant culture, into a per-category name. The file
 * must be flagged as timestamped and must carry a Timestamp. Only the categories in the switch are
 * accepted, and each of them is also handled by UncompressedFilenameProvider; any other category
 * throws.
 */
using System;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;

namespace Lannoto.Store.Foundation.Providers.Common.Paths
{
    public class TimestampedFilenameProvider : IFilenameProvider
    {
        private TimestampedFilenameProvider()
        {
        }

        public string GetFileName(FileMetadata fileInfo)
        {
            if (!fileInfo.IsFileTimestamped)
            {
                throw new NotSupportedException($"Files of category {fileInfo.Category} do not support timestamping");
            }
            if (!fileInfo.Timestamp.HasValue)
            {
                throw new ArgumentException("File is timestamped, but timestamp is not set", nameof(fileInfo));
            }

            // Each name is the uncompressed name for the same category with the stamp inserted
            // before the extension; for example LastSuccessful.altj becomes
            // LastSuccessful<stamp>.altj.
            switch (fileInfo.Category)
            {
                case FileCategory.EntityCustom:
                    var payload = ((EntityCustomPayload)fileInfo.Payload);                    
                    // The name is split at the first '.' only, so the stamp goes before all
                    // extensions: "report.tar.gz" becomes "report<stamp>.tar.gz", and a name
                    // without '.' just gets the stamp appended.
                    string[] filenameComponents = (payload).Filename.Split(new[] { '.' },2);
                    string filenameWithoutExtension = filenameComponents[0];
                    string extension = filenameComponents.Length == 2 ? $".{filenameComponents[1]}" : String.Empty;

                    return PathHelpers.FormatInvariant("{0}{1:yyyyMMdd'T'HHmmssK}{2}", filenameWithoutExtension, fileInfo.Timestamp.Value, extension);

                case FileCategory.LastSuccessfulTimestamp:
                    return PathHelpers.FormatInvariant("LastSuccessful{0:yyyyMMdd'T'HHmmssK}.altj", fileInfo.Timestamp.Value);

                case FileCategory.Lifespan:
                    return PathHelpers.FormatInvariant("Lifespan{0:yyyyMMdd'T'HHmmssK}.altdb", fileInfo.Timestamp.Value);

                case FileCategory.CleanupCutoff:
                    return PathHelpers.FormatInvariant("CleanupCutoff{0:yyyyMMdd'T'HHmmssK}.altj", fileInfo.Timestamp.Value);

                case FileCategory.IndividualLink:
                    return PathHelpers.FormatInvariant("LinkMaster{0:yyyyMMdd'T'HHmmssK}.altdb", fileInfo.Timestamp.Value);

                case FileCategory.PPFStats:
                    return PathHelpers.FormatInvariant("PPFStats{0:yyyyMMdd'T'HHmmssK}.bin", fileInfo.Timestamp.Value);

                case FileCategory.PartitionMarker:
                    return PathHelpers.FormatInvariant("PM_{0:yyyyMMdd'T'HHmmssK}.bin", fileInfo.Timestamp.Value);

                case FileCategory.BLDB:
                    return PathHelpers.FormatInvariant("BLDB{0:yyyyMMdd'T'HHmmssK}.altdb", fileInfo.Timestamp.Value);

                case FileCategory.HealthMonitorContinuation:
                    return PathHelpers.FormatInvariant("HealthMonitorContinuation{0:yyyyMMdd'T'HHmmssK}.altj", fileInfo.Timestamp.Value);

                default:
                    throw new ArgumentException($"Unsupported FileCategory: {fileInfo}", nameof(fileInfo));
            }
        }

        public static TimestampedFilenameProvider Instance = new TimestampedFilenameProvider();
    }
}
