/*
 * Answers read-only questions about one realm's backup store by listing stored files under a path
 * prefix and turning file names back into metadata. Each query follows the same steps. It builds a
 * template FileMetadata so the realm path provider can yield the directory, appends a file-name
 * prefix, and lists through the backup location manager. MoreLinq's Choose then keeps only names
 * the matching BackupLocationPathParser method accepts. Single-file getters take the newest match
 * by timestamp and return null when nothing matches. The session descriptor supplies the RealmId
 * and the EntityType that every entity-aware parser receives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;
using Lannoto.Store.Foundation.Providers.Common.Paths;
using Lannoto.Store.Utils;
using MoreLinq;

namespace Lannoto.Store.Foundation.Providers.Common.Info
{
    public class RealmInfoProvider : IRealmInfoProvider
    {
        /// <summary>
        /// Source of RealmId and of the EntityType handed to each parser call, so all parsing is
        /// scoped to the session's entity type.
        /// </summary>
        private readonly RealmSessionOperationDescriptor _sessionDescriptor;
        private readonly IBackupLocationManager _backupLocationManager;
        private readonly IRealmPathProvider _realmPathProvider;
        private readonly IPPFPathProvider _ppfPathProvider;

        public Guid RealmId => _sessionDescriptor.RealmId;

        public RealmInfoProvider(RealmSessionOperationDescriptor sessionDescriptor,
            IBackupLocationManager backupLocationInfoProvider, IRealmPathProvider realmPathProvider, IPPFPathProvider ppfPathProvider)
        {
            // Collaborators are stored as given with no null checks; a null one fails only when a
            // query first uses it.
            _sessionDescriptor = sessionDescriptor;
            _backupLocationManager = backupLocationInfoProvider;
            _realmPathProvider = realmPathProvider;
            _ppfPathProvider = ppfPathProvider;
        }

        public IEnumerable<int> ListPPFs()
        {
            // Lists by the "P_" name prefix under the data folder and keeps only names the parser
            // can read a PPF id from; the "PPFStats" files in the same folder do not start with
            // "P_".
            var path = PathHelpers.Combine(_realmPathProvider.DataFolder, "P_");

            return _backupLocationManager.ListFiles(path)
                .Choose(path =>
                {
                    return (BackupLocationPathParser.TryParsePPFIdFromFilename(path, out int ppfId), ppfId);
                });
        }

        public IEnumerable<EntityIdentifier> ListEntities()
        {
            // The trailing slash keeps the prefix inside the entity folder, so a sibling name that
            // merely starts with the same text is not listed.
            var path = _realmPathProvider.EntityPath + "/";

            return _backupLocationManager.ListFiles(path)
                .Choose(path =>
                {
                    return (BackupLocationPathParser.TryParseEntityFromFilename(path, _sessionDescriptor.EntityType, out EntityIdentifier entityId), entityId);
                });
        }

        public IEnumerable<FileMetadata> ListEntityVersionsAsc(EntityIdentifier entity)
        {
            // The current time only fills the payload so the path provider can compute a
            // directory; only that directory is used, and the timestamp does not filter the
            // result.
            var mappingFileMetadata = new FileMetadata(FileCategory.EntityTimestamp, new EntityTimestampPayload(entity, DateTime.UtcNow));
            // "Map_" is the shared prefix of the mapping names that ListMilestonesAsc and
            // ListInterimsAsc narrow to "Map_M" and "Map_I".
            var path = GetDirectory(mappingFileMetadata) + "Map_";

            return ListMappingFilesAsc(path);
        }

        private IEnumerable<FileMetadata> ListMilestonesAsc(EntityIdentifier entity)
        {
            var mappingFileMetadata = new FileMetadata(FileCategory.EntityTimestamp, new EntityTimestampPayload(entity, DateTime.UtcNow));
            var path = GetDirectory(mappingFileMetadata) + "Map_M";

            return ListMappingFilesAsc(path);
        }

        private IEnumerable<FileMetadata> ListInterimsAsc(EntityIdentifier entity)
        {
            // Interims are looked up in the directory of the unverified category, while milestones
            // use the verified EntityTimestamp directory.
            var interimMappingFileMetadata = new FileMetadata(FileCategory.EntityTimestampUnverified, new EntityTimestampPayload(entity, DateTime.UtcNow));
            var path = GetDirectory(interimMappingFileMetadata) + "Map_I";

            return ListMappingFilesAsc(path);
        }

        private IEnumerable<FileMetadata> ListMappingFilesAsc(string mappingFilePrefix)
        {
            // Mapping files the parser rejects are dropped, and the rest are sorted oldest first.
            // Every accepted payload must be an EntityTimestampPayload, or the cast in the sort
            // throws.
            return _backupLocationManager.ListFiles(mappingFilePrefix)
                .Choose(path =>
                {
                    return (BackupLocationPathParser.TryParseMappingFileMetadata(path, _sessionDescriptor.EntityType, out FileMetadata metadata), metadata);
                })
                .OrderBy(m => ((EntityTimestampPayload)m.Payload).Timestamp);
        }

        public IEnumerable<string> ListCfgIdsForEntityVersion(EntityIdentifier entity, DateTime version)
        {
            // A CfgId payload with an empty id is built only to derive a file path for this entity
            // and version.
            var cfgFileMetadata = new FileMetadata(FileCategory.CfgId, new CfgIdPayload(entity, string.Empty, version));
            var file = _realmPathProvider.GetFilePath(cfgFileMetadata);
            // Cutting at the last underscore removes the id-specific tail, so the listing covers
            // all config ids of the entity. For example, "a/b_c_d" becomes the prefix "a/b_c".
            var basePath = file.Substring(0, file.LastIndexOf('_'));

            return _backupLocationManager.ListFiles(basePath).Choose(path =>
            {
                // The prefix can match other versions, so only files whose parsed timestamp equals
                // the requested version exactly yield their CfgId. Unparseable names yield
                // nothing.
                if (BackupLocationPathParser.TryParseVmConfigFileMetadata(path, _sessionDescriptor.EntityType,
                    out var metadata) && ((CfgIdPayload)metadata.Payload).Timestamp == version)
                {
                    return (true, ((CfgIdPayload)metadata.Payload).CfgId);
                }

                return (false, null);
            });
        }

        public IEnumerable<FileMetadata> ListEntityInterimsFollowingLastMilestoneAsc(EntityIdentifier entity, DateTime milestoneVersion, DateTime? until = null)
        {
            // With no upper bound given, the UTC maximum date makes the until test pass for every
            // interim.
            until ??= DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc);

            // The window is strictly after the milestone and at or before until. Where keeps the
            // ascending order of ListInterimsAsc. For example, with milestone 10:00 and until
            // 12:00, interims at 10:00, 11:00 and 12:00 yield 11:00 and 12:00.
            return ListInterimsAsc(entity).Where(m => ((EntityTimestampPayload)m.Payload).Timestamp > milestoneVersion &&
                                                      ((EntityTimestampPayload)m.Payload).Timestamp <= until);
        }

        public IEnumerable<FileMetadata> ListLastMappingFilesForAllEntities()
        {
            var path = _realmPathProvider.EntityPath + "/";

            // This recursive listing spans every entity's folder, unlike the per-entity queries
            // that list one directory by prefix.
            return _backupLocationManager.ListFiles(path, listRecursively: true)
                .Choose(path =>
                {
                    return (BackupLocationPathParser.TryParseMappingFileMetadata(path, _sessionDescriptor.EntityType, out FileMetadata metadata), metadata);
                })
                .GroupBy(m => ((EntityTimestampPayload)m.Payload).Entity)
                .Select(g =>
                {
                    // Each group holds at least one file, so First cannot throw. Because the
                    // descending sort is stable, the file listed first wins among equal
                    // timestamps.
                    return g.OrderByDescending(m => ((EntityTimestampPayload)m.Payload).Timestamp).First(); 
                });
        }

        public FileMetadata GetLastMilestone(EntityIdentifier entity, DateTime? until = null)
        {
            until ??= DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc);

            return ListMilestonesAsc(entity).Where(m =>
            {
                // until is set just above, so .Value cannot fail here. Milestones exactly at until
                // are kept.
                return ((EntityTimestampPayload)m.Payload).Timestamp <= until.Value;
            })
                .OrderByDescending(m => ((EntityTimestampPayload)m.Payload).Timestamp).FirstOrDefault();
        }

        public FileMetadata GetMetadataForVersion(EntityIdentifier entity, DateTime version)
        {
            // The verified mapping is checked first, so a version stored both ways is reported as
            // EntityTimestamp. Two existence checks are made at most, and null means the version
            // is in neither category.
            if (VersionExists(entity, version, FileCategory.EntityTimestamp))
            {
                return new FileMetadata(FileCategory.EntityTimestamp, new EntityTimestampPayload(entity, version));
            }

            if (VersionExists(entity, version, FileCategory.EntityTimestampUnverified))
            {
                return new FileMetadata(FileCategory.EntityTimestampUnverified, new EntityTimestampPayload(entity, version));
            }

            return null;
        }

        public FileMetadata GetCustomFile(EntityIdentifier entity, CustomFileDescriptor fileDescriptor)
        {
            // Every parsed file is expected to carry a Timestamp; the null-forgiving .Value would
            // throw while sorting if one did not. Empty lists yield null, as in the getters below.
            return ListCustomFiles(entity, fileDescriptor)
                .OrderByDescending(m => m.Timestamp!.Value).FirstOrDefault();
        }

        public FileMetadata GetLastSuccessfulFile(EntityIdentifier entity)
        {
            return ListLastSuccessfulBackupFiles(entity)
                .OrderByDescending(m => m.Timestamp!.Value).FirstOrDefault();
        }

        public FileMetadata GetLifespan(EntityIdentifier entity)
        {
            return ListLifespans(entity)
                .OrderByDescending(m => m.Timestamp!.Value).FirstOrDefault(); 
        }

        public FileMetadata GetLinkMaster(int ppfId)
        {
            return ListLinkMasters(ppfId)
                .OrderByDescending(m => m.Timestamp!.Value).FirstOrDefault(); 
        }

        public FileMetadata GetPPFStatistics()
        {
            return ListPPFStatistics()
                .OrderByDescending(m => m.Timestamp!.Value).FirstOrDefault(); 
        }

        public FileMetadata GetCloudPPFMetadata(int ppfId)
        {
            return ListCloudPPFMetadataFiles(ppfId)
                .OrderByDescending(m => m.Timestamp!.Value).FirstOrDefault(); 
        }

        public FileMetadata GetBlackListMetadata()
        {
            return ListBlackListMetadataFiles()
                .OrderByDescending(m => m.Timestamp!.Value).FirstOrDefault(); 
        }

        public FileMetadata GetHealthContinuationMonitorMetadata(int ppfId)
        {
            return ListHealthContinuationMonitorMetadataFiles(ppfId)
                .OrderByDescending(m => m.Timestamp!.Value).FirstOrDefault(); 
        }

        public FileMetadata GetLastRetentionCleanupCutoffForEntityPPF(int ppfId, EntityIdentifier entity)
        {
            // The directory comes from the entity and PPF id together, and "CleanupCutoff" narrows
            // the listing to the cutoff files within it.
            var fileMetadata = new FileMetadata(FileCategory.RetentionCleanupCutoff, new EntityIdPayload(entity, ppfId));
            var path = GetDirectory(fileMetadata) + "CleanupCutoff";

            return _backupLocationManager.ListFiles(path)
                .Choose(path =>
                {
                    return (BackupLocationPathParser.TryParseRetentionCleanupCutoffFile(path, _sessionDescriptor.EntityType, out FileMetadata metadata), metadata);
                })
                .OrderByDescending(m => m.Timestamp!.Value).FirstOrDefault();
        }

        public DateTime? GetLastLinkSoloVersion(int ppfId, EntityIdentifier entity)
        {
            // A minimum UTC timestamp fills the payload only to obtain the link-solo directory;
            // the whole directory is then listed without a name prefix.
            var linkSoloFileMetadata = new FileMetadata(FileCategory.LinkSolo, new EntityIdTimestampPayload(entity, ppfId, TimeUtils.MinValueUtc));
            var path = GetDirectory(linkSoloFileMetadata);

            return _backupLocationManager.ListFiles(path)
                .Choose(path =>
                {
                    return (BackupLocationPathParser.TryParseLinkSolo(path, _sessionDescriptor.EntityType, out FileMetadata metadata), metadata);
                }).Select(m => ((EntityIdTimestampPayload)m.Payload).Timestamp)
                .OrderByDescending(t => t).Cast<DateTime?>().FirstOrDefault();
        }

        public bool VersionExists(EntityIdentifier entity, DateTime version, FileCategory fileCategory)
        {
            switch (fileCategory)
            {
                case FileCategory.EntityTimestamp:
                case FileCategory.EntityTimestampUnverified:
                    // The exact file path for this version is computed, so existence is a single
                    // file check rather than a listing.
                    var fileMedata = new FileMetadata(fileCategory, new EntityTimestampPayload(entity, version));
                    var filePath = _realmPathProvider.GetFilePath(fileMedata);

                    return _backupLocationManager.FileExists(filePath);
            }

            // Only the two timestamp categories are answered; any other category ends here with an
            // ArgumentException.
            throw new ArgumentException($"Unsupported file category: {fileCategory}", nameof(fileCategory));
        }

        public IEnumerable<FileMetadata> ListLastRetentionCleanupCutoffForPPF(int ppfId)
        {
            var path = _ppfPathProvider.GetPPFFolder(ppfId) + "/";

            // Cutoff files are found anywhere below the PPF folder, grouped by entity, and only
            // the newest per entity is kept. The payload must derive from EntityPayload for the
            // grouping cast.
            return _backupLocationManager.ListFiles(path, listRecursively: true)
                .Choose(path =>
                {
                    return (BackupLocationPathParser.TryParseRetentionCleanupCutoffFile(path, _sessionDescriptor.EntityType, out FileMetadata metadata), metadata);
                })
                .GroupBy(m => ((EntityPayload)m.Payload).Entity)
                .Select(g =>
                {
                    return g.OrderByDescending(m => m.Timestamp).First();
                });
        }

        public Dictionary<EntityIdentifier, IOrderedEnumerable<FileMetadata>> ListLinkSolosGroupedByEntityAsc(int ppfId)
        {
            var path = _ppfPathProvider.GetPPFFolder(ppfId) + "/";

            // Link solos from the whole PPF folder are bucketed per entity. ToDictionary
            // materialises the grouping, while each value stays a lazily ordered sequence that is
            // sorted oldest first whenever it is enumerated.
            return _backupLocationManager.ListFiles(path, listRecursively: true)
                .Choose(path =>
                {
                    return (BackupLocationPathParser.TryParseLinkSolo(path, _sessionDescriptor.EntityType, out FileMetadata metadata), metadata);
                })
                .GroupBy(m => ((EntityIdTimestampPayload)m.Payload).Entity)
                .ToDictionary(g => g.Key, g =>
                {
                    return g.OrderBy(m => ((EntityIdTimestampPayload)m.Payload).Timestamp); 
                });
        }

        public IEnumerable<FileMetadata> ListEntityFiles(EntityIdentifier entity)
        {
            // The entity's own folder (FileCategory.Entity names the folder of all entities' details
            // files). The listing groups objects and is recursive over the entity's whole directory.
            var metadata = new FileMetadata(FileCategory.Lifespan, new EntityPayload(entity));
            var path = GetDirectory(metadata);

            // Object info groups rather than plain paths are parsed here, and groups the
            // entity-file parser rejects are dropped.
            return _backupLocationManager.ListObjectInfoGroups(path, listRecursively: true)
                .Choose(objectInfoGroup =>
                {
                    return (BackupLocationPathParser.TryParseEntityFile(objectInfoGroup, _sessionDescriptor.EntityType, out FileMetadata metadata), metadata);
                }).Time(this);
        }

        public IEnumerable<FileMetadata> ListAllFiles()
        {
            var path = _realmPathProvider.MetadataPath + "/";

            // Covers the whole metadata tree recursively. The broadest parser is used, so only
            // groups it cannot classify are skipped.
            return _backupLocationManager.ListObjectInfoGroups(path, listRecursively: true)
                .Choose(objectInfoGroup =>
                {
                    return (BackupLocationPathParser.TryParseAnyFile(objectInfoGroup, _sessionDescriptor.EntityType, out FileMetadata metadata), metadata);
                }).Time(this);
        }

        private IEnumerable<FileMetadata> ListCustomFiles(EntityIdentifier entity, CustomFileDescriptor fileDescriptor)
        {
            var customFileMetadata = new FileMetadata(FileCategory.EntityCustom, new EntityCustomPayload(entity, fileDescriptor.FileName, fileDescriptor.Compressible, true));

            var fileName = fileDescriptor.FileName;
            // The name is cut at its first dot to form the listing prefix. For example,
            // "report.tar.gz" lists by "report".
            var index = fileName.IndexOf('.');
            var fileNameWithoutExtension = index >= 0 ? fileName.Substring(0, index) : fileName;

            var path = GetDirectory(customFileMetadata) + fileNameWithoutExtension;

            return _backupLocationManager.ListFiles(path)
                .Choose(path =>
                {
                    // A bare-name prefix also matches names such as "report2.txt" or other
                    // extensions, so a file is kept only when its parsed name equals the
                    // descriptor's name exactly and its compressed flag equals the descriptor's
                    // Compressible.
                    return (BackupLocationPathParser.TryParseCustomFileMetadata(path, _sessionDescriptor.EntityType, out FileMetadata metadata) &&
                             ((EntityCustomPayload)metadata.Payload).Filename == fileDescriptor.FileName &&
                             ((EntityCustomPayload)metadata.Payload).Compressed == fileDescriptor.Compressible, metadata);
                });
        }

        private IEnumerable<FileMetadata> ListLastSuccessfulBackupFiles(EntityIdentifier entity)
        {
            var lastSuccessFileMetadata = new FileMetadata(FileCategory.LastSuccessfulBackup, new EntityPayload(entity));
            // The "LastSuccessful" prefix within the entity directory narrows the listing to
            // last-successful-backup files; GetLastSuccessfulFile then takes the newest.
            var path = GetDirectory(lastSuccessFileMetadata) + "LastSuccessful";

            return _backupLocationManager.ListFiles(path)
                .Choose(path =>
                {
                    return (BackupLocationPathParser.TryParseLastSuccessfulBackupFileMetadata(path, _sessionDescriptor.EntityType, out FileMetadata metadata), metadata);
                });
        }

        private IEnumerable<FileMetadata> ListLifespans(EntityIdentifier entity)
        {
            // Listed in the folder the lifespan is written to (FileCategory.Lifespan: the entity's own
            // folder); FileCategory.Entity names the folder of the entities' details files.
            var lifespanFileMetadata = new FileMetadata(FileCategory.Lifespan, new EntityPayload(entity));
            // The "Lifespan" prefix narrows the listing to lifespan files of this entity;
            // GetLifespan picks the newest one.
            var path = GetDirectory(lifespanFileMetadata) + "Lifespan";

            return _backupLocationManager.ListFiles(path)
                .Choose(path =>
                {
                    return (BackupLocationPathParser.TryParseLifespanFileMetadata(path, _sessionDescriptor.EntityType, out FileMetadata metadata), metadata);
                });
        }

        private IEnumerable<FileMetadata> ListLinkMasters(int ppfId)
        {
            var linkMasterFileMetadata = new FileMetadata(FileCategory.LinkMaster, new IdPayload(ppfId));
            // The directory depends only on the PPF id, with no entity, and "LinkMaster" is the
            // name prefix within it.
            var path = GetDirectory(linkMasterFileMetadata) + "LinkMaster";

            return _backupLocationManager.ListFiles(path)
                .Choose(path =>
                {
                    return (BackupLocationPathParser.TryParseLinkMaster(path, out FileMetadata metadata), metadata);
                });
        }

        private IEnumerable<FileMetadata> ListPPFStatistics()
        {
            // Statistics are listed by the "PPFStats" prefix directly under the realm's data
            // folder rather than in a directory derived from metadata.
            var path = PathHelpers.Combine(_realmPathProvider.DataFolder, "PPFStats");

            return _backupLocationManager.ListFiles(path)
                .Choose(path =>
                {
                    return (BackupLocationPathParser.TryParsePPFStatisticsFileMetadata(path, out FileMetadata metadata), metadata);
                });
        }

        private IEnumerable<FileMetadata> ListCloudPPFMetadataFiles(int ppfId)
        {
            var metadata = new FileMetadata(FileCategory.CloudPPFMetadata, new IdPayload(ppfId));
            // Cloud PPF metadata files sit in the PPF id's directory under the "PM_" prefix.
            var path = GetDirectory(metadata) + "PM_";

            return _backupLocationManager.ListFiles(path)
                .Choose(path =>
                {
                    return (BackupLocationPathParser.TryParseCloudPPFMetadata(path, out FileMetadata metadata), metadata);
                });
        }

        private IEnumerable<FileMetadata> ListBlackListMetadataFiles()
        {
            // The blacklist database directory needs no identifying data, hence the empty payload;
            // "BLDB" is the name prefix.
            var fileMetadata = new FileMetadata(FileCategory.BlacklistDb, new EmptyPayload());
            var path = GetDirectory(fileMetadata) + "BLDB";

            return _backupLocationManager.ListFiles(path)
                .Choose(path =>
                {
                    return (BackupLocationPathParser.TryParseBlacklistDbFileMetadata(path, out var metadata), metadata);
                });
        }

        private IEnumerable<FileMetadata> ListHealthContinuationMonitorMetadataFiles(int ppfId)
        {
            var fileMetadata = new FileMetadata(FileCategory.HealthContinuationMonitor, new IdPayload(ppfId));
            // Health monitor continuation files are located per PPF id by the
            // "HealthMonitorContinuation" prefix.
            var path = GetDirectory(fileMetadata) + "HealthMonitorContinuation";

            return _backupLocationManager.ListFiles(path)
                .Choose(path =>
                {
                    return (BackupLocationPathParser.TryParseHealthMonitorContinuationInfoFile(path, out var metadata), metadata);
                });
        }

        private string GetDirectory(FileMetadata fileMetadata)
        {
            // Directory strings from here are joined directly to file-name prefixes, so whether a
            // prefix lands inside the directory depends on how the path provider ends the returned
            // string.
            return _realmPathProvider.GetFileDirectory(fileMetadata);
        }
    }
}
