/*
 * Restores one entity version from the backup location. StartRestoreSession checks that the
 * version exists, fetches its mapping database to a local path, opens it through a per-thread
 * manager and prepares the blacklist database. Blocks then arrive either one at a time through
 * PopulateBlockPayload or in batches through a loader from GetBlockLoader; each must pass
 * TryHealBlockForRestore and is counted as not healed when it does not. EndRestoreSession, called
 * directly or from AbortRestoreSession, traces totals, drops the block manager and mapping
 * manager, and purges the temp folder only on success. The counters use Interlocked so they stay
 * correct when blocks are processed concurrently.
 */
namespace Lannoto.Store.Ground.Providers
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;
    using Lannoto.Common.Core;
    using Lannoto.Common.DataTransfer.Core;
    using Lannoto.Common.Encryption;
    using Lannoto.Common.Tracing;
    using Lannoto.Common.Tracing.Factories;
    using Lannoto.Store.Contracts;
    using Lannoto.Store.Foundation.Contracts;
    using Lannoto.Store.Foundation.Contracts.FileDetails;
    using Lannoto.Store.Foundation.Contracts.FilePayloads;
    using Lannoto.Store.Foundation.Providers.Common;
    using Lannoto.Store.Foundation.Providers.Utils;
    using Lannoto.Store.Ground.Providers.Utils;
    using Lannoto.Store.Kernel;

    internal class StoreRestoreSession : IStoreRestoreSession
    {
        private readonly IStore fileStore;

        private readonly ILocalFolderManager localFolderManager;

        private readonly ILocalFolderProvider localFolderProvider;

        /// <summary>
        /// Supplies the entity and version to restore and whether an existing local mapping may be
        /// reused; the constructor rejects null.
        /// </summary>
        private readonly RestoreOperationDescriptor RestoreOperationDescriptor;

        /// <summary>
        /// Not readonly because EndRestoreSession sets it to null; populating a block or creating a
        /// loader after that throws NullReferenceException.
        /// </summary>
        private IBlockManager blockManager;

         private readonly IDataVerificationManager dataVerificationManager;

        private readonly IRootInfoProvider rootInfoProvider;

        private readonly IRealmInfoProvider realmInfoProvider;

        private ProgressTracer progressTracer = new ProgressTracer("Restore", 0);

        /// <summary>
        /// Set true only as the last step of a successful start and false again in
        /// EndRestoreSession; AbortRestoreSession checks it so a session that never started or
        /// already ended is not ended again.
        /// </summary>
        private bool RestoreInProgress;

         private string restoreMappingPath;

        /// <summary>
        /// Null before StartRestoreSession and again after End or Dispose, so
        /// GetBackupVersionMappingFile works only in between.
        /// </summary>
        private MultithreadedDbManager restoreMappingManager;

        /// <summary>
        /// Counts blocks that TryHealBlockForRestore could not heal; the total is traced when the
        /// session ends.
        /// </summary>
        private long corruptedBlocks;

        /// <summary>
        /// Shared with loader adapters, which update it through their session reference.
        /// </summary>
        private long blocksProcessedSoFar;

        private readonly Stopwatch restoreSessionStopwatch;

        private readonly IAbortableSessionContext abortableSession;

        public StoreRestoreSession(IStore store,
                                             IDataVerificationManager dataVerificationManager,
                                             IBlockManager blockManager,
                                             ILocalFolderManager localFolderManager,
                                             ILocalFolderProvider localFolderProvider,
                                             IRootInfoProvider rootInfoProvider,
                                             IRealmInfoProvider realmInfoProvider,
                                             RestoreOperationDescriptor restoreOperationDescriptor,
                                             IAbortableSessionContext abortableSession)
        {
            this.fileStore = store;
            this.dataVerificationManager = dataVerificationManager;
            this.blockManager = blockManager;
            this.localFolderManager = localFolderManager;
            this.localFolderProvider = localFolderProvider;
            this.rootInfoProvider = rootInfoProvider;
            this.realmInfoProvider = realmInfoProvider;
            this.abortableSession = abortableSession;
            this.restoreSessionStopwatch = new Stopwatch();
            this.RestoreOperationDescriptor = restoreOperationDescriptor
                                             ?? throw new ArgumentNullException(nameof(restoreOperationDescriptor));

            OperationHelpers.TraceAssembly(this);

            Tracer.Info("Operation descriptor", this.RestoreOperationDescriptor, this, ".ctor");
        }

        public void AbortRestoreSession()
        {
            Tracer.Info("RestoreBackupSession aborted", this, nameof(AbortRestoreSession));
            if (this.RestoreInProgress)
            {
                this.EndRestoreSession(GroundLayerOperationStatus.Cancelled);
            }
        }

        public void EndRestoreSession(GroundLayerOperationStatus result)
        {
            this.restoreSessionStopwatch.Stop();

            Tracer.Info("End session result: " + result, this, nameof(EndRestoreSession));

            Tracer.Info(
                $"Number of not healed blocks {this.corruptedBlocks}",
                this,
                nameof(EndRestoreSession));

            Tracer.Info("Total time for restore : " + this.restoreSessionStopwatch.Elapsed.FormatTimeSpanAsHumanReadable(), this, nameof(EndRestoreSession));
            this.fileStore.LogDataFolderFileList();
            this.fileStore.LogEntityFolderFileList(RestoreOperationDescriptor.Entity);

            // Once this is cleared, later PopulateBlockPayload or GetBlockLoader calls throw.
            this.blockManager = null;

            this.restoreMappingManager?.Dispose();
            this.restoreMappingManager = null;

            this.RestoreInProgress = false;

            // After Cancelled or any other non-success status the temp folder is left in place.
            if (result == GroundLayerOperationStatus.Success)
            {
                this.localFolderProvider.PurgeTempFolder();
            }
        }

        public IMappingDatabase GetBackupVersionMappingFile()
        {
            // Each calling thread gets its own database instance, opened on that thread's first
            // call.
            return this.restoreMappingManager.ThreadInstance;
        }

        /// <summary>
        /// Heals and then populates one block on the calling thread; an unhealed block is counted
        /// but not populated.
        /// </summary>
        public void PopulateBlockPayload(BlockInfo block)
        {
            if (block == null)
            {
                throw new ArgumentNullException(nameof(block) + " is null");
            }

            try
            {
                if (this.dataVerificationManager.TryHealBlockForRestore(block))
                {
                    this.blockManager.PopulateBlock(block, this.abortableSession.AnyCancellation);
                }
                else
                {
                    Interlocked.Increment(ref this.corruptedBlocks);
                }

                // Every block handled here advances progress whether healed or not: after three
                // blocks, one of which failed healing, blocksProcessedSoFar is 3 and
                // corruptedBlocks is 1.
                this.progressTracer.CurrentProgress = Interlocked.Increment(ref this.blocksProcessedSoFar);
            }
            catch (Exception ex)
            {
                Tracer.Fatal("An error has occurred while reading the block payload", block, ex, this, "PopulateBlockPayload");
                // The failure is traced with the block and rethrown unchanged.
                throw;
            }
        }

        public ILease<IBlockLoader> GetBlockLoader(int capacityInBlocks)
        {
            return new DisposableLease<BlockLoaderAdapter>(new BlockLoaderAdapter(this, capacityInBlocks));
        }

        public void StartRestoreSession()
        {
            this.restoreSessionStopwatch.Start();
            this.fileStore.LogConfiguration();
            this.fileStore.LogDataFolderFileList();
            this.fileStore.LogEntityFolderFileList(RestoreOperationDescriptor.Entity);

            Tracer.Info(
                $"Fetching Mapping Database ({nameof(RestoreOperationDescriptor.UseExistingMappingIfFound)}={RestoreOperationDescriptor.UseExistingMappingIfFound})",
                this,
                nameof(StartRestoreSession));

            // With UseExistingMappingIfFound set, this metadata serves only as an existence check
            // and is not passed on.
            var backupVersion =
                this.realmInfoProvider.GetMetadataForVersion(RestoreOperationDescriptor.Entity, RestoreOperationDescriptor.VersionToRestore);

            if (backupVersion == null)
            {
                throw new StoreSessionException(
                    "TryingToRestoreUnexistingVersion",
                    new string[]
                        {
                        });
            }

            // In reuse mode the local folder manager fetches by version only if no local copy is
            // found; otherwise the database is fetched from the version's metadata.
            this.restoreMappingPath = this.RestoreOperationDescriptor.UseExistingMappingIfFound
                                          ? this.localFolderManager.FetchMappingDatabaseIfNotFound(
                                              this.RestoreOperationDescriptor.VersionToRestore,
                                              this.abortableSession.AnyCancellation)
                                          : this.localFolderManager.FetchMappingDatabase(backupVersion,
                                              this.abortableSession.AnyCancellation);

            this.restoreMappingManager = new MultithreadedDbManager(this.restoreMappingPath);

            // RestoreInProgress is set only after the mapping and blacklist steps succeed, so a
            // failure in either leaves AbortRestoreSession doing nothing.
            this.dataVerificationManager.FetchOrCreateBlacklistDatabase(this.abortableSession.AnyCancellation);
            this.dataVerificationManager.LogBlackBlocks();
            this.RestoreInProgress = true;
        }

        public void TransferVmConfigFile(Stream destinationStream, string cfgId, EncryptionKey encryptionKey = null, bool suppressDecompression = false)
        {
            Tracer.Info($"Cfg id: {cfgId}, suppressDecompression: {suppressDecompression}", this, nameof(TransferVmConfigFile));

            // The suppressed path uses TransferFileFetch, which takes no key, so a key supplied
            // with suppression is rejected rather than ignored.
            if (suppressDecompression && encryptionKey != null)
            {
                throw new InvalidOperationException("Suppress compression is true, but encryption key for decryption was supplied");
            }

            var payload = new CfgIdPayload(this.RestoreOperationDescriptor.Entity, cfgId, this.RestoreOperationDescriptor.VersionToRestore);
            var fileInfo = new FileMetadata(FileCategory.ConfigFile, payload);

            if (suppressDecompression)
            {
                this.fileStore.TransferFileFetch(destinationStream, fileInfo, this.abortableSession.AnyCancellation);
                return;
            }
            // The normal path fetches through a temporary path derived from the metadata, passes
            // the optional key and never skips decompression.
            var srcSite = new FileSite()
                              {
                                  FileInfo = fileInfo,
                                  TemporaryFileLocationPath = this.localFolderProvider.TempRealmPathProvider.GetFilePath(fileInfo)
                              };
            this.fileStore.FetchFile(destinationStream, srcSite, this.abortableSession.AnyCancellation, false, encryptionKey);
        }

        public IEnumerable<string> GetAllCfgIdsForEntityVersion()
        {
            return this.fileStore.GetAllCfgIdsForEntityVersion(this.RestoreOperationDescriptor.Entity, this.RestoreOperationDescriptor.VersionToRestore);
        }

        public RealmDetails GetRealmDetails()
        {
            return this.rootInfoProvider.GetRealmDetails(this.fileStore.RealmId);
        }

        /// <summary>
        /// Hands the block to the data verification manager's UploadNewLinkedBlocks for this
        /// session's entity.
        /// </summary>
        public void AddBadBlock(BlockInfo block)
        {
            this.dataVerificationManager.UploadNewLinkedBlocks(this.RestoreOperationDescriptor.Entity, block, this.abortableSession.AnyCancellation);
        }

        /// <summary>
        /// Unlike EndRestoreSession, this neither traces totals, clears the block manager, resets
        /// RestoreInProgress nor purges the temp folder.
        /// </summary>
        public void Dispose()
        {
            this.restoreSessionStopwatch.Stop();
            this.restoreMappingManager?.Dispose();
            this.restoreMappingManager = null;
        }

        /// <summary>
        /// Wraps a block manager loader so each block is healed before loading, unhealed blocks are
        /// counted, and loaded blocks advance the session's progress.
        /// </summary>
        private class BlockLoaderAdapter : IBlockLoader
        {
            private readonly StoreRestoreSession restoreSession;
            private ILease<IBlockLoader> loaderLease;
            private IBlockLoader loader;
            private Action<BlockInfo, CancellationToken> _onBlockLoaded;

            public BlockLoaderAdapter(StoreRestoreSession restoreSession, int capacityInBlocks)
            {
                this.restoreSession = restoreSession;
                // The lease comes from the session's current block manager, so a loader requested
                // after EndRestoreSession throws here.
                this.loaderLease = this.restoreSession.blockManager.GetBlockLoader(restoreSession.abortableSession, capacityInBlocks);
                this.loader = this.loaderLease.Instance;

                // The inner loader reports through OnLoaderBlockLoaded, which reads the consumer
                // callback at each call, so a callback set after construction still takes effect.
                this.loader.OnBlockLoaded = this.OnLoaderBlockLoaded;
            }

            private void OnLoaderBlockLoaded(BlockInfo block, CancellationToken cancellation)
            {
                this._onBlockLoaded?.Invoke(block, cancellation);

                this.restoreSession.progressTracer.CurrentProgress =
                    Interlocked.Increment(ref this.restoreSession.blocksProcessedSoFar);
            }

            public Action<BlockInfo, CancellationToken> OnBlockLoaded
            {
                set => this._onBlockLoaded = value;
            }

            public void AddBlockToLoad(BlockInfo block)
            {
                if (block == null)
                {
                    throw new ArgumentNullException(nameof(block) + " is null");
                }

                try
                {
                    if (this.restoreSession.dataVerificationManager.TryHealBlockForRestore(block))
                    {
                        this.loader.AddBlockToLoad(block);
                    }
                    else
                    {
                        Interlocked.Increment(ref this.restoreSession.corruptedBlocks);
                        // An unhealed block never reaches the inner loader; it goes straight to
                        // the consumer callback and bypasses OnLoaderBlockLoaded, so it does not
                        // advance blocksProcessedSoFar.
                        this._onBlockLoaded?.Invoke(block, this.restoreSession.abortableSession.AnyCancellation);
                    }
                }
                catch (Exception ex)
                {
                    Tracer.Fatal(
                        "An error has occurred while reading the block payload",
                        block,
                        ex,
                        this,
                        nameof(AddBlockToLoad));
                    throw;
                }
            }

            public void CompleteAddingBlocksToLoad() => this.loader.CompleteAddingBlocksToLoad();

            public void WaitForLoading() => this.loader.WaitForLoading();

            public void Dispose()
            {
                // The loader reference is cleared before the lease is released; a second Dispose
                // finds the lease null and does nothing.
                this.loader = null;
                this.loaderLease?.Dispose();
                this.loaderLease = null;
            }
        }
    }
}
