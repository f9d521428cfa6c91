/*
 * Maps a file's category to its file name, taking an id, timestamp, configuration id or custom
 * name from the payload for that category. Numeric ids are zero-padded to at least three digits,
 * so Id 7 gives "D007.altrdf" and Id 1234 gives "D1234.altrdf". Timestamp categories require UTC
 * DateTime values, which the K specifier renders with a trailing "Z". Categories without a payload
 * map to constant names, and unknown categories throw ArgumentException.
 */
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using System;

namespace Lannoto.Store.Foundation.Providers.Common
{
    public class UncompressedFilenameProvider : IFilenameProvider
    {
        private UncompressedFilenameProvider()
        {
        }

        public static UncompressedFilenameProvider Instance = new UncompressedFilenameProvider();

        /// <summary>
        /// Constant name, which the backup-location provider also uses for the tracking file.
        /// </summary>
        public string GetTrackingFileFileName()
        {
            return "Tracking.alttr";
        }

        public string GetFileName(FileMetadata fileInfo)
        {
            switch (fileInfo.Category)
            {
                case FileCategory.Payload:
                {
                    // The cast assumes the payload type matches the category; any other payload
                    // type throws InvalidCastException instead of reaching the default case.
                    Contracts.FilePayloads.IdPayload fileMetadataPayload = (Contracts.FilePayloads.IdPayload)fileInfo.Payload;
                    return string.Format("D{0:D3}.altrdf", fileMetadataPayload.Id);
                }
                case FileCategory.BP:
                {
                    Contracts.FilePayloads.IdPayload fileMetadataPayload = (Contracts.FilePayloads.IdPayload)fileInfo.Payload;
                    return string.Format("FS{0:D3}.altdb", fileMetadataPayload.Id);
                }
                case FileCategory.LinkMaster:
                {
                    Contracts.FilePayloads.IdPayload fileMetadataPayload = (Contracts.FilePayloads.IdPayload)fileInfo.Payload;
                    return string.Format("LinkMaster{0:D3}.altdb", fileMetadataPayload.Id);
                }
                case FileCategory.LinkSolo:
                {
                    Contracts.FilePayloads.EntityIdPayload fileMetadataPayload = (Contracts.FilePayloads.EntityIdPayload)fileInfo.Payload;
                    // LinkSolo, LinkMerged and LinkMerging read their id from an EntityIdPayload
                    // rather than an IdPayload.
                    return string.Format("LinkSolo{0:D3}.altdb", fileMetadataPayload.Id);
                }
                case FileCategory.Map:
                {
                    Contracts.FilePayloads.EntityTimestampPayload fileMetadataPayload = (Contracts.FilePayloads.EntityTimestampPayload)fileInfo.Payload;
                    // K would add an offset for local times and nothing for unspecified ones, so
                    // non-UTC timestamps are rejected to keep names uniform.
                    if (fileMetadataPayload.Timestamp.Kind != DateTimeKind.Utc)
                    {
                        throw new ArgumentException("Timestamp must be in UTC", "fileInfo");
                    }
                    // For a UTC value the pattern gives year through seconds, a "T" between date
                    // and time, and "Z" at the end.
                    return string.Format("Map{0:yyyyMMdd'T'HHmmssK}.altdb", fileMetadataPayload.Timestamp);
                }
                case FileCategory.PartialMap:
                {
                    Contracts.FilePayloads.EntityTimestampPayload fileMetadataPayload = (Contracts.FilePayloads.EntityTimestampPayload)fileInfo.Payload;
                    if (fileMetadataPayload.Timestamp.Kind != DateTimeKind.Utc)
                    {
                        throw new ArgumentException("Timestamp must be in UTC", "fileInfo");
                    }
                    return string.Format("PartialMap{0:yyyyMMdd'T'HHmmssK}.altdb", fileMetadataPayload.Timestamp);
                }
                case FileCategory.TopLevelMap:
                {
                    Contracts.FilePayloads.EntityTimestampPayload fileMetadataPayload = (Contracts.FilePayloads.EntityTimestampPayload)fileInfo.Payload;
                    if (fileMetadataPayload.Timestamp.Kind != DateTimeKind.Utc)
                    {
                        throw new ArgumentException("Timestamp must be in UTC", "fileInfo");
                    }
                    // The "i" before the extension is the only thing that keeps top-level map
                    // names apart from Map names with the same timestamp.
                    return string.Format("Map{0:yyyyMMdd'T'HHmmssK}i.altdb", fileMetadataPayload.Timestamp);
                }
                case FileCategory.TopLevelPartialMap:
                {
                    Contracts.FilePayloads.EntityTimestampPayload fileMetadataPayload = (Contracts.FilePayloads.EntityTimestampPayload)fileInfo.Payload;
                    if (fileMetadataPayload.Timestamp.Kind != DateTimeKind.Utc)
                    {
                        throw new ArgumentException("Timestamp must be in UTC", "fileInfo");
                    }
                    // The same "i" suffix keeps this name apart from PartialMap.
                    return string.Format("PartialMap{0:yyyyMMdd'T'HHmmssK}i.altdb", fileMetadataPayload.Timestamp);
                }
                case FileCategory.Configuration:
                {
                    Contracts.FilePayloads.CfgIdPayload fileMetadataPayload = (Contracts.FilePayloads.CfgIdPayload)fileInfo.Payload;
                    if (fileMetadataPayload.Timestamp.Kind != DateTimeKind.Utc)
                    {
                        throw new ArgumentException("Timestamp must be in UTC", "fileInfo");
                    }
                    // The configuration id follows an underscore after the timestamp, and the
                    // extension is .bin rather than .altdb.
                    return string.Format("Cfg{0:yyyyMMdd'T'HHmmssK}_{1}.bin", fileMetadataPayload.Timestamp, fileMetadataPayload.CfgId);
                }
                case FileCategory.Lifespan:
                {
                    return "Lifespan.altdb";
                }
                case FileCategory.GarbageCollectionMap:
                {
                    return "BLDB.altdb";
                }
                case FileCategory.IntegrityFile:
                {
                    return "Integrity.altj";
                }
                case FileCategory.LastSuccessfulState:
                {
                    return "LastSuccessful.altj";
                }
                case FileCategory.LinkMerged:
                {
                    Contracts.FilePayloads.EntityIdPayload fileMetadataPayload = (Contracts.FilePayloads.EntityIdPayload)fileInfo.Payload;
                    // Same three-digit padding as the other id names, but with the .bin extension.
                    return string.Format("LinkMerged{0:D3}.bin", fileMetadataPayload.Id);
                }
                case FileCategory.LinkMerging:
                {
                    Contracts.FilePayloads.EntityIdPayload fileMetadataPayload = (Contracts.FilePayloads.EntityIdPayload)fileInfo.Payload;
                    return string.Format("LinkMerging{0:D3}.bin", fileMetadataPayload.Id);
                }
                case FileCategory.Custom:
                {
                    Contracts.FilePayloads.EntityCustomPayload fileMetadataPayload = (Contracts.FilePayloads.EntityCustomPayload)fileInfo.Payload;
                    // The custom name is returned as stored, with no extension added and no check.
                    return fileMetadataPayload.Filename;
                }
                case FileCategory.Lifetime:
                {
                    return "Lifetime.altdb";
                }
                default:
                {
                    // The message formats the whole metadata object, not just its category.
                    throw new ArgumentException(string.Format("Unsupported FileCategory: {0}", fileInfo), "fileInfo");
                }
            }
        }
    }
}
