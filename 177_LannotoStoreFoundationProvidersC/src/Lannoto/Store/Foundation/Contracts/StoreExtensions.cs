/*
 * Builds local copies of an entity's mapping database and keeps its lifespan database in step by
 * fetching interim files from an IStore and merging them in order. FetchMappingDatabase fetches
 * the milestone that store.GetLatestMilestone gives for a version, then
 * MergeFollowingInterimsIntoMapping applies the interims that follow it and renames the file after
 * the newest timestamp merged. MergeFollowingInterimsIntoLifespanAndMapping walks the same interim
 * chain. Before merging each interim into the mapping, it records in the lifespan the blocks of
 * modified or deleted source files. RebuildLifespan ties these together: it reads the lifespan's
 * last backup version, fetches the mapping for it, merges the later interims and renames the
 * result. Each merge requires an interim's previous version to equal the version reached so far,
 * so interims must come in chain order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.ThinDB;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Databases;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;
using Lannoto.Store.Foundation.Providers.Common;
using JetBrains.Annotations;
using static MoreLinq.Extensions.PipeExtension;

namespace Lannoto.Store.Foundation.Contracts
{
    /// <summary>
    /// Contains extension methods to the <see cref="IStore"/> interface.
    ///
    /// Any method in this class would have been good candidates for the <see cref="IStore"/> interface had it not been for
    /// the aversion to having logic inside a C# interface, which is why it is put
    /// here as an extension instead as much as it was logically belonging in the <see cref="IStore"/> interface
    /// itself.
    /// </summary>
    public static class StoreExtensions
    {
        /// <summary>
        /// Brings a downloaded milestone mapping database up to date by merging the interims that
        /// follow it, in the order the store lists them, up to mergeUptoVersion when given. It
        /// returns the path of the resulting file, which is renamed to carry the timestamp of the
        /// last merged interim.
        /// </summary>
        private static string MergeFollowingInterimsIntoMapping(
            this IStore store,
            bool mergeInterimsSuppressCheckValidBoundaries,
            IRealmPathProvider localPathProvider,
            FileMetadata milestoneMetaData,
            CancellationToken cancellationToken,
            DateTime? mergeUptoVersion = null)
        {
            // The payload cast below and the milestone path built at the end both assume a
            // milestone, so any other category is rejected before the file is touched.
            if (milestoneMetaData.Category != FileCategory.Milestone)
            {
                throw new ArgumentException($"Incorrect category {milestoneMetaData.Category}", nameof(milestoneMetaData));
            }

            var milestonePath = localPathProvider.GetFilePath(milestoneMetaData);
            var latestTimestampPayload = (EntityTimestampPayload) milestoneMetaData.Payload;
            // When the milestone already is the requested version there is nothing to merge, and
            // the file is returned unopened under its own path. A null mergeUptoVersion never
            // takes this shortcut.
            if (mergeUptoVersion != null && mergeUptoVersion == latestTimestampPayload.Timestamp)
            {
                return localPathProvider.GetFilePath(milestoneMetaData);
            }

            EntityTimestampPayload newestTimestampPayload;
            uint interimsMerged = 0;

            using (var mappingDb = new MappingDatabase(milestonePath))
            {
                mappingDb.Open(FileMode.Open);
                Tracer.Info("Checking if there are interims to merge to the mapping DB", typeof(StoreExtensions));
                // The running version starts from the backup version recorded inside the mapping
                // file rather than from the milestone payload's timestamp. Each interim's previous
                // version is checked against it.
                DateTime backupVersionAfterMerge = mappingDb.GetBackupVersion();
                newestTimestampPayload = new EntityTimestampPayload(latestTimestampPayload.Entity, backupVersionAfterMerge);
                // Interims are taken in the order the store returns them. A gap or a wrong order
                // makes the previous-version check below throw, which stops the merge.
                foreach (FileMetadata minfo in store
                    .GetEntityInterimsFollowingMilestone(latestTimestampPayload, mergeUptoVersion))
                {
                    var minfoPayload = (EntityTimestampPayload) minfo.Payload;
                    Tracer.Info("Merging interim: " + minfoPayload, typeof(StoreExtensions));

                    // Interims are cached at the path the provider gives for their metadata. The
                    // lifespan merge builds the same path, so either merge can reuse a file the
                    // other downloaded.
                    string tempInterimPath = localPathProvider.GetFilePath(minfo);
                    // A file that is already there is reused as it is. A partial file from a fetch
                    // that fails is deleted so that it is not reused here.
                    if (File.Exists(tempInterimPath))
                    {
                        Tracer.Info("Interim already downloaded: " + tempInterimPath, typeof(StoreExtensions));
                    }
                    else
                    {
                        var interimFileDataForReceive = new FileSite
                        {
                            FileInfo = minfo,
                            TemporaryFileLocationPath = tempInterimPath
                        };


                        Tracer.Info("Fetching interim to: " + tempInterimPath, typeof(StoreExtensions));
                        try
                        {
                            // FileMode.Create truncates any leftover file, and FileShare.None
                            // keeps other openers out until the fetch ends.
                            using (FileStream fsDestination =
                                new FileStream(tempInterimPath, FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                store.FetchFile(fsDestination, interimFileDataForReceive, cancellationToken);
                                fsDestination.Close();
                            }
                        }
                        catch
                        {
                            File.Delete(tempInterimPath);
                            throw;
                        }
                    }

                    using (var interimDb = new InterimDatabase(tempInterimPath))
                    {
                        interimDb.Open(FileMode.Open);

                        // Example: a mapping at version T0 only accepts an interim whose
                        // PrevVersionUtc is T0. After that interim, the next one must have
                        // PrevVersionUtc equal to the first interim's payload timestamp.
                        if (!Equals(newestTimestampPayload.Timestamp, interimDb.PrevVersionUtc))
                        {
                            Tracer.Fatal($"ERROR: Previous version is {newestTimestampPayload.Timestamp:yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffK}" +
                                         $" while interim has previous version {interimDb.PrevVersionUtc:yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffK}",
                                       typeof(StoreExtensions));
                            throw new StoreFoundationException("PrevInterimVersionMismatch");
                        }

                        // The flag is inverted here, so boundary checking is on unless the caller
                        // asks to suppress it.
                        mappingDb.MergeInterimDatabase(interimDb, !mergeInterimsSuppressCheckValidBoundaries);
                    }

                    // The running version moves to the interim's payload timestamp. Both the next
                    // previous-version check and the final file name use it.
                    newestTimestampPayload.Timestamp = minfoPayload.Timestamp;
                    interimsMerged++;
                }

                Tracer.Info($"Merged {interimsMerged} interims", typeof(StoreExtensions));
                // This is written even when no interim was merged, in which case it stores the
                // same version that was read at the start.
                mappingDb.SetBackupVersion(newestTimestampPayload.Timestamp);
            }

            // rename with the new version in the filename
            FileMetadata updatedMilestone = new FileMetadata(FileCategory.Milestone, newestTimestampPayload);
            // When nothing was merged, the new name is built from the backup version read from the
            // file. If that equals the original timestamp, the paths match and the file stays
            // where it is.
            string newMilestonePath = localPathProvider.GetFilePath(updatedMilestone);
            // The compare ignores case to match file systems that ignore case. A target that
            // already exists is replaced by the merged file.
            if (!string.Equals(milestonePath, newMilestonePath, StringComparison.OrdinalIgnoreCase))
            {
                Tracer.Info($"Renaming mapping file\r\n" +
                            $"\tFrom: {milestonePath}\r\n" +
                            $"\t  To: {newMilestonePath}",
                            typeof(StoreExtensions));
                if (File.Exists(newMilestonePath))
                {
                    File.Delete(newMilestonePath);
                }
                File.Move(milestonePath, newMilestonePath);
            }

            // After a rename, the returned path is the only location of the merged file, since the
            // original name has been moved away.
            return newMilestonePath;
        }

        /// <summary>
        /// The main job of the <see cref="MergeFollowingInterimsIntoLifespanAndMapping"/> method is to apply a series of
        /// interims to update a subsequent version of a milestone lifespan. It does it by first asking the <see cref="IStore"/>
        /// for a list of prioritized interims in the order they should be applied. Then for each applied interim, it does this:
        ///
        /// 1: Get the block infos of all FileBlocks of the interim source
        ///    file (those either not owned or modified by the source being processed).
        ///    The block infos contain both the hash and the offset into the source,
        ///
        /// 2: Query the mapping database milestone for all the blocks with hashes that
        ///    that correspond to the recent set of block infos
        ///
        /// 3: Update the current lifespan with the hashes as found from the recent milestone
        ///    offset position.
        /// </summary>
        [UsedImplicitly]
        public static bool MergeFollowingInterimsIntoLifespanAndMapping(
            this IStore store,
            EntityIdentifier entity,
            string milestonePath,
            IRealmPathProvider localPathProvider,
            CancellationToken cancellationToken,
            DateTime? mergeUntil = null)
        {
            // The lifespan path is built from the entity alone, so the same lifespan file is
            // updated whatever version is being merged.
            string lifeSpanPath =
                localPathProvider.GetFilePath(new FileMetadata(FileCategory.LifespanDB, new EntityPayload (entity)));

            using (var mappingDb = new MappingDatabase(milestonePath))
            using (var lifespanDatabase = new LifespanDatabase(lifeSpanPath))
            {
                mappingDb.Open(FileMode.Open);
                lifespanDatabase.Open(FileMode.Open);

                Tracer.Info("Checking if there are interims to merge to the Lifespan DB", typeof(StoreExtensions));

                DateTime? lifespanBackupVersion = lifespanDatabase.LastBackupVersionUtc;
                if (!lifespanBackupVersion.HasValue)
                {
                    throw new NotSupportedException("Lifespan DB does not have backup time");
                }

                // The lifespan and mapping must stand at the same backup version, because each
                // interim is applied to both and the chain check below starts from the lifespan's
                // version.
                if (lifespanBackupVersion.Value != mappingDb.GetBackupVersion())
                {
                    throw new InvalidOperationException(
                        $"Lifespan date {lifespanBackupVersion.Value} does not match mapping date {mappingDb.GetBackupVersion()}");
                }

                Tracer.Info("LastBackupVersionUtc: " + lifespanBackupVersion.Value.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK"), typeof(StoreExtensions));

                // These are the interims after the lifespan's version, bounded by mergeUntil when
                // given, in the order the store sorts them.
                IEnumerable<EntityTimestampPayload> interimsFollowing =
                    store.GetSortedInterimsForVersion(entity, lifespanBackupVersion.Value, mergeUntil);

                DateTime prevVersion = lifespanBackupVersion.Value;
                uint interimsMerged = 0;
                foreach (EntityTimestampPayload minfoPayload in interimsFollowing)
                {
                    // Each interim's lifespan changes go into their own transaction. It is
                    // committed at the end of the iteration together with the new
                    // LastBackupVersionUtc, so an exception before that point leaves this
                    // interim's changes uncommitted.
                    lifespanDatabase.BeginTransaction();


                    Tracer.Info($"Merging interim: {minfoPayload}", typeof(StoreExtensions));

                    string tempInterimPath =
                        localPathProvider.GetFilePath(new FileMetadata(FileCategory.Interim, minfoPayload));

                    if (File.Exists(tempInterimPath))
                    {
                        Tracer.Info("Interim already downloaded: " + tempInterimPath, typeof(StoreExtensions));
                    }
                    else
                    {
                        var interimFileDataForReceive = new FileSite
                        {
                            FileInfo = new FileMetadata(FileCategory.Interim, minfoPayload)
                        };


                        Tracer.Info("Fetching interim to: " + tempInterimPath, typeof(StoreExtensions));
                        try
                        {
                            using (FileStream fsDestination =
                                new FileStream(tempInterimPath, FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                store.FetchFile(fsDestination, interimFileDataForReceive, cancellationToken);
                                fsDestination.Close();
                            }
                        }
                        catch
                        {
                            File.Delete(tempInterimPath);
                            throw;
                        }
                    }

                    using (var interimDatabase = new InterimDatabase(tempInterimPath))
                    {
                        interimDatabase.Open(FileMode.Open);

                        // The chain rule is the same as in the mapping merge: prevVersion starts
                        // at the lifespan's backup version and moves to each interim's timestamp.
                        if (!Equals(prevVersion, interimDatabase.PrevVersionUtc))
                        {
                            Tracer.Info($"ERROR: Previous version is {prevVersion:yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffK}" +
                                        $" while interim has previous version {interimDatabase.PrevVersionUtc:yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffK}",
                                typeof(StoreExtensions));
                            throw new StoreFoundationException("PrevInterimVersionMismatch");
                        }

                        List<SourceFile> interimSourceFiles = interimDatabase.GetSourceFiles().OrderByDescending(sourceFile => sourceFile.Size).ToList(); // Order by size descending to allocate largest block first
                        List<SourceFile> mappingSourceFiles = mappingDb.GetSourceFiles().ToList();

                        // Source files are matched by name, ignoring case. A name in both lists is
                        // treated as modified, one only in the mapping as deleted, and one only in
                        // the interim as new. Example: interim {A, B} and mapping {a, C} give
                        // common {A}, deleted {C} and new {B}.
                        HashSet<string> commonSourceFileNames = interimSourceFiles.Select(f => f.Filename)
                            .Intersect(mappingSourceFiles.Select(f => f.Filename), StringComparer.OrdinalIgnoreCase)
                            .ToHashSet(StringComparer.OrdinalIgnoreCase);
                        Tracer.Info(
                            $"Common source files between backup {interimDatabase.GetBackupVersion():yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffK} (current) and {prevVersion:yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffK} (previous)",
                            commonSourceFileNames, typeof(StoreExtensions));
                        foreach (SourceFile interimSourceFile in interimSourceFiles.Where(f => commonSourceFileNames.Contains(f.Filename)))
                        {
                            Tracer.Info("Processing modified source file", interimSourceFile, typeof(StoreExtensions));
                            // Single throws if the mapping holds zero files, or more than one,
                            // with this name under a case-insensitive compare. The intersection
                            // above guarantees at least one.
                            SourceFile mappingSourceFile = mappingSourceFiles.Single(f =>
                                string.Equals(f.Filename, interimSourceFile.Filename, StringComparison.OrdinalIgnoreCase));

                            // Splits this file's interim blocks into contiguous ranges, each with
                            // a start and end offset, which are then looked up in the mapping.
                            foreach (InterimDatabase.BlockGroup blockGroup in interimDatabase.ReadAllInContiguousGroups(interimSourceFile.Id, 150))
                            {
                                // For each range, the mapping's current blocks at those offsets
                                // are read before the merge below overwrites them. Blank blocks
                                // are dropped, and each kept block's LastUsed is set to the
                                // mapping's present backup version in ticks. Pipe applies that
                                // assignment lazily, as the insert call enumerates the sequence.
                                IEnumerable<BlockInfo> interimBlocks = mappingDb
                                    .GetBlocksInInterval(mappingSourceFile.Id, blockGroup.StartOffset, blockGroup.EndOffset)
                                    .Where(b => !b.IsBlank)
                                    .Pipe(b => b.LastUsed = mappingDb.GetBackupVersion().Ticks);

                                lifespanDatabase.InsertBlocksOrUpdateLastUsed(interimBlocks);
                            }
                        }

                        // Blocks in the mapping source files not in the interim are removed
                        foreach (SourceFile interimSourceFile in mappingSourceFiles
                            .Where(f => !commonSourceFileNames.Contains(f.Filename)))
                        {
                            Tracer.Info("Processing deleted source file", interimSourceFile, typeof(StoreExtensions));
                            // Every non-blank block of a source file missing from the interim is
                            // recorded in the lifespan, with LastUsed set to the mapping's backup
                            // version before this interim.
                            IEnumerable<BlockInfo> deletedBlocks = mappingDb
                                .ReadAll(interimSourceFile.Id)
                                .Where(b => !b.IsBlank)
                                .Pipe(b => b.LastUsed = mappingDb.GetBackupVersion().Ticks);
                            lifespanDatabase.InsertBlocksOrUpdateLastUsed(deletedBlocks);
                        }

                        Tracer.Info("New source files", interimSourceFiles.Where(f => !commonSourceFileNames.Contains(f.Filename)), typeof(StoreExtensions));
                        // The lifespan is filled first because the merge changes the mapping,
                        // after which the blocks read above would no longer be its prior state.
                        // Boundary checking is always on here.
                        mappingDb.MergeInterimDatabase(interimDatabase, true);
                        // This keeps the mapping's stored version moving with each interim. The
                        // LastUsed stamps written for the next interim read this value.
                        mappingDb.SetBackupVersion(interimDatabase.GetBackupVersion());
                    }

                    // The next interim must list this timestamp as its previous version.
                    prevVersion = minfoPayload.Timestamp;
                    interimsMerged++;
                    // Note that lifespanDatabase.LastBackupVersionUtc is needed in the next iteration
                    lifespanDatabase.LastBackupVersionUtc = minfoPayload.Timestamp;
                    lifespanDatabase.CommitTransaction();
                }

                // The result is true when at least one interim was merged. When the list is empty,
                // the loop makes no change to either database.
                bool didMerge = interimsMerged != 0;
                if (interimsMerged != 0)
                {
                    // FastDeleteBlocks is called with the updated mapping only after at least one
                    // merge.
                    lifespanDatabase.FastDeleteBlocks(mappingDb, true);
                }

                Tracer.Info($"Merged {interimsMerged} interims", typeof(StoreExtensions));
                return didMerge;
            }
        }

        /// <summary>
        /// Returns the local mapping path for the entity and version, fetching and merging only
        /// when no file exists there. An existing file is returned as it is, with no check of its
        /// content or its backup version.
        /// </summary>
        public static string FetchMappingDatabaseIfNotFound(
            this IStore store,
            bool mergeInterimsSuppressCheckValidBoundaries,
            IRealmPathProvider localPathProvider,
            EntityIdentifier entity,
            DateTime version,
            CancellationToken cancellationToken)
        {

            string mappingPath = localPathProvider.GetMappingDbPath(entity, version);
            if (!File.Exists(mappingPath))
            {
                mappingPath = store.FetchMappingDatabase(mergeInterimsSuppressCheckValidBoundaries, localPathProvider, entity, version, cancellationToken);
            }
            else
            {
                Tracer.Info("Mapping path already exists " + mappingPath + ", will not download again", store);
            }

            return mappingPath;
        }

        /// <summary>
        /// Fetches a mapping database for the specified entity at the specified version. The local mapping database PATH will be returned.
        /// This  version assumes that no milestone or interim version information is available.
        /// </summary>
        public static string FetchMappingDatabase(
            this IStore store,
            bool mergeInterimsSuppressCheckValidBoundaries,
            IRealmPathProvider localPathProvider,
            EntityIdentifier entity,
            DateTime version,
            CancellationToken cancellationToken,
            FileMetadata latestMilestoneBeforeVersion = null)
        {
            // A milestone passed in by the caller skips the store lookup. A null result from the
            // lookup ends in StoreFileNotFoundException.
            if (latestMilestoneBeforeVersion is null)
            {
                latestMilestoneBeforeVersion = store.GetLatestMilestone(entity, version);
            }

            if (latestMilestoneBeforeVersion == null)
            {
                throw new StoreFileNotFoundException("Could not file the latest milestone for version " + version.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK"));
            }

            var latestTimestampPayload = (EntityTimestampPayload) latestMilestoneBeforeVersion.Payload;

            Tracer.Info("Previous milestone: " + latestMilestoneBeforeVersion, typeof(StoreExtensions));
            // The milestone is written to the mapping path for its own timestamp, not for the
            // requested version. The merge below renames it once interims are applied.
            string newMilestonePath = localPathProvider.GetMappingDbPath(entity, latestTimestampPayload.Timestamp);
            Tracer.Info("Mapping Path: " + newMilestonePath, typeof(StoreExtensions));

            var fileInfoForReceive = new FileSite
            {
                FileInfo = latestMilestoneBeforeVersion,
                TemporaryFileLocationPath = newMilestonePath
            };

            // The target folder is created first, because FileStream with FileMode.Create does not
            // create missing directories.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(newMilestonePath));
            // Any existing file at this path is truncated and then overwritten by the fetch.
            using (var fsDestination =
                new FileStream(newMilestonePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                store.FetchFile(fsDestination, fileInfoForReceive, cancellationToken);
                fsDestination.Close();
            }

            // The returned path names the last interim merged, or the milestone itself when it
            // already is the requested version.
            string path = MergeFollowingInterimsIntoMapping(
                                store,
                                mergeInterimsSuppressCheckValidBoundaries,
                                localPathProvider,
                                fileInfoForReceive.FileInfo,
                                cancellationToken,
                                version);
            return path;
        }

        /// <summary>
        /// Accepts metadata for either a milestone or another category. A milestone is passed on so
        /// the store lookup is skipped; for any other category, only its entity and timestamp are
        /// used to find the milestone.
        /// </summary>
        public static string FetchMappingDatabase(
            this IStore store,
            bool mergeInterimsSuppressCheckValidBoundaries,
            IRealmPathProvider localPathProvider,
            FileMetadata versionMetadata,
            CancellationToken cancellationToken)
        {
            FileMetadata milestoneIfKnown = versionMetadata.Category == FileCategory.Milestone ? versionMetadata : null;
            // Every metadata passed here must carry an EntityTimestampPayload, or this cast
            // throws.
            var versionTimestamp = (EntityTimestampPayload) versionMetadata.Payload;
            return store.FetchMappingDatabase(mergeInterimsSuppressCheckValidBoundaries, localPathProvider,
                versionTimestamp.Entity, versionTimestamp.Timestamp, cancellationToken, milestoneIfKnown);
        }

        /// <summary>
        /// Used to 'rebuild' the lifespan independent on a successful upload. Will download the latest interims from the previous backup and merge them,
        /// then rename the mapping file after the last of those interims that were merged.
        /// This is also just another use of the merge interims logic to the mapping and lifespan, which will return wether it was
        /// done.
        /// </summary>
        /// <returns>True if any interims were successfully processed for this lifespan</returns>
        public static bool RebuildLifespan(
            this IStore store, IRealmPathProvider localPathProvider,
            EntityIdentifier entity,
            DateTime previousBackupVersion,
            CancellationToken cancellationToken)
        {
            Tracer.Info($"RebuildLifespan previous backup version : {previousBackupVersion}",
                typeof(StoreExtensions));

            DateTime? lastUploadedVersion;
            // Only the last backup version is read here. The lifespan is closed again before the
            // merge below reopens it.
            using (var l = new LifespanDatabase(
                localPathProvider.GetFilePath(new FileMetadata(FileCategory.LifespanDB, new EntityPayload(entity)))))
            {
                l.Open(FileMode.Open);
                Tracer.Info($"Checking for versions after the latest uploaded version {l.LastBackupVersionUtc}",
                    typeof(StoreExtensions));
                lastUploadedVersion = l.LastBackupVersionUtc;
            }

            if (!lastUploadedVersion.HasValue)
            {
                throw new InvalidOperationException("Lifespan does not have a last backup version");
            }

            // No upper bound is passed, so every interim after the last uploaded version is
            // considered.
            List<EntityTimestampPayload> sortedInterims =
                store.GetSortedInterimsForVersion(entity, lastUploadedVersion.Value).ToList();
            // Returning here, before any download, means no mapping file is fetched when nothing
            // follows.
            if (!sortedInterims.Any())
            {
                Tracer.Debug("Previous backup has no interims", typeof(StoreExtensions));
                return false;
            }

            // Fetches the mapping as of the lifespan's last uploaded version, which is the state
            // MergeFollowingInterimsIntoLifespanAndMapping checks for before merging further.
            // Boundary checks are suppressed for this mapping-only merge.
            string mappingDbPath = store.FetchMappingDatabase(true,
                localPathProvider, entity, lastUploadedVersion.Value,
                cancellationToken);

            // This second merge carries both databases past lastUploadedVersion through the later
            // interims, with no upper bound.
            bool ret = store.MergeFollowingInterimsIntoLifespanAndMapping(entity, mappingDbPath, localPathProvider,
                cancellationToken);

            // The target name is built from the last entry of the interim list that was read
            // before the merge.
            var newMilestonePayload = new FileMetadata(FileCategory.Milestone, sortedInterims.Last());
            string newMilestonePath = localPathProvider.GetFilePath(newMilestonePayload);
            // The rename is skipped when the path already has that name or when a file of that
            // name exists. Unlike the mapping-only merge, an existing target is not replaced, and
            // mappingDbPath then keeps its old name.
            if (!string.Equals(mappingDbPath, newMilestonePath, StringComparison.OrdinalIgnoreCase) && !File.Exists(newMilestonePath))
            {
                Tracer.Info($"Renaming mapping file\r\n" +
                            $"\tFrom: {mappingDbPath}\r\n" +
                            $"\t  To: {newMilestonePath}",
                typeof(StoreExtensions));
                File.Move(mappingDbPath, newMilestonePath);
            }

            // The result reflects the merge call alone, not whether the rename took place.
            return ret;
        }
    }
}
