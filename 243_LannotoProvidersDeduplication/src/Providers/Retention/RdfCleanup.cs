/*
 * Reclaims space in a realm's raw data files (RDFs) from blocks listed in a kill list.
 * PerformRealmCleanup first has the kill-list service delete and move kill blocks, saving its data
 * only when any were affected. It then walks every RDF id from the retention context. For each RDF
 * it locks the file, pulls kill blocks in batches of the configured size, reclaims each block
 * through the locker, and shuts the locker down to learn how many bytes were claimed. Per-RDF
 * results are traced as a summary with a total.
 */
using Lannoto.Base.IO;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.String;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Deduplication.Retention;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup.KillList;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup.Retention;
using Lannoto.Contracts.Interfaces.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Lannoto.Providers.Deduplication.Contracts.Retention;

namespace Lannoto.Providers.Deduplication.Providers.Retention
{
    public class RdfCleanup : IRdfCleanup
    {
        private readonly string tempFolder;

        private readonly int batchSize;

        private readonly ILogProvider logProvider;

        /// <summary>
        /// tempFolder must be non-empty and logProvider non-null. batchSize is stored as given and
        /// sent unchanged with every kill-block batch request.
        /// </summary>
        public RdfCleanup(string tempFolder, int batchSize, ILogProvider logProvider)
        {
            if (string.IsNullOrEmpty(tempFolder))
            {
                throw new ArgumentNullException(nameof(tempFolder));
            }
            if (logProvider == null)
            {
                throw new ArgumentNullException(nameof(logProvider));
            }
            this.tempFolder = tempFolder;
            this.batchSize = batchSize;
            this.logProvider = logProvider;
        }

        public void PerformRealmCleanup(Guid realmGuid, IRetentionContext retentionContext, IKillListService killListService)
        {
            // Both steps share the same kill-list service and run in this order, so an exception
            // from the first step means the second never runs.
            DeleteAndMoveKillBlocks(killListService);
            RemoveBlocksFromRdfs(realmGuid, retentionContext, killListService);
        }

        private void DeleteAndMoveKillBlocks(IKillListService killListService)
        {
            long deletedBlocks = killListService.DeleteAndMoveKillBlocks();
            logProvider.Trace(this, MethodInfo.GetCurrentMethod(), $"Total Deleted and moved blocks: {deletedBlocks}");
            // When zero blocks were deleted or moved, SaveData is skipped and no timing is traced.
            if (deletedBlocks > 0)
            {
                Stopwatch stopwatch = new Stopwatch();
                stopwatch.Start();
                killListService.SaveData();
                stopwatch.Stop();
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "TotalTime: " + StringUtilities.FormatTimeSpanAsHumanReadable(stopwatch.Elapsed));
            }
        }

