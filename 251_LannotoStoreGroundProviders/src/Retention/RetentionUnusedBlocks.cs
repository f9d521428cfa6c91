/*
 * Gathers the blocks that no kept version needs any more and makes them available for unlinking.
 * GatherUnusedBlocks first walks the keep-version times in ascending order to update first-used
 * data in the lifespan database, all inside one transaction. It then creates the unused-blocks
 * database at the constructor's path and inserts the blocks to delete from the lifespan database.
 * Finally it deletes block versions from the lifespan database. GetBlocksToUnlink later reads the
 * unused-blocks database back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Lannoto.Common.Core;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.ThinDB;
using Lannoto.Common.Tracing;
using Lannoto.Store.Databases;

namespace Lannoto.Store.Ground.Providers.Retention
{
    public class RetentionUnusedBlocks
    {
	    /// <summary>
	    /// Sentinel meaning no version has been processed yet in UpdateLifespan; DateTime equality
	    /// compares ticks only, so the Utc kind plays no part in the comparison.
	    /// </summary>
	    private static readonly DateTime DefaultMinValueUtc = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);

		protected readonly string UnusedDatabasePath;

        public const string UnsusedBlocksDatabaseFilename = "UnusedBlock.altdb";

        public RetentionUnusedBlocks(string filePath)
        {
            UnusedDatabasePath = filePath;
        }

        public void GatherUnusedBlocks(IList<DateTime> keepVersionList, string lifespanDbPath)
        {
            UpdateLifespan(keepVersionList, lifespanDbPath);
            CopyBlocksToDeleteIntoTempDb(lifespanDbPath);
        }

        /// <summary>
        /// This is a lazy iterator: the database is opened only when enumeration begins and is
        /// disposed when enumeration ends or the enumerator is disposed. It is opened with
        /// FileMode.Open rather than created, so GatherUnusedBlocks is meant to have produced it
        /// first.
        /// </summary>
        public IEnumerable<BlockInfo> GetBlocksToUnlink()
        {
            using (var unusedBlocksDb = new UnusedBlocksDatabase(UnusedDatabasePath))
            {
                unusedBlocksDb.Open(FileMode.Open);
                foreach (BlockInfo blockInfo in unusedBlocksDb.GetUnusedBlocks())
				{
                    yield return blockInfo;
                }
            }
        }

        private void UpdateLifespan(IList<DateTime> keepVersionList, string lifespanDbPath)
        {
            var updatedBlockCount = 0;
            var previousVersionTime = DefaultMinValueUtc;

            var stopWatch = new Stopwatch();
            stopWatch.Start();

            using (var lifespan = new LifespanDatabase(lifespanDbPath))
            {
                lifespan.Open(FileMode.Open);
                lifespan.BeginTransaction();

                // Each version is paired with the one before it in sorted order, and the first is
                // paired with itself; for example, keep times 3, 1, 2 are visited as 1, 2, 3,
                // giving the calls (1,1), (1,2) and (2,3).
                foreach (var versionTime in keepVersionList.OrderBy(x => x))
                {
                    if (previousVersionTime == DefaultMinValueUtc)
                    {
                        updatedBlockCount += lifespan.UpdateFirstUsedBlocks(versionTime, versionTime);
                    }
                    else
                    {
                        updatedBlockCount += lifespan.UpdateFirstUsedBlocks(previousVersionTime, versionTime);
                    }

                    previousVersionTime = versionTime;
                }

                // With an empty keep list the transaction is still begun and committed, and zero
                // updated blocks are reported.
                lifespan.CommitTransaction(true);
            }

            stopWatch.Stop();
            Tracer.Info($"FirstUsed blocks: {updatedBlockCount} updated in {stopWatch.Elapsed.FormatTimeSpanAsHumanReadable()} in {keepVersionList.Count} iteretions", this, nameof(UpdateLifespan));
        }

        private void DeleteUnusedBlocksFromLifespan(string lifespanDbPath)
        {
            using (var lifespan = new LifespanDatabase(lifespanDbPath))
            {
                lifespan.Open(FileMode.Open);
                lifespan.DeleteBlockVersions();
            }
        }

        private void CopyBlocksToDeleteIntoTempDb(string lifespanDbPath)
        {
            AttachAndInsertBlocksToDelete(lifespanDbPath);
            DeleteUnusedBlocksFromLifespan(lifespanDbPath);
        }

        private void AttachAndInsertBlocksToDelete(string lifespanDbPath)
        {
            using (var blocksDb = new UnusedBlocksDatabase(UnusedDatabasePath))
            {
                // FileMode.CreateNew is passed here, unlike the FileMode.Open used when reading,
                // so this step is the one that brings the unused-blocks database into being.
                blocksDb.Open(FileMode.CreateNew);
                blocksDb.AttachAndInsertBlocksToDelete(lifespanDbPath);
            }
        }
    }
}
