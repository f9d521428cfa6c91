/*
 * Rebuilds a local mapping database for an entity at a requested version. It downloads the latest
 * milestone at or before that version, then downloads each following interim and merges it in,
 * checking that each interim's previous version matches the running version. The result is renamed
 * to the path of the version reached. RebuildLifespan takes a second route: it rebuilds the
 * mapping at the lifespan database's last backup version, then replays later interims into both
 * the lifespan and the mapping database, one lifespan transaction per interim. Interim files
 * already on disk are reused, and a failed interim download deletes its partial file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Exceptions;
using Lannoto.Store.Databases;
using Lannoto.Store.Databases.MetadataProvider.Internal.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;
using Lannoto.Store.Foundation.Contracts.ImageIndexCreator;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Foundation.Providers.Common.Helpers;

namespace Lannoto.Store.Foundation.Contracts
{
    /// <summary>
    /// Holds no fields; all state passed between these methods lives in the database files at paths
    /// produced by the path provider.
    /// </summary>
    public static class StoreExtensions
    {
        /// <summary>
        /// Expects the milestone's mapping file to already exist at the provider's path for that
        /// milestone. Returns the path where the merged file ends up, which changes when the merged
        /// version differs from the milestone's.
        /// </summary>
        private static string MergeFollowingInterimsIntoMapping(this IStore store,
            bool mergeInterimsSuppressCheckValidBoundaries, IRealmPathProvider localPathProvider,
            FileMetadata milestoneMetaData, CancellationToken cancellationToken, DateTime? mergeUptoVersion = null)
        {
            // Rejects any non-milestone metadata before a file is opened.
            if (milestoneMetaData.Category != FileCategory.EntityMilestone)
            {
                throw new ArgumentException($"Incorrect category {milestoneMetaData.Category}", nameof(milestoneMetaData));
            }

            string mappingPath = localPathProvider.GetFilePath(milestoneMetaData);
            var latestVersionPayload = (EntityTimestampPayload)milestoneMetaData.Payload;
            // When the requested version equals the milestone's own timestamp there is nothing to
            // merge, so the existing path is returned without opening the database. For example, a
            // milestone at 10:00 and mergeUptoVersion 10:00 return at once.
            if (mergeUptoVersion.HasValue && mergeUptoVersion.Value == latestVersionPayload.Timestamp)
            {
                return localPathProvider.GetFilePath(milestoneMetaData);
            }

            EntityTimestampPayload latestVersionPayloadToPersist;
            uint mergedVersionsCount = 0;

            using (var mdb = new MappingDatabase(mappingPath))
            {
                mdb.Open(FileMode.Open);
                Tracer.Info("Checking if there are interims to merge to the mapping DB");

                // The running version starts from the backup version stored inside the mapping
                // database, not from the payload timestamp. The first interim's PrevVersionUtc
                // must equal this stored value.
                var backupTime = mdb.GetBackupVersion();
                latestVersionPayloadToPersist = new EntityTimestampPayload(latestVersionPayload.Entity, backupTime);

                // The chain check below makes order matter: an interim that does not name the
                // running version as its predecessor stops the merge with an exception.
                foreach (FileMetadata fileMetaData in store.GetEntityInterimsFollowingMilestone(latestVersionPayload, mergeUptoVersion))
                {
                    var nextVersion = (EntityTimestampPayload)fileMetaData.Payload;
                    Tracer.Info("Merging interim: " + nextVersion);
                    string nextInterimPath = localPathProvider.GetFilePath(fileMetaData);

                    // A file left by an earlier run is used as is and not fetched again.
                    if (File.Exists(nextInterimPath))
                    {
                        Tracer.Info("Interim already downloaded: " + nextInterimPath);
                    }
                    else
                    {
                        var nextVersionSite = new FileSite { FileInfo = fileMetaData, TemporaryFileLocationPath = nextInterimPath };

                        Tracer.Info("Fetching interim to: " + nextInterimPath);
                        try
                        {
                            // FileMode.Create truncates any file at this path, and FileShare.None
                            // keeps other handles out while the download is written.
                            using (FileStream fs = new FileStream(nextInterimPath, FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                store.FetchFile(fs, nextVersionSite, cancellationToken);

                                fs.Close();
                            }
                        }
                        catch
                        {
                            // The partial file is removed so that a later run's File.Exists check
                            // does not treat it as a complete interim. The original exception,
                            // including cancellation, is then rethrown.
                            File.Delete(nextInterimPath);
                            throw;
                        }
                    }

                    using (var idb = new InterimDatabase(nextInterimPath))
                    {
                        idb.Open(FileMode.Open);

                        // Example: with a running version of 10:00, an interim whose
                        // PrevVersionUtc is 10:00 is merged; 09:30 or null throws. The throw
                        // leaves before SetBackupVersion and the rename, so the file keeps its
                        // name and its stored backup version.
                        if (latestVersionPayloadToPersist.Timestamp != idb.PrevVersionUtc)
                        {
                            Tracer.Fatal("ERROR: Previous version is " + latestVersionPayloadToPersist.Timestamp.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffK") +
                                         " while interim has previous version " + idb.PrevVersionUtc?.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffK"));
                            throw new StoreFoundationException("PrevInterimVersionMismatch");
                        }

                        // The flag is negated, so passing true for
                        // mergeInterimsSuppressCheckValidBoundaries turns the boundary check off.
                        mdb.MergeInterimDatabase(idb, !mergeInterimsSuppressCheckValidBoundaries);
                    }

                    // Advances the running version so that the next interim must name this
                    // interim's timestamp as its predecessor.
                    latestVersionPayloadToPersist.Timestamp = nextVersion.Timestamp;
                    mergedVersionsCount++;
                }

                Tracer.Info($"Merged {mergedVersionsCount} interims");
                // Stores the last merged timestamp, or the unchanged stored backup time when no
                // interim was merged, before the database is disposed.
                mdb.SetBackupVersion(latestVersionPayloadToPersist.Timestamp);
            }

            // The new name is built from the final timestamp. That timestamp comes from the
            // database's backup time, so it can differ from the payload timestamp even when
            // nothing was merged.
            var updatedVersionMetadata = new FileMetadata(FileCategory.EntityMilestone, latestVersionPayloadToPersist);
            string reNamePath = localPathProvider.GetFilePath(updatedVersionMetadata);
            // The comparison ignores case, so paths that differ only in letter case cause no move.
            if (!string.Equals(mappingPath, reNamePath, StringComparison.OrdinalIgnoreCase))
            {
                Tracer.Info("Renaming mapping file\r\n" +
                            $"\tFrom: {mappingPath}\r\n" +
                            $"\t  To: {reNamePath}");
                // An existing target is replaced, since File.Move throws if it exists.
                if (File.Exists(reNamePath))
                {
                    File.Delete(reNamePath);
                }
                File.Move(mappingPath, reNamePath);
            }

            return reNamePath;
        }

        /// <summary>
        /// Opens the mapping database at milestonePath and the entity's lifespan database. It
        /// records in the lifespan the mapping blocks that each following interim replaces, then
        /// merges that interim into the mapping. Returns true only when at least one interim was
        /// merged.
        /// </summary>
        private static bool MergeFollowingInterimsIntoLifespanAndMapping(this IStore store, CdpBackupType backupType,
            EntityIdentifier entity, string milestonePath, IRealmPathProvider localPathProvider, CancellationToken cancellationToken)
        {
            string ldbPath = localPathProvider.GetFilePath(new FileMetadata(FileCategory.MetadataProvider,
                new EntityPayload(entity)));

            using (var mdb = new MappingDatabase(milestonePath))
            using (var ldb = new LifespanDatabase(ldbPath))
            {
                mdb.Open(FileMode.Open);
                ldb.Open(FileMode.Open);

                Tracer.Info("Checking if there are interims to merge to the Lifespan DB");
                DateTime? lastBackupVersionUtc = ldb.LastBackupVersionUtc;
                if (lastBackupVersionUtc != null)
                {
                    // The two databases must agree on the version they describe; a mismatch throws
                    // before anything is changed.
                    if (lastBackupVersionUtc.Value != mdb.GetBackupVersion())
                    {
                        throw new InvalidOperationException($"Lifespan date {lastBackupVersionUtc.Value} does not match mapping date {mdb.GetBackupVersion()}");
                    }

                    Tracer.Info("LastBackupVersionUtc: " + lastBackupVersionUtc.Value.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK"));
                    var sortedInterims = store.GetSortedInterimsForVersion(entity, lastBackupVersionUtc.Value);
                    DateTime version = lastBackupVersionUtc.Value;

                    uint mergedVersionsCount = 0;
                    long mergedBlocksCount = 0;

                    foreach (var interimMetaPayload in sortedInterims)
                    {
                        // Each interim gets its own lifespan transaction, committed only after
                        // LastBackupVersionUtc is updated. This keeps the recorded version in step
                        // with the blocks written for it.
                        ldb.BeginTransaction();

                        Tracer.Info($"Merging interim: {interimMetaPayload}");

                        string interimPath = localPathProvider.GetFilePath(new FileMetadata(FileCategory.InterimMetadataProvider, interimMetaPayload));

                        if (File.Exists(interimPath))
                        {
                            Tracer.Info("Interim already downloaded: " + interimPath);
                        }
                        else
                        {
                            Tracer.Info("Fetching interim to: " + interimPath);
                            // Unlike the mapping path, this site sets no
                            // TemporaryFileLocationPath.
                            var site = new FileSite { FileInfo = new FileMetadata(FileCategory.InterimMetadataProvider, interimMetaPayload) };

                            try
                            {
                                using (FileStream fs = new FileStream(interimPath, FileMode.Create, FileAccess.Write, FileShare.None))
                                {
                                    store.FetchFile(fs, site, cancellationToken);
                                    fs.Close();
                                }
                            }
                            catch
                            {
                                File.Delete(interimPath);
                                throw;
                            }
                        }

                        using (var idb = new InterimDatabase(interimPath))
                        {
                            idb.Open(FileMode.Open);

                            if (version != idb.PrevVersionUtc)
                            {
                                Tracer.Info("ERROR: Previous version is " + version.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffK") +
                                            " while interim has previous version " + idb.PrevVersionUtc?.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffK"));
                                throw new StoreFoundationException("PrevInterimVersionMismatch");
                            }

                            // Source files are handled largest first; the full list is also passed
                            // to BlockInLocationExists so a block can be found in any of the
                            // interim's files.
                            List<SourceFile> idbSourceFiles = idb.GetSourceFiles().OrderByDescending(sourceFile => sourceFile.Size).ToList();
                            foreach (SourceFile sourceFile in idbSourceFiles)
                            {
                                foreach (var blockGroup in idb.ReadAllInContiguousGroups(sourceFile.Id, 150))
                                {
                                    // Non-blank blocks that the interim writes in this range are
                                    // removed from the lifespan first.
                                    ldb.DeleteBlocks(blockGroup.Blocks.Where(x => !x.IsBlank));

                                    // The mapping is read here, before MergeInterimDatabase runs,
                                    // so it still shows the blocks in use at the previous version.
                                    // Non-blank ones that appear nowhere in the interim are the
                                    // replaced blocks. They go into the lifespan stamped with the
                                    // mapping's current backup time.
                                    foreach (var mblock in mdb.GetBlocksInInterval(sourceFile.Id, blockGroup.StartOffset, blockGroup.EndOffset))
                                    {
                                        if (!mblock.IsBlank && !idb.BlockInLocationExists(mblock, idbSourceFiles))
                                        {
                                            mblock.LastUsed = mdb.GetBackupVersion().Ticks;
                                            ldb.InsertBlock(mblock);
                                            mergedBlocksCount++;
                                        }
                                    }
                                }
                            }

                            // Boundary checks are always on here. Setting the mapping's backup
                            // version to the interim's own value makes the next interim's replaced
                            // blocks carry this version as LastUsed.
                            mdb.MergeInterimDatabase(idb, true);
                            mdb.SetBackupVersion(idb.GetBackupVersion());
                        }

                        version = interimMetaPayload.Timestamp;
                        mergedVersionsCount++;

                        ldb.LastBackupVersionUtc = interimMetaPayload.Timestamp;
                        ldb.CommitTransaction(true);
                    }

                    Tracer.Info($"Merged {mergedVersionsCount} interims, and {mergedBlocksCount} blocks");
                    // Example: two interims merged returns true; an empty interim list returns
                    // false.
                    return mergedVersionsCount != 0;
                }
                else if (backupType == CdpBackupType.Milestone)
                {
                    Tracer.Info("LastBackupVersionUtc is not set, ignoring as this is a milestone");
                }
                else
                {
                    throw new NotSupportedException("Lifespan DB does not have backup time and this is an interim");
                }

                return false;
            }
        }

        /// <summary>
        /// When a file already exists at the mapping path for the exact requested version, it is
        /// returned without checking or merging. Otherwise the returned path is wherever the fetch
        /// and merge leave the file, which may differ from the path checked here.
        /// </summary>
        public static string FetchMappingDatabaseIfNotFound(this IStore store, bool mergeInterimsSuppressCheckValidBoundaries,
            IRealmPathProvider localPathProvider, EntityIdentifier entity, DateTime version, CancellationToken cancellationToken)
        {
            string mappingPath = localPathProvider.GetMappingDbPath(entity, version);
            if (!File.Exists(mappingPath))
            {
                mappingPath = FetchMappingDatabase(store, mergeInterimsSuppressCheckValidBoundaries, localPathProvider, entity, version, cancellationToken);
            }
            else
            {
                Tracer.Info("Mapping path already exists " + mappingPath + ", will not download again", store);
            }

            return mappingPath;
        }

        /// <summary>
        /// Uses the supplied milestone when given, otherwise looks up the latest one at or before
        /// version. It overwrites any file at the milestone's mapping path, then merges interims up
        /// to version.
        /// </summary>
        public static string FetchMappingDatabase(this IStore store, bool mergeInterimsSuppressCheckValidBoundaries,
            IRealmPathProvider localPathProvider, EntityIdentifier entity, DateTime version,
            CancellationToken cancellationToken, FileMetadata latestMilestoneBeforeVersion = null)
        {
            if (latestMilestoneBeforeVersion == null)
            {
                latestMilestoneBeforeVersion = store.GetLatestMilestone(entity, version);
            }

            if (latestMilestoneBeforeVersion == null)
            {
                throw new StoreFileNotFoundException("Could not file the latest milestone for version " + version.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK"));
            }

            var latestMilestonePayload = (EntityTimestampPayload)latestMilestoneBeforeVersion.Payload;
            Tracer.Info("Previous milestone: " + latestMilestoneBeforeVersion);

            string mappingPath = localPathProvider.GetMappingDbPath(entity, latestMilestonePayload.Timestamp);
            Tracer.Info("Mapping Path: " + mappingPath);
            var milestoneSite = new FileSite { FileInfo = latestMilestoneBeforeVersion, TemporaryFileLocationPath = mappingPath };
            // The target folder may not exist yet on a first fetch.
            Directory.CreateDirectory(Path.GetDirectoryName(mappingPath));
            using (FileStream fs = new FileStream(mappingPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                store.FetchFile(fs, milestoneSite, cancellationToken);

                fs.Close();
            }
            // The requested version becomes the upper bound for the interims merged into the
            // milestone.
            return MergeFollowingInterimsIntoMapping(store, mergeInterimsSuppressCheckValidBoundaries, localPathProvider, milestoneSite.FileInfo, cancellationToken, version);
        }

        /// <summary>
        /// A milestone is used directly and skips the lookup; any other category only supplies the
        /// entity and timestamp used to find one. The payload must be an EntityTimestampPayload or
        /// the cast throws.
        /// </summary>
        public static string FetchMappingDatabase(this IStore store, bool mergeInterimsSuppressCheckValidBoundaries,
            IRealmPathProvider localPathProvider, FileMetadata versionMetadata, CancellationToken cancellationToken)
        {
            FileMetadata latestMilestone = versionMetadata.Category == FileCategory.EntityMilestone ? versionMetadata : null;
            var latestVersionPayload = (EntityTimestampPayload)versionMetadata.Payload;

            return store.FetchMappingDatabase(mergeInterimsSuppressCheckValidBoundaries, localPathProvider, latestVersionPayload.Entity, latestVersionPayload.Timestamp, cancellationToken, latestMilestone);
        }

        /// <summary>
        /// previousBackupVersion is only traced. The lifespan's own last backup version decides
        /// which interims are replayed. Returns whether any interim was merged, not a path.
        /// </summary>
        public static bool RebuildLifespan(this IStore store, IRealmPathProvider localPathProvider, EntityIdentifier entity,
            CdpBackupType cdpBackupType, DateTime previousBackupVersion, CancellationToken cancellationToken)
        {
            Tracer.Info(string.Format("RebuildLifespan previous backup version : {0}", previousBackupVersion));
            string ldbPath = localPathProvider.GetFilePath(new FileMetadata(FileCategory.MetadataProvider, new EntityPayload(entity)));

            DateTime? lastBackupVersionUtc;
            // The lifespan is opened only to read its version and is closed again before the merge
            // reopens it.
            using (var ldb = new LifespanDatabase(ldbPath))
            {
                ldb.Open(FileMode.Open);

                Tracer.Info($"Checking for versions after the latest uploaded version {ldb.LastBackupVersionUtc}");
                lastBackupVersionUtc = ldb.LastBackupVersionUtc;
            }

            if (lastBackupVersionUtc == null)
            {
                throw new InvalidOperationException("Lifespan does not have a last backup version");
            }

            // The list is materialized so that Any and Last do not run the query again.
            var sortedInterims = store.GetSortedInterimsForVersion(entity, lastBackupVersionUtc.Value).ToList();

            if (!sortedInterims.Any())
            {
                Tracer.Debug("Previous backup has no interims");
                return false;
            }

            // Passing true suppresses the boundary checks while the mapping is rebuilt at the
            // lifespan's version; the later merge into lifespan and mapping checks them anyway.
            string mappingPath = store.FetchMappingDatabase(true, localPathProvider, entity, lastBackupVersionUtc.Value, cancellationToken);
            var changed = store.MergeFollowingInterimsIntoLifespanAndMapping(cdpBackupType, entity, mappingPath, localPathProvider, cancellationToken);

            // The last interim's payload names the milestone the mapping now represents.
            var updatedMilestone = new FileMetadata(FileCategory.EntityMilestone, sortedInterims.Last());
            string reNamePath = localPathProvider.GetFilePath(updatedMilestone);
            // Unlike the mapping-only merge, an existing target file is kept. In that case the
            // move is skipped and the merged mapping stays at its old path.
            if (!string.Equals(mappingPath, reNamePath, StringComparison.OrdinalIgnoreCase) && !File.Exists(reNamePath))
            {
                Tracer.Info("Renaming mapping file\r\n" +
                            $"\tFrom: {mappingPath}\r\n" +
                            $"\t  To: {reNamePath}");
                File.Move(mappingPath, reNamePath);
            }

            return changed;
        }
    }
}
