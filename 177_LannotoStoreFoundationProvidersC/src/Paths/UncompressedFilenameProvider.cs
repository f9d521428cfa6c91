/*
 * Gives each file category its plain, uncompressed filename. Many categories use a fixed name, so
 * each folder holds one such file. Others take part of the name from the payload: an entity name,
 * a PPF id, a custom filename or a payload timestamp. The same instance names lock files in
 * BaseRealmPathProvider and supplies CompressedFilenameProvider's base name for files that are not
 * timestamped.
 */
using System;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;

namespace Lannoto.Store.Foundation.Providers.Common.Paths
{
    public class UncompressedFilenameProvider : IFilenameProvider
    {
        private UncompressedFilenameProvider()
        {
        }

        public string GetFileName(FileMetadata fileInfo)
        {
            switch (fileInfo.Category)
            {
                case FileCategory.IndividualLink:
                    return "LinkMaster.altdb";

                // Payload timestamps must be UTC, so the K specifier always writes Z and names do
                // not depend on the local offset; the same check guards DeadLink, LivingLink and
                // Cfg.
                case FileCategory.SoloLinkForEntity:
                    var payload1 = (EntityIdTimestampPayload) fileInfo.Payload;
                    if (payload1.Timestamp.Kind != DateTimeKind.Utc)
                        throw new ArgumentException("Timestamp must be in UTC", nameof(fileInfo));
                    return PathHelpers.FormatInvariant("LinkSolo{0:yyyyMMdd'T'HHmmssK}.altdb", payload1.Timestamp);

                case FileCategory.DeadLink:
                    var payload2 = (EntityTimestampPayload)fileInfo.Payload;
                    if (payload2.Timestamp.Kind != DateTimeKind.Utc)
                        throw new ArgumentException("Timestamp must be in UTC", nameof(fileInfo));
                    return PathHelpers.FormatInvariant("Map_M_{0:yyyyMMdd'T'HHmmssK}.altdb", payload2.Timestamp);

                case FileCategory.LivingLink:
                    var payload3 = (EntityTimestampPayload)fileInfo.Payload;
                    if (payload3.Timestamp.Kind != DateTimeKind.Utc)
                        throw new ArgumentException("Timestamp must be in UTC", nameof(fileInfo));
                    return PathHelpers.FormatInvariant("Map_I_{0:yyyyMMdd'T'HHmmssK}.altdb", payload3.Timestamp);

                // The CfgId follows the stamp, so configurations with different ids saved in the
                // same second still get distinct names.
                case FileCategory.Cfg:
                    var payload4 = (CfgIdPayload)fileInfo.Payload;
                    if (payload4.Timestamp.Kind != DateTimeKind.Utc)
                        throw new ArgumentException("Timestamp must be in UTC", nameof(fileInfo));
                    return PathHelpers.FormatInvariant("Cfg{0:yyyyMMdd'T'HHmmssK}_{1}.bin", payload4.Timestamp, payload4.CfgId);

                case FileCategory.Lifespan:
                    return "Lifespan.altdb";

                // BLDB and DeadPpfCollector share one name and both live in DataFolder, so they
                // resolve to the same path. HealthMonitor and HealthMonitorContinuation also share
                // a name, but the latter sits in a per-id folder.
                case FileCategory.BLDB:
                case FileCategory.DeadPpfCollector:
                    return "BLDB.altdb";

                case FileCategory.HealthMonitor:
                case FileCategory.HealthMonitorContinuation:
                    return "HealthMonitorContinuation.altj";

                case FileCategory.IntegrityLog:
                    return "Integrity.altj";

                case FileCategory.LastSuccessfulTimestamp:
                    return "LastSuccessful.altj";

                case FileCategory.EntityCustom:
                    var payload7 = ((EntityCustomPayload) fileInfo.Payload);
                    return payload7.Filename;

                // Example: PPF id 7 gives "P_7.ppf", placed directly in DataFolder.
                case FileCategory.PPF:
                    return PathHelpers.FormatInvariant("P_{0}.ppf", ((IdPayload) fileInfo.Payload).Id);

                case FileCategory.CleanupCutoff:
                    return "CleanupCutoff.altj";

                // The name comes from the entity because SpecialTimestamp files all sit directly
                // in EntityPath rather than in per-entity folders.
                case FileCategory.SpecialTimestamp:
                    var payload9 = ((EntityPayload)fileInfo.Payload);
                    var entityName = PathHelpers.GetEntityName(payload9.Entity);
                    return PathHelpers.FormatInvariant("{0}.altj", entityName);

                case FileCategory.PPFStats:
                    return "PPFStats.bin";

                case FileCategory.PartitionMarker:
                    return PathHelpers.FormatInvariant("PM_.bin",((IdPayload)fileInfo.Payload).Id);

                // The Misc_ prefix keeps these names apart from EntityCustom files, which use the
                // same payload type and the same entity folder.
                case FileCategory.Misc:
                    return "Misc_" + ((EntityCustomPayload)fileInfo.Payload).Filename;

                default:
                    throw new ArgumentException($"Unsupported FileCategory: {fileInfo}", nameof(fileInfo));
            }
        }

        public static UncompressedFilenameProvider Instance = new UncompressedFilenameProvider();
    }
}
