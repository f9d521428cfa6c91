/*
 * Rebuilds an entity's lifespan database from scratch by walking its successful milestones from
 * oldest to newest. For each milestone after the first, the store merges the interims that follow
 * the previous milestone into the previous mapping and the lifespan. The current milestone's
 * mapping is then downloaded, and blocks that the previous mapping held but the current one lacks
 * are written into the lifespan. The lifespan's last backup version is stamped with each
 * milestone's timestamp. When at least two milestones were processed, blocks present in the last
 * milestone are removed from the lifespan and the database is vacuumed. The path fields are set
 * only in Build, so the private methods depend on Build having run.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Lannoto.Common.Core;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Encryption;
using Lannoto.Common.ThinDB;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Data.Enums;
using Lannoto.Store.Databases;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;

namespace Lannoto.Store.Foundation.Providers.Common.LifespanRecovery
{
    public sealed class LifespanBuilder
    {
        /// <summary>
        /// Provides FetchFile for milestone downloads and merges interims into the previous mapping
        /// and the lifespan.
        /// </summary>
        private readonly IStore store;
        /// <summary>
        /// Only its UserAbortCancellation is read; it is passed to both store calls and to the
        /// block comparison so a long rebuild can be aborted.
        /// </summary>
        private readonly SessionContext sessionContext;
        /// <summary>
        /// Set from Build's argument and read by the other instance methods to turn file metadata
        /// into local paths, so those methods only work once Build has set it.
        /// </summary>
        private IRealmPathProvider localRealmPathProvider;
        private string lifespanLocalPath;

        public LifespanBuilder(IStore store, SessionContext sessionContext)
        {
            this.store = store;
            this.sessionContext = sessionContext;
        }

        /// <summary>
        /// Rebuilds the lifespan for entity from the milestones that backupHistoryProvider reports
        /// as successful; with no such milestone the lifespan stays as the new database that
        /// InitLifespanDb creates.
        /// </summary>
        public void Build(IBackupHistoryProvider backupHistoryProvider, IRealmPathProvider realmPathProvider, EntityIdentifier entity)
        {
            var lifespanMetadata = GetLifespanMetadata(entity);

            localRealmPathProvider = realmPathProvider;
            // The lifespan file is located through the same path provider that later locates the
            // downloaded mapping files.
            lifespanLocalPath = localRealmPathProvider.GetFilePath(lifespanMetadata);

            // The lifespan database is created fresh, so a leftover file from an earlier run is
            // removed first.
            InitLifespanDb();

            var rebuildCount = 0;
            FileMetadata previousMapping = null;

            var s = Stopwatch.StartNew();
            // Ascending order makes previousMapping the older neighbour of the current milestone,
            // which both the interim merge and the block comparison rely on. With milestones A, B,
            // C: A is downloaded; then A gets interims up to B and is compared with B; then B gets
            // interims up to C and is compared with C.
            foreach (FileMetadata mappingFileMetadata in backupHistoryProvider.GetAllSuccessfulMilestonesMetadata(entity, Order.Ascending))
            {
                if (previousMapping != null)
                {
                    // Runs before ProcessMilestone so that the comparison sees the previous
                    // mapping with its following interims already merged in; the previous mapping
                    // file is already local from the earlier iteration's download.
                    RebuildLifespanWithInterims(entity, mappingFileMetadata, previousMapping);
                }

                ProcessMilestone(mappingFileMetadata, previousMapping);
                previousMapping = mappingFileMetadata;
                ++rebuildCount;
            }

            // Also guards against a null previousMapping when no milestone was found; with a
            // single milestone no blocks were written by this loop, so there is nothing to delete.
            if (rebuildCount > 1)
            {
                DeleteLastMilestoneBlocksFromLifespan(lifespanMetadata, previousMapping);
            }
            else
            {
                Tracer.Info("No need to delete last milestone blocks from lifespan," +
                                  $" as number of milestones processed is {rebuildCount} (< 2)", this);
            }
            s.Stop();

            var tracingInfo = new Dictionary<string, object>
                {
                    {"Milestones processed", rebuildCount},
                    {"Elapsed time", StringUtilities.FormatTimeSpanAsHumanReadable(s.Elapsed)}
                };

            Tracer.Info("Finished rebuilding lifespan from scratch", tracingInfo, this);
        }

        /// <summary>
        /// Asks the store to merge the interims that follow previousMilestone, bounded by the
        /// current milestone's timestamp, into the previous mapping file and the lifespan; the
        /// returned flag only selects the trace message. Both payloads must be
        /// EntityTimestampPayload, or the casts throw InvalidCastException.
        /// </summary>
        private void RebuildLifespanWithInterims(EntityIdentifier entity, FileMetadata milestoneMetadata, FileMetadata previousMilestone)
        {
            string previousMappingIsoVersionDelimited = GetMappingVersionIso8601Delimited(previousMilestone);
            string currentMappingIsoVersionDelimited = GetMappingVersionIso8601Delimited(milestoneMetadata);

            var tracingInfo = new Dictionary<string, object>
            {
                {"Previous milestone", previousMappingIsoVersionDelimited},
                {"Current milestone", currentMappingIsoVersionDelimited}
            };
            Tracer.Info("Applying interims to previous milestone and lifespan, if any", tracingInfo, this);

            string previousMappingLocalPath = localRealmPathProvider.GetFilePath(previousMilestone);
            bool interimsMerged = store.MergeFollowingInterimsIntoLifespanAndMapping(entity, previousMappingLocalPath, localRealmPathProvider, sessionContext.UserAbortCancellation, ((EntityTimestampPayload)milestoneMetadata.Payload).Timestamp);
            if (interimsMerged)
            {
                Tracer.Info($"Rebuilt lifespan using previous milestone ({previousMappingIsoVersionDelimited}), and all interims up to current milestone ({currentMappingIsoVersionDelimited}). Interims were merged into {previousMappingIsoVersionDelimited}", this);
            }
            else
            {
                Tracer.Info($"There were no interims between previous ({previousMappingIsoVersionDelimited}) and current milestone ({currentMappingIsoVersionDelimited}). No need to rebuild lifespan", this);
            }
        }

        /// <summary>
        /// Downloads the milestone mapping, then in one lifespan transaction records blocks dropped
        /// since the previous milestone and sets LastBackupVersionUtc, so after the loop it holds
        /// the newest milestone's time. FileMode.Open needs the file that InitLifespanDb created.
        /// </summary>
        private void ProcessMilestone(FileMetadata milestoneMetadata, FileMetadata previousMappingFileMetadata)
        {
            Tracer.Info($"Processing milestone: {GetMappingVersionIso8601Delimited(milestoneMetadata)} (is first: {previousMappingFileMetadata == null})", this);
            DownloadFile(milestoneMetadata);

            using (var lifespanDb = new LifespanDatabase(lifespanLocalPath))
            {
                lifespanDb.Open(FileMode.Open);

                using (IUnitOfWork lifespanTransaction = lifespanDb.StartTransaction())
                {
                    // only bother processing if not first milestone
                    if (previousMappingFileMetadata != null)
                    {
                        ProcessNonFirstMilestone(lifespanDb, milestoneMetadata, previousMappingFileMetadata);
                    }

                    lifespanDb.LastBackupVersionUtc = ((EntityTimestampPayload)milestoneMetadata.Payload).Timestamp;

                    lifespanTransaction.Commit();
                }
            }
        }

        /// <summary>
        /// Writes the blocks returned by GetBlocksNoLongerInUse into the lifespan, inserting new
        /// ones or updating last-used data of existing ones, inside the transaction
        /// ProcessMilestone opened on the same lifespanDb.
        /// </summary>
        private void ProcessNonFirstMilestone(LifespanDatabase lifespanDb, FileMetadata milestoneMetadata,
            FileMetadata previousMappingFileMetadata)
        {
            string currentMappingPath = localRealmPathProvider.GetFilePath(milestoneMetadata);
            string previousMappingPath = localRealmPathProvider.GetFilePath(previousMappingFileMetadata);

            var tracingInfo = new Dictionary<string, object>
            {
                {"Current milestone", GetMappingVersionIso8601Delimited(milestoneMetadata)},
                {"Previous mapping file", GetMappingVersionIso8601Delimited(previousMappingFileMetadata)}
            };
            Tracer.Info("Updating lifespan using mapping files:", tracingInfo, this);

            // get blocks that are present in the previous mapping but not in this one
            using (var currentMappingDb = new MappingDatabase(currentMappingPath))
            using (var previousMappingDb = new MappingDatabase(previousMappingPath))
            {
                currentMappingDb.Open(FileMode.Open);
                previousMappingDb.Open(FileMode.Open);

                // Both mapping files get plaintext checksum indexes before the comparison reads
                // across them.
                currentMappingDb.CreatePlaintextChecksumIndexes();
                previousMappingDb.CreatePlaintextChecksumIndexes();

                IEnumerable<BlockInfo> blocksNoLongerInUse = previousMappingDb.GetBlocksNoLongerInUse(currentMappingDb, sessionContext.UserAbortCancellation);
                lifespanDb.InsertBlocksOrUpdateLastUsed(blocksNoLongerInUse);
            }
        }

        /// <summary>
        /// Removes from the lifespan every block that the last milestone's mapping contains, so a
        /// block recorded as dropped earlier but present again at the newest milestone does not
        /// stay in the lifespan.
        /// </summary>
        private void DeleteLastMilestoneBlocksFromLifespan(FileMetadata lifespanMetadata, FileMetadata milestoneMetadata)
        {
            Tracer.Info($"Deleting blocks found in last milestone {GetMappingVersionIso8601Delimited(milestoneMetadata)}" +
                              $" from lifespan", this);
            using (var lifespanDb = new LifespanDatabase(lifespanLocalPath))
            using (var lastMilestoneDb = new MappingDatabase(localRealmPathProvider.GetFilePath(milestoneMetadata)))
            {
                lifespanDb.Open(FileMode.Open);
                lastMilestoneDb.Open(FileMode.Open);
                lifespanDb.FastDeleteBlocks(lastMilestoneDb, true);

                // lets vacuum it
                lifespanDb.Vacuum();
            }
        }

        /// <summary>
        /// Opening with FileMode.CreateNew needs no file at the path, which is why an earlier file
        /// is deleted first; the new database is then released and disposed so ProcessMilestone can
        /// open it.
        /// </summary>
        private void InitLifespanDb()
        {
            Tracer.Info("Initializing lifespan", this);

            if (File.Exists(lifespanLocalPath))
            {
                File.Delete(lifespanLocalPath);
            }

            using (var lifespanDb = new LifespanDatabase(lifespanLocalPath))
            {
                lifespanDb.Open(FileMode.CreateNew);
                lifespanDb.Release();
            }
        }

        /// <summary>
        /// Fetches into the local path that GetFilePath gives for the same metadata, which is where
        /// the merge, the comparison and the final deletion later open the mapping.
        /// </summary>
        private void DownloadFile(FileMetadata fileMetadata)
        {
            var fileSite = new FileSite
            {
                TemporaryFileLocationPath = localRealmPathProvider.GetFilePath(fileMetadata),
                FileInfo = fileMetadata,
                FileState = FileState.Proposed
            };

            store.FetchFile(fileSite, sessionContext.UserAbortCancellation);
        }

        /// <summary>
        /// Lifespan metadata carries only the entity, with no timestamp, unlike milestone metadata.
        /// </summary>
        private static FileMetadata GetLifespanMetadata(EntityIdentifier entity)
        {
            return new FileMetadata(FileCategory.Lifespan, new EntityPayload(entity));
        }

        /// <summary>
        /// Used for trace messages only: whole seconds with no fraction, and K appends the zone
        /// part, Z for a UTC DateTime.
        /// </summary>
        private static string GetMappingVersionIso8601Delimited(FileMetadata fileMetadata)
        {
            return ((EntityTimestampPayload)fileMetadata.Payload).Timestamp.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK");
        }
    }
}
