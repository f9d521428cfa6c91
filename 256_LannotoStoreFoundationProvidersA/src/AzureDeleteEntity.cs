/*
 * Deletes one backed-up entity from Azure storage and returns the size reported as deleted by the
 * link solo manager. DeleteEntity opens a retention session with the operation service and starts
 * a heartbeat timer. It then unlinks the entity's blocks and removes its files-table rows, its bit
 * index and its info container. Blocks come from two sources, the newest timestamp's mapping
 * database and the lifespan database. Each block list passes through a bounded queue that parallel
 * workers drain. Unlinking failures are logged and swallowed so the table and container cleanup
 * still runs, and the session is always stopped, with Success or Failed, in a finally block.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.ThinDB;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Databases;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.Factories;
using Lannoto.Store.Foundation.Contracts.FilePayloads;
using Lannoto.Store.Foundation.Providers.Azure.Helpers;
using Lannoto.Store.Foundation.Providers.Azure.Session;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Services.Contracts;
using Microsoft.Azure.Storage.Blob;
using Timer = System.Timers.Timer;

namespace Lannoto.Store.Foundation.Providers.Azure
{
    public class AzureDeleteEntity : IDeleteEntity
    {
        private readonly ILinkSoloManagerFactory linkSoloFactory;

        private readonly AzureStore azureStore;
        private readonly BackupLocation backupLocation;
        private readonly IOperationService operationService;
        private readonly BackupTargetTypes backupTargetType;
        /// <summary>
        /// Set while a heartbeat call is running, so a tick that arrives meanwhile returns at once
        /// instead of starting a second call.
        /// </summary>
        private bool KeepAliveInProgress = false;
        /// <summary>
        /// Created anew by each DeleteEntity call and disposed in that call's finally block.
        /// </summary>
        private Timer StoreSessionKeepAliveTimer = null;
        /// <summary>
        /// Filled from the link solo manager only when UnlinkAndDeleteBlocks gets past Initialise;
        /// DeleteEntity returns this value.
        /// </summary>
        private long totalDeletedBlocksSize;
        /// <summary>
        /// Heartbeat interval: five minutes, which is 300000 milliseconds once passed to the timer.
        /// </summary>
        private readonly static TimeSpan keepAliveTimer = TimeSpan.FromMinutes(5);
        private readonly IConfigurationProvider config;

        public AzureDeleteEntity(AzureStore store, BackupLocation backupLocation, BackupTargetTypes backupTargetType, ILinkSoloManagerFactory linkSoloFactory, IOperationService operationService, IConfigurationProvider configurationProvider)
        {
            this.linkSoloFactory = linkSoloFactory ?? throw new ArgumentNullException("linkSoloFactory could not be null.");
            this.azureStore = store ?? throw new ArgumentNullException("store could not be null.");
            this.backupLocation = backupLocation ?? throw new ArgumentNullException("backupLocation could not be null.");
            this.operationService = operationService ?? throw new ArgumentNullException("operationService could not be null.");
            this.backupTargetType = backupTargetType;
            config = configurationProvider ?? throw new ArgumentNullException(nameof(configurationProvider));
        }

        /// <summary>
        /// Unlinks each non-blank block through the manager, with one producer thread and a
        /// parallel consumer, and traces a per-outcome summary. A failure on one block is counted
        /// and logged and never stops the rest.
        /// </summary>
        private static void UnlinkBlocks(ILinkSoloManager linkSoloManager, IEnumerable<BlockInfo> blocks, IConfigurationProvider config, CancellationToken cancellationToken, [CallerMemberName] string memberName = null)
        {
            long numUnlinked = 0;
            long numBlockNotFound = 0;
            long numBlockDeleted = 0;
            long numFailed = 0;
            // Bounded to BufferDegreeOfParallelism items, so Add blocks whenever the consumer
            // falls behind and the block enumeration is never read far ahead.
            using var q = new BlockingCollection<BlockInfo>(config.BufferDegreeOfParallelism);
            // NoBuffering makes the partitioner hand out one item at a time, so workers take
            // blocks as soon as they are queued instead of waiting to fill chunks. LongRunning
            // gives the consumer its own thread rather than a pool thread.
            using var consumerTask = new Task(() => Partitioner.Create(q.GetConsumingEnumerable(), EnumerablePartitionerOptions.NoBuffering)
                .AsParallel()
                .WithMergeOptions(ParallelMergeOptions.NotBuffered)
                .WithDegreeOfParallelism(config.DegreeOfParallelism)
                .ForAll(block =>
                {
                    // Every exception is caught per block, so it only raises the failed count and
                    // never faults the consumer task.
                    try
                    {
                        var result = linkSoloManager.UnlinkBlock(block, cancellationToken);
                        switch (result)
                        {
                            case UnlinkBlockResult.Unlinked:
                                Interlocked.Increment(ref numUnlinked);
                                break;
                            case UnlinkBlockResult.BlockNotFound:
                                Interlocked.Increment(ref numBlockNotFound);
                                break;
                            case UnlinkBlockResult.BlockDeleted:
                                Interlocked.Increment(ref numBlockDeleted);
                                break;
                            default:
                                // An unknown result value lands in the catch below and counts as a
                                // failure.
                                throw new NotSupportedException($"Unexpected unlink result: {result}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Tracer.Warn("Failed to unlink block", block, ex, typeof(AzureDeleteEntity), memberName);
                        Interlocked.Increment(ref numFailed);
                    }
                }), TaskCreationOptions.LongRunning);

            // Must start before producing: with no consumer, Add would block forever once the
            // buffer fills.
            consumerTask.Start();

            try
            {
                // Blank blocks are filtered out and never reach the manager or any counter.
                foreach (var block in blocks.Where(x => !x.IsBlank))
                {
                    q.Add(block);
                }
            }
            finally
            {
                // CompleteAdding ends GetConsumingEnumerable; without it the consumer would wait
                // forever. Because it sits in finally, the consumer also stops when enumerating
                // the blocks throws, and that exception then propagates after the wait.
                q.CompleteAdding();
                // Lets the consumer finish before the task is disposed, without rethrowing here.
                Task.WhenAny(consumerTask).Wait();
            }

            // Raises any exception that faulted the consumer task itself. The wait above has
            // already let the task finish.
            consumerTask.GetAwaiter().GetResult();

            // For example, 10 blocks with 8 unlinked, 1 not found and 1 thrown give Unlinked 8,
            // BlockNotFound 1, BlockDeleted 0, Failed 1, followed by the leak warning.
            Tracer.Info("Summary", new Dictionary<string, object> { { "Unlinked", numUnlinked }, { "BlockNotFound", numBlockNotFound }, { "BlockDeleted", numBlockDeleted }, { "Failed", numFailed } }, typeof(AzureDeleteEntity), memberName);
            if(numFailed > 0)
            {
                Tracer.Warn("Failed to delete some blocks, these are now leaked", typeof(AzureDeleteEntity), memberName);
            }
        }

        /// <summary>
        /// Chooses the newest TIMESTAMP version, downloads its mapping database and unlinks the
        /// blocks of every source file in it. A RECOVERY_SEED, MAPPING or LAST_MAPPING_CHANGE_LOG
        /// version throws NotImplementedException, which the caller logs and skips.
        /// </summary>
        private void UnlinkMappingBlocks(EntityIdentifier entity, AzureStore azureStore, ILinkSoloManager linkSoloManager, IRealmPathProvider localPathProvider, CancellationToken cancellationToken)
        {
            IEnumerable<FileMetadata> allVersions = azureStore.GetAllVersionsForEntity(entity);
            FileMetadata newestTimestamp = null;
            DateTime newestTimestampValue = DateTime.MinValue;
            // A null version list leaves newestTimestamp null, so nothing is unlinked.
            if (allVersions != null)
            {
                foreach (FileMetadata name in allVersions)
                {
                    FileCategory category = name.Category;
                    if (category == FileCategory.TIMESTAMP)
                    {
                        DateTime timestamp = ((EntityTimestampPayload)name.Payload).Timestamp;
                        // The comparison is strict, so of equal timestamps the first seen wins.
                        // Given versions at 10:00, 12:00 and 11:00, 12:00 is kept and 11:00 is
                        // skipped here.
                        if (timestamp <= newestTimestampValue)
                        {
                            continue;
                        }

                        newestTimestampValue = timestamp;
                        newestTimestamp = name;
                    }
                    else if (category == FileCategory.RECOVERY_SEED || category == FileCategory.MAPPING || category == FileCategory.LAST_MAPPING_CHANGE_LOG)
                    {
                        throw new NotImplementedException(string.Format("{0} is not supported yet.", name.Category));
                    }
                }
            }
            // With no TIMESTAMP version, no mapping file is fetched and the method returns
            // quietly.
            if (newestTimestamp != null)
            {
                Tracer.Info(string.Format("Found most recent version as {0}, downloading mapping file", newestTimestampValue), this, "UnlinkMappingBlocks");
                FileSite site = new FileSite()
                {
                    FileInfo = newestTimestamp,
                    TemporaryFileLocationPath = localPathProvider.GetMappingDbPath(entity, newestTimestampValue)
                };
                // Downloads to the temporary path; the database is then opened with FileMode.Open,
                // which needs that file to exist.
                azureStore.FetchFile(site, cancellationToken);
                using (MappingDatabase database = new MappingDatabase(site.TemporaryFileLocationPath))
                {
                    database.Open(FileMode.Open);
                    // Each source file gets its own UnlinkBlocks call, so a summary is traced for
                    // every source file.
                    foreach (SourceFile sourceFile in database.GetSourceFiles())
                    {
                        Tracer.Info(string.Format("Processing source file id : {0}", sourceFile.Id), this, "UnlinkMappingBlocks");
                        IEnumerable<BlockInfo> blocks = database.ReadAll(sourceFile.Id);
                        UnlinkBlocks(linkSoloManager, blocks, config, cancellationToken);
                    }
                }
            }
        }

        /// <summary>
        /// Builds LIFESPAN metadata from the entity alone, downloads the lifespan database to a
        /// temporary path, opens it through the store's lifespan creator and unlinks every block it
        /// lists.
        /// </summary>
        private void UnlinkLifepanBlocks(EntityIdentifier entity, AzureStore azureStore, ILinkSoloManager linkSoloManager, IRealmPathProvider localPathProvider, CancellationToken cancellationToken)
        {
            FileMetadata lifepanFileMetadata = new FileMetadata(FileCategory.LIFESPAN, new EntityPayload(entity));
            FileSite lifepanFileSite = new FileSite()
            {
                FileInfo = lifepanFileMetadata,
                TemporaryFileLocationPath = localPathProvider.GetLifespanDBPath(entity)
            };
            azureStore.FetchFile(lifepanFileSite, cancellationToken);
            using (BaseLifespanDatabase lifespanDatabase = azureStore.GetLifespanCreator().ConstructLifespanDatabase(lifepanFileSite.TemporaryFileLocationPath))
            {
                (lifespanDatabase as Database).Open(FileMode.Open);
                IEnumerable<BlockInfo> blocks = lifespanDatabase.GetAllBlocks(null);
                UnlinkBlocks(linkSoloManager, blocks, config, cancellationToken);
            }
        }

        /// <summary>
        /// Creates a link solo manager over a temporary-folder path provider and runs the mapping
        /// and lifespan passes. Each pass is tried on its own, so a failure in one does not skip
        /// the other. The manager is released whatever happens.
        /// </summary>
        private void UnlinkAndDeleteBlocks(EntityIdentifier entity, string tempFolder, CancellationToken cancellationToken)
        {
            RealmFolderPathProvider localPathProvider = new RealmFolderPathProvider(tempFolder, UncompressedFilenameProvider.Instance);
            ILinkSoloManager linkSoloManager = this.linkSoloFactory.GetLinkSoloManager(this.backupLocation, this.azureStore, localPathProvider);
            try
            {
                // Takes the operation service heartbeat as a callback and CancellationToken.None,
                // so the caller's token does not cancel initialisation. If this throws, neither
                // pass runs and the deleted size is not updated.
                linkSoloManager.Initialise(Databases.LinkSolo.MinValueUtc, entity, this.operationService.HeartBeat, System.Threading.CancellationToken.None);
                try
                {
                    Tracer.Info("Attempting to unlink blocks from latest mapping file", this, "UnlinkAndDeleteBlocks");
                    this.UnlinkMappingBlocks(entity, this.azureStore, linkSoloManager, localPathProvider, cancellationToken);
                }
                catch (Exception exception)
                {
                    Tracer.Warn("Failed to unlink blocks from latest mapping file", exception, this, "UnlinkAndDeleteBlocks");
                }
                try
                {
                    Tracer.Info("Attempting to unlink blocks from lifespan", this, "UnlinkAndDeleteBlocks");
                    this.UnlinkLifepanBlocks(entity, this.azureStore, linkSoloManager, localPathProvider, cancellationToken);
                }
                catch (Exception exception)
                {
                    Tracer.Warn("Failed to unlink blocks from lifespan", exception, this, "UnlinkAndDeleteBlocks");
                }
                // Reached once both passes have been attempted, whether or not either failed.
                this.totalDeletedBlocksSize = linkSoloManager.TotalDeletedBlocksSize;
            }
            finally
            {
                this.linkSoloFactory.Release(linkSoloManager);
            }
        }

        /// <summary>
        /// Returns the deleted block size recorded by UnlinkAndDeleteBlocks. Errors from block
        /// unlinking are swallowed, but errors from the table or container deletes propagate after
        /// the session has been stopped as Failed.
        /// </summary>
        public long DeleteEntity(Guid jobId, EntityIdentifier entity, string tempFolder, CancellationToken cancellationToken)
        {
            Tracer.Info("Deleting entity ", entity, this, "DeleteEntity");
            bool succeeded = false;
            // The session starts before the timer, so every heartbeat falls inside it.
            operationService.StartEntityRetentionSession(entity, backupLocation.Id, azureStore.RealmId, backupTargetType, jobId);

            StoreSessionKeepAliveTimer = new Timer(keepAliveTimer.TotalMilliseconds);
            StoreSessionKeepAliveTimer.Elapsed += StoreSessionKeepAliveElapsedEvent;
            StoreSessionKeepAliveTimer.Start();

            try
            {
                IAzureRealmSession session = azureStore.RealmSession;
                AzureEntitySession entitySession = session.GetEntitySession(entity, cancellationToken);
                string entityId = FilesTableKeyProvider.GetEntitySpecificIdentifier(entitySession);
                var filesTable = session.FilesTable;
                // Block deletion failures are only logged, so the files table, the bit index and
                // the info container are still cleaned up.
                try
                {
                    UnlinkAndDeleteBlocks(entity, tempFolder, cancellationToken);
                }
                catch (Exception ex)
                {
                    Tracer.Warn("Failed to delete blocks", ex, this, "DeleteEntity");
                }

                Tracer.Info("Finished deleting blocks. Will update files table", this, nameof(DeleteEntity));
                FilesTable.DeleteAll(filesTable, entityId, false);
                EntityMapTable.DeleteBitIndex(session.EntityMapTable, azureStore.RealmId, entityId);
                Tracer.Info($"Deleting Entity with identifier: {entityId}", this, "DeleteEntity");
                entitySession.InfoContainer.Delete(null, null, null);
                // Set only after all three cleanup steps have returned, so any exception before
                // this point reports Failed.
                succeeded = true;
            }
            finally
            {
                OperationStatus operationStatus = succeeded ? OperationStatus.Success : OperationStatus.Failed;

                // The timer is disposed before the session is stopped, which ends further
                // scheduled heartbeats.
                StoreSessionKeepAliveTimer.Dispose();
                Tracer.Info("Stopped keep alive timer with the operation service", this, "DeleteEntity");

                operationService.StopSession(operationStatus);
                Tracer.Info($"Stopped session with operation service with status {operationStatus}", this, "DeleteEntity");
            }
            return totalDeletedBlocksSize;
        }
        /// <summary>
        /// Runs on each timer tick and sends one heartbeat unless one is already in progress. On a
        /// heartbeat exception it logs Fatal, stops the timer so no more ticks follow, and
        /// rethrows.
        /// </summary>
        private void StoreSessionKeepAliveElapsedEvent(Object sender, ElapsedEventArgs args)
        {
            Tracer.Info($"Processing {nameof(StoreSessionKeepAliveElapsedEvent)}", this, nameof(StoreSessionKeepAliveElapsedEvent));
            if (KeepAliveInProgress)
            {
                Tracer.Info("Keep alive already in progress", this, nameof(StoreSessionKeepAliveElapsedEvent));
                return;
            }
            KeepAliveInProgress = true;

            try
            {
                operationService?.HeartBeat();
            }
            catch (Exception ex)
            {
                Tracer.Fatal("Store session heartbeat failed", ex, this, nameof(StoreSessionKeepAliveElapsedEvent));
                StoreSessionKeepAliveTimer?.Stop();
                throw;
            }
            finally
            {
                // Reset even after a failure, so the flag never stays set and blocks later ticks.
                KeepAliveInProgress = false;
            }
        }
    }
}
