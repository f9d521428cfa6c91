/*
 * RetentionUnusedBlocks finds the blocks that no kept version uses, working on a caller-supplied
 * lifetime database and a local UnusedBlock.altdb in the temp folder. GatherUnusedBlocks first
 * moves first-used markers from each version to delete onto the next later version to keep. It
 * then copies the expired blocks into the new local database and deletes them from the lifetime
 * database, in that order. GetKillBlocks afterwards streams the copied blocks back out.
 * GatherUnusedBlocks must run first, because GetKillBlocks opens the local file with
 * FileMode.Open.
 */
using System.Collections.Generic;
using Lannoto.Base.IO;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.Stores.Databases;
using System;
using System.Linq;

using Paths = Lannoto.Base.IO.Paths;

namespace Lannoto.Providers.Deduplication.Providers.Retention
{
    public class RetentionUnusedBlocks
    {
        private const string UnsusedBlocksDatabaseFilename = "UnusedBlock.altdb";
        protected readonly string UnusedDatabasePath;
        protected readonly ILogProvider Logger;

        public RetentionUnusedBlocks(string tempFolder, ILogProvider logger)
        {
            UnusedDatabasePath = Paths.Combine(tempFolder, UnsusedBlocksDatabaseFilename);
            Logger = logger;
        }

        public void GatherUnusedBlocks(RetentionVersions retentionVersions, string lifetimeDbPath)
        {
            // The MinValue entry below is added to the clone's DeleteVersionList rather than to
            // the list on the caller's retentionVersions object.
            RetentionVersions retentionVersionsClone = retentionVersions.Clone();

            // This makes UpdateLifetime also move first-used markers at MinValue, provided some
            // keep version is later than MinValue.
            retentionVersionsClone.DeleteVersionList.Add(DefaultMinValueUtc);
            UpdateLifetime(retentionVersionsClone, lifetimeDbPath);

            //Copy blocks that are expired into local database
            //Delete all blocks that are expired from lifetime
            CopyBlocksToDeleteIntoTempDb(lifetimeDbPath);
        }

        /// <summary>
        /// This is a lazy iterator: the database opens only when enumeration starts and is disposed
        /// when it finishes or the enumerator is disposed.
        /// </summary>
        public IEnumerable<KillBlock> GetKillBlocks()
        {
            using (var unusedBlocksDb = new UnusedBlocksDatabase(this.UnusedDatabasePath, Logger))
            {
                unusedBlocksDb.Open(System.IO.FileMode.Open);

                foreach (var block in unusedBlocksDb.GetUnusedBlocks())
                {
                    yield return block;
                }
            }
        }

        /// <summary>
        /// Serves both as an extra version to delete and as GetNextVersion's marker for "no later
        /// keep version".
        /// </summary>
        private static readonly DateTime DefaultMinValueUtc = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);

        private static DateTime GetNextVersion(DateTime versionToDelete, IEnumerable<DateTime> keepVersions)
        {
            // For versions t1 < t2 < t3 < t4, deleting t2 with keep {t1, t3, t4} gives t3; if no
            // keep version is later, the MinValue marker comes back.
            return keepVersions.Where(x => x > versionToDelete).DefaultIfEmpty(DefaultMinValueUtc).Min();
        }

        private void UpdateFirstUsed(DateTime versionToDelete, DateTime updateToVersion, string lifetimeDbPath)
        {
            // Each version to delete opens and disposes its own connection to the lifetime
            // database.
            using (var lifetimeDb = new LifetimeDatabase(lifetimeDbPath, Logger))
            {
                lifetimeDb.Open(System.IO.FileMode.Open);

                lifetimeDb.UpdateFirstUsedBlocks(versionToDelete, updateToVersion);
            }
        }

        private void UpdateLifetime(RetentionVersions retentionVersions, string lifetimeDbPath)
        {
            foreach (var versionToDelete in retentionVersions.DeleteVersionList)
            {
                DateTime updateToVersion = GetNextVersion(versionToDelete, retentionVersions.KeepVersionList);
                // With no later keep version there is nothing to move onto, so the lifetime
                // database is left untouched for this version.
                if (updateToVersion != DefaultMinValueUtc)
                {
                    UpdateFirstUsed(versionToDelete, updateToVersion, lifetimeDbPath);
                }
            }
        }

        private void DeleteUnusedBlocksFromLifetime(string lifetimeDbPath)
        {
            using (var lifetimeDb = new LifetimeDatabase(lifetimeDbPath, Logger))
            {
                lifetimeDb.Open(System.IO.FileMode.Open);
                lifetimeDb.DeleteBlockVersions();
            }
        }

        private void CopyBlocksToDeleteIntoTempDb(string lifetimeDbPath)
        {
            // Copying happens before deleting, so expired blocks are saved locally before they are
            // removed from the lifetime database.
            AttachAndInsertBlocksToDelete(lifetimeDbPath);
            DeleteUnusedBlocksFromLifetime(lifetimeDbPath);
        }

        private void AttachAndInsertBlocksToDelete(string lifetimeDbPath)
        {
            using (UnusedBlocksDatabase unusedBlocksDb = new UnusedBlocksDatabase(this.UnusedDatabasePath, Logger))
            {
                // CreateNew throws if UnusedBlock.altdb already exists, so each temp folder
                // supports only one gather.
                unusedBlocksDb.Open(System.IO.FileMode.CreateNew);

                unusedBlocksDb.AttachAndInsertBlocksToDelete(lifetimeDbPath);
            }
        }
    }
}