        private void RemoveBlocksFromRdfs(Guid realmGuid, IRetentionContext retentionContext, IKillListService killListService)
        {
            IList<int> rawDataFileIdsList = retentionContext.GetRawDataFileIdsList();
            Dictionary<int, long> claimedPerRdf = new Dictionary<int, long>();
            foreach (int rdfId in rawDataFileIdsList)
            {
                long value = RemoveBlocksFromRdf(rdfId, retentionContext, killListService);
                // Add throws ArgumentException if the context lists the same RDF id twice. An RDF
                // skipped because it is locked is recorded with 0 bytes claimed. Any other
                // exception ends the loop, leaving later RDFs unprocessed and no summary traced.
                claimedPerRdf.Add(rdfId, value);
            }
            long totalClaimed = 0L;
            using (logProvider.TraceRegion(this, MethodInfo.GetCurrentMethod(), "Summary of claimed space"))
            {
                foreach (KeyValuePair<int, long> item in claimedPerRdf)
                {
                    // The alignment pads the id to 5 characters with thousands separators, so id
                    // 1234 prints as a right-aligned "1,234". The byte text is padded to 17
                    // characters, which keeps the columns lined up.
                    logProvider.Trace(this, MethodInfo.GetCurrentMethod(), $"\t\tRDF: {item.Key,5:N0} claimed: {StringUtilities.FormatBytesAsHumanReadable(item.Value), 17}");
                    totalClaimed += item.Value;
                }
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(), $"\t\tTotal: {StringUtilities.FormatBytesAsHumanReadable(totalClaimed), 17}");
            }
        }

        private long RemoveBlocksFromRdf(int rdfId, IRetentionContext retentionContext, IKillListService killListService)
        {
            // Both stopwatches are started and stopped around each batch without being reset, so
            // they accumulate the time across all batches of this RDF.
            Stopwatch getBlocksStopwatch = new Stopwatch();
            Stopwatch reclaimStopwatch = new Stopwatch();
            long claimedBytes = 0L;
            try
            {
                using (IRetentionRdfLocker retentionRdfLocker = retentionContext.LockRawDataFileAndGetFreeSpace(rdfId))
                {
                    KillBlockBatchDetails killBlockBatchDetails = new KillBlockBatchDetails
                    {
                        StartIndex = 0L,
                        BatchSize = batchSize
                    };
                    long claimedBlocks = 0L;
                    // The first deadline has a zero span. Each time a deadline expires, a progress
                    // line is traced and a five-minute deadline replaces it, so long-running RDFs
                    // report progress about every five minutes.
                    Deadline deadline = new Deadline(TimeSpan.Zero);
                    while (true)
                    {
                        if (deadline.Expired)
                        {
                            logProvider.Trace(this, MethodInfo.GetCurrentMethod(), $"Processing RDF: {rdfId} total blocks claimed: {claimedBlocks:N0}");
                            deadline = new Deadline(TimeSpan.FromMinutes(5.0));
                        }
                        getBlocksStopwatch.Start();
                        KillBlockCollection blocksToKillForRdf = killListService.GetBlocksToKillForRdf(rdfId, killBlockBatchDetails);
                        getBlocksStopwatch.Stop();
                        if (blocksToKillForRdf.BlocksAvailable)
                        {
                            reclaimStopwatch.Start();
                            foreach (KillBlock killBlock in blocksToKillForRdf.KillBlocks)
                            {
                                retentionRdfLocker.Reclaim(killBlock.RawDataFileId, killBlock.RawDataFileOffset, killBlock.PlaintextChecksum);
                                claimedBlocks++;
                            }
                            reclaimStopwatch.Stop();
                            // Moving StartIndex to NextStartIndex makes the next request continue
                            // after this batch. The loop ends on the first response that reports
                            // no blocks available.
                            killBlockBatchDetails.StartIndex = blocksToKillForRdf.NextStartIndex;
                        }
                        if (!blocksToKillForRdf.BlocksAvailable)
                        {
                            break;
                        }
                    }
                    long corruptedBlocks;
                    // ShutDown runs inside the using block, before the locker is disposed. It
                    // reports the claimed bytes and the number of corrupted blocks; the corrupted
                    // count is only traced, not returned.
                    retentionRdfLocker.ShutDown(out claimedBytes, out corruptedBlocks);
                    logProvider.Trace(this, MethodInfo.GetCurrentMethod(), $"RDF: {rdfId} claimed (bytes): {claimedBytes} total blocks claimed: {claimedBlocks:N0} corrupted blocks: {corruptedBlocks}");
                    return claimedBytes;
                }
            }
            catch (LannotoIOException ex) when (ex.ErrorCode == LannotoIOException.Codes.FileLockedMarker)
            {
                // The exception filter means only the file-locked error skips the RDF. Every other
                // LannotoIOException falls through to the next handler, which traces it and
                // rethrows it.
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(), $"Skipping raw data file {rdfId} as it is locked at the moment");
                return 0L;
            }
            catch (Exception exception)
            {
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(), $"Exception while processing {rdfId}", exception);
                throw;
            }
            finally
            {
                // The finally block traces timings on every exit path, including a skip or a
                // rethrow. The total is the sum of the two stopwatches, so it excludes time spent
                // taking the lock and shutting down.
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(), $"TotalTime:  RDF {rdfId} {StringUtilities.FormatTimeSpanAsHumanReadable(getBlocksStopwatch.Elapsed + reclaimStopwatch.Elapsed)}");
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(), $"Total GetBlocks:  RDF {rdfId} {StringUtilities.FormatTimeSpanAsHumanReadable(getBlocksStopwatch.Elapsed)}");
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(), $"Total ReclaimBlocks:  RDF {rdfId} {StringUtilities.FormatTimeSpanAsHumanReadable(reclaimStopwatch.Elapsed)}");
            }
        }
    }
}
