/*
 * Manages block storage for a realm kept as paged payload files (PPFs) in a folder, built on the
 * base BlockManager. One writable PPF at a time is held in _pageStore behind a file lock in
 * _ppfLock. It is opened or created in OpenOrCreatePPF, filled by deferred writes, flushed and
 * capped or closed at checkpoints, and optimized on request. Read paths such as downloads,
 * verification and sanity checks use a separate per-id cache of read-only PageStores.
 * AccessReadonlyPPFSafely reloads a cached store and retries when a concurrent writer has replaced
 * its metadata. Metadata writes and read-only opens or reloads of the same PPF are serialized
 * through a shared update lock key.
 */
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Foundation.Providers.Common.Blocks;
using Lannoto.Store.Services.Contracts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;
using Lannoto.Store.Foundation.PPF;
using Lannoto.Store.Foundation.PPF.Contracts;
using Lannoto.Store.Kernel;
using Lannoto.Store.Kernel.Utilities;
using Lannoto.Store.Foundation.PPF.Exceptions;
using System.Buffers;
using Lannoto.Store.Contracts.Blocks;
using Lannoto.Common.Tracing.Factories;
using Lannoto.Store.Contracts.Operations.Maintenance;
using Lannoto.Common.Tracing;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Utils;
using Lannoto.Common.Error;
using Lannoto.Store.Foundation.Providers.Common.Exceptions;
using Lannoto.Common.Encryption;
using Lannoto.Store.Foundation.Providers.Common.Helpers;
using Lannoto.Store.Foundation.Providers.Common.Locking;
using System.Threading;
using System.Threading.Tasks;
using Lannoto.Store.Foundation.Providers.Common.PPF;

namespace Lannoto.Store.Foundation.Providers
{
    public class FolderBlockManager : BlockManager, IReadOnlyPpfManager, IDisposable
    {
        public override int PPFId => _pageStore.Id;
        /// <summary>
        /// Blocks go through the single writable _pageStore, so the base class is told not to add
        /// blocks from several threads at once.
        /// </summary>
        public override bool CanAddBlockInParallel { get; } = false;
        public override bool SanityAndParanoidChecksSupported { get; } = true;

        /// <summary>
        /// Hard upper bound reported to the base class through PPFSizeHardLimit; the capping and
        /// candidate filtering below compare against _maxPPFSize instead.
        /// </summary>
        public const ulong MaxPPFSize = 1099511562240UL;

        protected override ulong PPFSizeHardLimit => MaxPPFSize;
        protected override int MaxNumberOfPPFs => _ppfOptions.MaxPPFsPerFolderRealm;

        /// <summary>
        /// Guards _readOnlyPPFs and every open, reload and dispose of the cached read-only stores,
        /// so a reload never runs while another thread is fetching or closing the same entry.
        /// </summary>
        private readonly object _readOnlyPPFsLock = new object();
        /// <summary>
        /// Cache of read-only stores keyed by PPF id. The cache owns each entry, and entries live
        /// until CloseReadOnlyPPFs disposes them.
        /// </summary>
        private readonly Dictionary<int, PageStore> _readOnlyPPFs = new Dictionary<int, PageStore>(); 

        private readonly IPPFOptimizer _ppfOptimizer;
        private readonly IPPFFactory _ppfFactory;
        private readonly ILockProvider _lockProvider;
        private readonly IDataVerificationOptions _dataVerificationOptions;
        private readonly RealmFolderPathProvider RealmPathProvider;
        private readonly DynamicAbortableSessionContext _dynamicSessionContext;
        /// <summary>
        /// Write lock on the lock file of the writable PPF. It is held for as long as _pageStore is
        /// open and released together with it.
        /// </summary>
        private IReleasable _ppfLock;
        /// <summary>
        /// Writable PPF, or null when none is open. Members that dereference it directly, such as
        /// PPFId, WriteBlockCore and GetBlockDeleter, require OpenOrCreatePPF to have succeeded
        /// first.
        /// </summary>
        private PageStore _pageStore;

        internal PageStore CurrentPageStore => _pageStore;

        public FolderBlockManager(IRealmPathProvider realmPathProvider,
                                IRealmInfoProvider realmInfoProvider,
                                IPPFFactory ppfFactory,
                                IPPFOptimizer ppfOptimizer,
                                ILockProvider lockProvider,
                                IMemAllocator<byte> memAllocator,
                                PPFStatisticsManager ppfStatisticsManager,
                                IPPFOptions ppfOptions,
                                IBackupOptions backupOptions,
                                IDataVerificationOptions dataVerificationOptions,
                                DynamicAbortableSessionContext dynamicSessionContext)
            : base(realmInfoProvider, memAllocator, ppfStatisticsManager, ppfOptions, backupOptions)
        {
            // The cast throws InvalidCastException for any other IRealmPathProvider, so this
            // manager only works with folder realms.
            RealmPathProvider = (RealmFolderPathProvider)realmPathProvider;
            _ppfFactory = ppfFactory;
            _ppfOptimizer = ppfOptimizer;
            _lockProvider = lockProvider;
            _dataVerificationOptions = dataVerificationOptions;
            _dynamicSessionContext = dynamicSessionContext;
        }

        #region PPF Allocation and Optimization
        protected override void OpenOrCreatePPF(int ppfId, bool canCreate, bool forOptimization)
        {
            Tracer.Info($"Opening PPF {ppfId} ({nameof(canCreate)}: {canCreate}, {nameof(forOptimization)}: {forOptimization})", this);

            var ppfMetadata = new FileMetadata(FileCategory.PagedPayloadFile, new IdPayload(ppfId));
            var lockFilePath = RealmPathProvider.GetLockFilePath(ppfMetadata);
            
            try
            {
                // A zero timeout means the method fails at once, rather than waiting, if another
                // holder has the PPF lock file. That failure goes to the outer catch, which
                // GetPPFErrorReason can classify as LockNotAcquired.
                _ppfLock = _lockProvider.AcquireLock(lockFilePath, LockMode.Write, TimeSpan.Zero);
                
                try
                {
                    _pageStore = _ppfFactory.Open(ppfId, forOptimization);
                    Tracer.Info($"Opened PPF {ppfId}", this);
                }
                catch (IOException ex) when (ex is FileNotFoundException || ex is DirectoryNotFoundException)
                {
                    // Only a missing file or directory can lead to creation. Any other open
                    // failure falls through to the outer catch as it is.
                    if (canCreate)
                    {
                        Tracer.Info($"PPF {ppfId} does not exist", ex, this);
                        
                        Tracer.Info($"Creating PPF {ppfId}", this);
                        // The new PPF is created with 65536 as its second argument, the same value
                        // used below as the per-frame byte count in size arithmetic.
                        _pageStore = _ppfFactory.CreateNew(ppfId, 65536);
                        // Statistics are uploaded right after creation so the new PPF appears with
                        // its used-frame count in shared statistics before any block is written.
                        UpdatePPFStatistics();
                    }
                    else
                    {
                        Tracer.Error($"Could not open PPF {ppfId}. It does not exist and " +
                            "there are insufficient privileges to create it", ex, this);
                        // This rethrow is also caught by the outer handler, so the lock is
                        // released even when creation is not allowed.
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including failing to get the lock, leaves no half-open state: both
                // the store and the lock are disposed and nulled before the base handler sees the
                // exception and it is rethrown.
                SafeClosePPF();
                HandlePPFException(ex, canCreate);
                throw;
            }
        }

        /// <summary>
        /// Keeps PPFs that still have room above UsableSpaceThreshold, and orders them
        /// fullest-last: the fewest used frames first, with ties broken by id.
        /// </summary>
        protected override IEnumerable<PPFCandidate> FilterAndSortPPFCandidates(IEnumerable<PPFCandidate> candidates)
        {
            // Example: a _maxPPFSize of 6553600 gives 100 frames. A candidate with 90 used frames
            // passes the first filter and has 10 × 65536 = 655360 bytes of usable space for the
            // threshold test.
            var maxNumberOfFramesPerPPF = _maxPPFSize / 65536ul;

            return candidates
                .Where(c => c.PPFStatistics.ToFolderPPFStatistics().NumberOfUsedFrames < maxNumberOfFramesPerPPF)
                .Where(c => GetUsableSpace(c.PPFStatistics.ToFolderPPFStatistics(), maxNumberOfFramesPerPPF) >= _ppfOptions.UsableSpaceThreshold)
                .OrderBy(c => c.PPFStatistics.ToFolderPPFStatistics().NumberOfUsedFrames)
                .ThenBy(c => c.PPFId);
        }

        private static ulong GetUsableSpace(FolderPPFStatistics ppfStatistics, ulong maxNumberOfFramesPerPPF)
        {
            // ulong subtraction would wrap to a huge value if used frames met or exceeded the
            // maximum, so full PPFs report zero space instead.
            if (maxNumberOfFramesPerPPF <= ppfStatistics.NumberOfUsedFrames)
            {
                return 0;
            }

            return (maxNumberOfFramesPerPPF - ppfStatistics.NumberOfUsedFrames) * 65536ul;
        }
        /// <returns>Caller should NOT dispose PageStore</returns>
        public PageStore GetOrOpenReadOnlyPPF(int ppfId)
        {
            // Opening happens inside the cache lock, so two threads asking for the same uncached
            // id open it only once, and the second waits for the first.
            lock (_readOnlyPPFsLock)
            {
                if (!_readOnlyPPFs.TryGetValue(ppfId, out PageStore ppf))
                {
                    ppf = OpenReadOnlyPPF(ppfId);
                    _readOnlyPPFs.Add(ppfId, ppf);
                }

                return ppf;
            }
        }
        /// <exception cref="StoreFoundationException">Thrown when the PPF cannot be accessed</exception>
        /// <returns>Caller should dispose PageStore</returns>
        private PageStore OpenReadOnlyPPF(int ppfId)
        {
            PageStore ppf = null;

            // The open runs under the Read form of the update lock, so it cannot overlap FlushPPF
            // writing the same PPF's metadata under the Write form.
            WhilePPFLockedForUpdate(ppfId, LockMode.Read, () =>
            {
                try
                {
                    Tracer.Info($"Opening readonly PPF {ppfId}", this);

                    ppf = _ppfFactory.OpenReadOnly(ppfId);
                }
                catch (Exception ex)
                {
                    Tracer.Fatal($"Failed to open readonly PPF {ppfId}", ex, this);
                    
                    throw new StoreFoundationException(nameof(StoreFoundationException.ErrorOpeningPPF), ex);
                }
            });

            // ppf is only null here if the locked action never ran, because a failed open is
            // always rethrown as StoreFoundationException.
            return ppf ?? throw new InvalidOperationException("Unexpected code path");
        }
        /// <param name="instanceId">InstanceId of the PPF that we believe the PPF object is in or once was in</param>
        /// <exception cref="StoreFoundationException">Thrown when the PPF cannot be accessed</exception>
        /// <returns>True if the metadata hash has changed, and False if it has not changed (in this case we assume the PageStore has been closed)</returns>
        private bool ReloadReadOnlyPPF(PageStore pageStore, string instanceId)
        {
            // Reload runs under the cache lock so it cannot race with GetOrOpenReadOnlyPPF or
            // CloseReadOnlyPPFs on the same store object.
            lock (_readOnlyPPFsLock)
            {
                int ppfId = pageStore.Id;

                var currentInstanceId = pageStore.InstanceId;

                // Matching instance ids mean nobody has reloaded this store since the failing
                // access took place, so this call does the reload. Otherwise another caller
                // already has, and the store can be retried without reloading again.
                if (currentInstanceId == instanceId)
                {
                    bool metadataHasChanged = true;

                    WhilePPFLockedForUpdate(ppfId, LockMode.Read, () =>
                    {
                        try
                        {
                            Tracer.Info($"Reloading readonly PPF {ppfId} [InstanceId: {instanceId}]", this);
                            var previousMetadataHash = pageStore.MetadataHash;

                            // Reload is expected to give the store a new InstanceId. If it does
                            // not, the InvalidOperationException is wrapped like any other reload
                            // failure.
                            pageStore.Reload();

                            if (pageStore.InstanceId == instanceId)
                            {
                                throw new InvalidOperationException($"{pageStore} instance did not change");
                            }

                            var currentMetadataHash = pageStore.MetadataHash;

                            // Comparing the metadata hash before and after tells whether a writer
                            // really changed the PPF. The same hash means the access failure was
                            // not caused by a concurrent update.
                            metadataHasChanged = !previousMetadataHash.SequenceEqual(currentMetadataHash);
                        }
                        catch (Exception ex)
                        {
                            Tracer.Fatal($"Failed to open readonly PPF {ppfId}", ex, this);

                            throw new StoreFoundationException(nameof(StoreFoundationException.ErrorOpeningPPF), ex);
                        }
                    });

                    return metadataHasChanged;
                }
                else
                {
                    Tracer.Trace($"PPF {ppfId} [InstanceId: {instanceId}] is stale [Current InstanceId: {currentInstanceId}]", this);
                    return true; //InstanceId changed. Do not care if the paging indexes are identical, the PPF has either been closed or reloaded
                }
            }
        }

        /// <summary>
        /// Disposes every cached read-only store and empties the cache. Any PageStore reference a
        /// caller still holds from GetOrOpenReadOnlyPPF is disposed along with it.
        /// </summary>
        public override void CloseReadOnlyPPFs()
        {
            lock (_readOnlyPPFsLock)
            {
                foreach (var kvp in _readOnlyPPFs)
                {
                    Tracer.Debug($"Disposing readonly PPF {kvp.Key}", this);
                    kvp.Value.Dispose();
                }

                _readOnlyPPFs.Clear();
            }
        }

        /// <summary>
        /// Null-tolerant cleanup used on error paths and in Dispose. Unlike ClosePPF, it does not
        /// throw when nothing is open.
        /// </summary>
        private void SafeClosePPF()
        {
            Tracer.Info($"Safely closing PPF, if open", this);
            _pageStore?.Dispose();
            _pageStore = null;

            Tracer.Info($"Disposing PPF lock, if acquired", this);
            _ppfLock?.Dispose();
            _ppfLock = null;
        }

        public void Dispose()
        {
            // The writable PPF and its lock are released before the read-only cache is emptied.
            SafeClosePPF();
            CloseReadOnlyPPFs();
        }

        #endregion

        #region BlockManager - PPF Access
        /// <summary>
        /// Does nothing when no PPF is open. Otherwise it always flushes metadata without
        /// truncation. At end of backup it first normalizes and afterwards closes the PPF. For
        /// other checkpoints it caps the PPF once it has reached the size limit.
        /// </summary>
        public override void HandleCheckpoint(bool endOfBackup)
        {
            Tracer.Info($"Handling checkpoint ({nameof(endOfBackup)}: {endOfBackup})", this);
            if (_pageStore != null)
            {
                if (endOfBackup)
                {
                    _ppfOptimizer.Normalize(_pageStore);
                }
                FlushPPF(false);

                //For end of backup, close PPF so we unlock PPF resources
                if (endOfBackup)
                {
                    ClosePPF();
                }
                else
                {
                    // If needed cap the PPF for subsequent backups
                    if (ShouldCapPPF())
                    {
                        DoCapping();
                    }
                }
            }
        }

        private bool ShouldCapPPF()
        {
            // Example: 16 used frames with a frame size of 65536 give 1048576 bytes, and capping
            // starts once that product reaches _maxPPFSize. The checked cast throws
            // OverflowException if FrameSize is negative.
            return (_pageStore.NumberOfUsedFrames * checked((ulong)_pageStore.FrameSize)) >= _maxPPFSize;
        }

        protected override void FlushPPF(bool truncate)
        {
            if (_pageStore == null)
            {
                throw new InvalidOperationException("Paged payload file not opened");
            }
            int ppfId = PPFId;
            Tracer.Info($"Flushing PPF {ppfId} ({nameof(truncate)}: {truncate})", this);

            // Pending writes are flushed before metadata is written, so the metadata never records
            // pages whose data has not reached the store.
            _pageStore.Flush(); // flush all pending IO, rethrow early exceptions

            // The Write form of the update lock excludes read-only opens and reloads of this PPF,
            // which take the Read form on the same key, while metadata is written.
            WhilePPFLockedForUpdate(ppfId, LockMode.Write, () =>
            {
                Tracer.Trace($"Writing PPF {ppfId} metadata", this);
                _pageStore.WriteMetadata(truncate);
            });

            // Statistics are refreshed after every flush, so the used-frame counts seen by
            // FilterAndSortPPFCandidates follow each checkpoint.
            UpdatePPFStatistics();
        }

        protected override void ClosePPF()
        {
            if (_pageStore == null)
            {
                throw new InvalidOperationException("Paged payload file not opened");
            }

            int ppfId = PPFId; 
            Tracer.Info($"Closing PPF {ppfId}", this);
            // Unlike SafeClosePPF, this path calls Release rather than Dispose on both the store
            // and the lock, and throws if no PPF is open.
            _pageStore.Release();
            _pageStore = null;

            Tracer.Info($"Releasing PPF {ppfId} lock", this);
            _ppfLock.Release();
            _ppfLock = null;
        }

        private void WhilePPFLockedForUpdate(int ppfId, LockMode lockMode, Action action)
        {
            Tracer.Info($"Obtaining {lockMode} update lock on PPF {ppfId}", this);
            // Uses the short file-lock timeout from backup options. The key comes from
            // GetUpdatePPFLockKey, so writers and readers of the same PPF id contend on one lock.
            _lockProvider.WhileLocked(GetUpdatePPFLockKey(ppfId), lockMode, _backupOptions.FileLockShortTimeout, action);
            Tracer.Info($"Released {lockMode} update lock on PPF {ppfId}", this);
        }

        private string GetUpdatePPFLockKey(int ppfId)
        {
            FileMetadata updatePPFMetadata = new FileMetadata(FileCategory.PagedPayloadFile, new IdPayload(ppfId));
            // The lock key is a metadata file path derived from the PPF id, so every instance that
            // resolves the same realm path shares it.
            return RealmPathProvider.GetPagedPayloadFileMetadataPath(updatePPFMetadata, 1);
        }

        #region Browsing
        public long GetPPFSize(int ppfId)
        {
            // Goes through the read-only cache, so it works for any PPF id, not only the one
            // currently open for writing.
            PageStore pageStore = GetOrOpenReadOnlyPPF(ppfId);
            return pageStore.CalculateEffectivePPFSize();
        }
        #endregion

        #region Stats
        private void UpdatePPFStatistics()
        {
            Tracer.Info($"Updating statistics for PPF {PPFId}", this);

            // Only the used-frame count is recorded. The upload uses the long file-lock timeout
            // because statistics are shared.
            _ppfStatisticsManager.AddOrReplace(PPFId, new FolderPPFStatistics(_pageStore.NumberOfUsedFrames));
            _ppfStatisticsManager.UploadStatistics(_backupOptions.FileLockLongTimeout);
        }
        #endregion
        #endregion

        #region Block Access

        /// <summary>
        /// The page number is returned before the data is on disk. Write failures show up later
        /// through TaskFailureHandler and the Flush in FlushPPF, not from this call.
        /// </summary>
        protected override BlockAddress WriteBlockCore(BlockInfo block, PPFBlockLocation blockLocation, ReadOnlySequence<byte> payload, IDisposable disposeAfterWrite)
        {
            (uint page, Task deferredTaskWithStartup) = _pageStore.WritePayloadLater(payload);

            // Fire and forget
            _pageStore.TaskFactory.CreateContinueWith(deferredTaskWithStartup, (tsk) =>
            {
                disposeAfterWrite?.Dispose(); // Free memory resources after the deferred write has completed. This prevents the GC from destroying buffers of data belonging to in-flight writing tasks

                _pageStore.TaskFailureHandler.CaptureDeferredFailureIfAny(tsk, this, nameof(WriteBlockCore), block); // Stop operation at once, as block was not successfully written to disk
            }); 

            return new PageBlockAddress(page);
        }

        /// <summary>
        /// These exception types are what a read-only store throws when a writer replaced or closed
        /// its file during access, so they lead to a reload check rather than an immediate failure.
        /// </summary>
        private static bool ShouldRetryDueToConcurrency(Exception ex)
        {
            return ex is IOException || ex is PPFFormatException || ex is ObjectDisposedException;
        }

        /// <summary>
        /// It is up to the caller to dispose the ppf by ensuring non-null ppf is disposed, unless this method returns successfully
        /// </summary>
        /// <exception cref="IOException">Thrown when the operation could not be completed, and a retry is likely to yield the same result. 
        /// In other words, the ppf was closed while we were accessing it and since we also could not recover the ppf, ppf cannot be accessed.</exception>
        /// <exception cref="PPFFormatException">Thrown if the ppf metadata is invalid. This can occur if the ppf was closed (and then reopened) while we where accessing it, in which case the original caller is expected to retry</exception>
        /// <exception cref="ObjectDisposedException">Thrown if the ppf was closed (and then reopened) while we where accessing it, in which case the original caller is expected to retry</exception>
        public TResult AccessReadonlyPPFSafely<TResult>(int ppfId, ref PageStore ppf, Func<PageStore, TResult> pageStoreFunc, Func<PageStore, string> getPpfInstanceId = null)
        {
            // A null ppf is filled from the cache. The ref parameter lets callers reuse one store
            // across many calls, as PerformSanityAndParanoidChecks does per PPF group.
            ppf = ppf ?? GetOrOpenReadOnlyPPF(ppfId);

            // The instance id is captured before each attempt, so ReloadReadOnlyPPF can tell
            // whether this attempt saw the current instance or a stale one.
            getPpfInstanceId = getPpfInstanceId ?? ((PageStore pageStore) => pageStore.InstanceId);

            string ppfInstanceId = null;

            // Loops until pageStoreFunc succeeds or a failure is judged permanent. Each retry
            // happens only after a reload reports changed metadata or a changed instance id.
            while (true)
            {
                try
                {
                    ppfInstanceId = getPpfInstanceId(ppf);
                    return pageStoreFunc(ppf);
                }
                catch (Exception ex) when (ShouldRetryDueToConcurrency(ex))
                {
                    Tracer.Debug($"Failed accessing PPF {ppfId}, reloading PPF", ex, this);

                    bool hashChanged; // ReloadReadOnlyPPF() may throw MB-PPF Error exceptions (inner ex)
                    try
                    {
                        hashChanged = ReloadReadOnlyPPF(ppf, ppfInstanceId);
                    }
                    catch(Exception inner)
                    {
                        Tracer.Warn($"Failed to reload PPF {ppfId}", inner, this);
                        Tracer.Error($"Failed accessing PPF {ppfId}", ex, this);
                        // The reload failure itself propagates, usually a
                        // StoreFoundationException, after both it and the access failure are
                        // logged.
                        throw;
                    }
                    
                    if (!hashChanged)
                    {
                        Tracer.Info($"PPF hash did not change, re-throwing original exception", this); // Either the PageStore has been disposed, or a legitimate IO error happened. Either way the caller should NOT retry   

                        Tracer.Error($"Failed accessing PPF {ppfId}", ex, this);
                        throw;
                    }

                    Tracer.Info($"Retry accessing PPF {ppfId}", this);
                }
                // Do not catch StoreFoundationExceptions, the caller is not assumed to recover from these
            }
        }


        #region Block Access - Download
        private ILease<ReadOnlySequence<byte>> RetrieveBlockSafelyFromReadonlyPPF(int ppfId, uint ppfPage, ref PageStore ppf)
        {
            return AccessReadonlyPPFSafely(ppfId, ref ppf, (PageStore currentPPF) => currentPPF.Retrieve(ppfPage));
        }

        private ILease<ReadOnlySequence<byte>> RetrieveBlockHeaderSafelyFromReadonlyPPF(int ppfId, uint ppfPage, ref PageStore ppf)
        {
            // Only a bounded prefix of the page is read, enough for CheckBlockHeader, which keeps
            // sanity checks cheap on large blocks.
            return AccessReadonlyPPFSafely(ppfId, ref ppf, (PageStore currentPPF) => currentPPF.RetrieveLimited(ppfPage, 64));
        }

        protected override ILease<ReadOnlySequence<byte>> DownloadBlockPayload(BlockShared blockShared)
        {
            var location = (PPFBlockLocation)blockShared.Location;
            var address = (PageBlockAddress)location.Address;

            // PPF ids below 1 and empty or invalid page numbers are rejected before any file is
            // touched.
            if (location.PPFId < 1)
            {
                throw new ArgumentException($"Invalid PPFId: {location.PPFId}", nameof(blockShared));
            }
            if (!PageStore.IsPageNumberValidAndNotEmpty(address.PPFPage))
            {
                throw new ArgumentException($"Invalid PPFPage: {address.PPFPage}", nameof(blockShared));
            }

            // Each download starts with no store reference, so the cached read-only store for that
            // id is used and the retry logic applies.
            PageStore ppf = null;

            return RetrieveBlockSafelyFromReadonlyPPF(location.PPFId, address.PPFPage, ref ppf);
        }
        #endregion

        #region Verification
        public override void VerifyBlockData(CheckBlockHeaderAndPayloadContext context, BlockShared block, DataVerificationMode verificationMode)
        {
            // Only header checking and treated-checksum checking are supported. Any other mode
            // throws before the block is read.
            if (verificationMode != DataVerificationMode.CheckBlockHeader && verificationMode != DataVerificationMode.CheckBlockTreatedChecksum)
            {
                throw new ArgumentException($"Data verification mode {verificationMode} for Folder is not supported", nameof(verificationMode));
            }

            // The lease is disposed after the checks, which releases the downloaded buffers
            // whether a check passes or throws.
            using (var blockDataLease = DownloadBlockPayload(block))
            {
                BlockSerializer.BreakDownSerializedBlock(blockDataLease.Instance, out byte[] serializedBlockHeader, out byte[] payload);

                BlockSerializer.CheckBlockHeader(serializedBlockHeader, block);

                if (verificationMode == DataVerificationMode.CheckBlockTreatedChecksum) // In standard mode we only check the header, which does not include a payload integrity check                    
                {
                    BlockSerializer.CheckBlockPayload(context, serializedBlockHeader, payload, block);
                }
            }
        }
        #endregion

        #region Remove
        public override RemoveBlockResult RemoveBlock(BlockShared block)
        {
            if (block == null)
            {
                throw new ArgumentNullException();
            }

            var location = (PPFBlockLocation)block.Location;

            // Deletion only works on the writable PPF. Blocks from any other PPF are rejected
            // rather than opened.
            if (location.PPFId != PPFId)
            {
                throw new ArgumentException($"Block to remove belongs to PPF ({location.PPFId}), which is not the current opened PPF (current: {PPFId})", nameof(block));
            }

            BlockAddress address = ((PPFBlockLocation)block.Location).Address;
            int storageForfeitedInBlocks = 0;

            try
            {
                // The callback checks the stored header against the block before Delete proceeds.
                // The number Delete returns is multiplied by FrameSize to get the value reported
                // as forfeited storage.
                storageForfeitedInBlocks = _pageStore.Delete(((PageBlockAddress)address).PPFPage, 64,
                                                            (byte[] src) => BlockSerializer.CheckBlockHeader(src, block)) * _pageStore.FrameSize;
            }
            catch (Exception ex) when (ex.IndicatesBlockCorruption())
            {
                // A corrupted block counts as removed with zero forfeited storage, so removal
                // keeps going for the remaining blocks.
                Tracer.Warn("Block being removed is corrupted. Skipping delete", block, ex, this);
            }

            return new RemoveBlockResult(block, 0, true, storageForfeitedInBlocks);
        }

        /// <summary>
        /// Batch removal is not offered here, so callers must use RemoveBlock one block at a time.
        /// </summary>
        public override RemoveBlocksResult RemoveBlocks(IEnumerable<BlockShared> blocks) => throw new NotSupportedException();
        #endregion

        #region Block Handling - Maintenance
        public override ILease<IBlockDeleter> GetBlockDeleter(int ppfId, IAbortableSessionContext abortableSessionContext, IMaintenanceOperationSummary operationSummary)
        {
            // The deleter works on the open writable store, so it is only handed out for that
            // PPF's id.
            if (ppfId != _pageStore.Id)
            {
                throw new ArgumentException($"PPF ID mismatch: store {_pageStore.Id}, arg {ppfId}", nameof(ppfId));
            }

            // The boolean passed is true only once the SuppressFailingLogicErrorsUntil time has
            // passed, which ties the deleter's handling to the same cut-off that
            // PerformSanityAndParanoidChecks uses.
            return new DisposableLease<FastFolderBlockDeleter>(new FastFolderBlockDeleter(_pageStore, 512, abortableSessionContext, operationSummary, DateTime.UtcNow >= _dataVerificationOptions.SuppressFailingLogicErrorsUntil, _memAllocator));
        }
        public override ILease<IBlockLoader> GetBlockLoader(IAbortableSessionContext abortableSessionContext, int capacityInBlocks)
        {
            return new DisposableLease<FastFolderBlockLoader>(new FastFolderBlockLoader(this, capacityInBlocks, abortableSessionContext, _memAllocator));
        }
        #endregion

        #region Block Handling - Consolidation
        /// <summary>
        /// Reports success without doing any work, so blocks are always left where they are.
        /// </summary>
        public override bool TryConsolidateBlock(BlockInfo block)
        {
            return true;
        }

        #endregion

        #region Block Handling - Sanity and Paranoid Checks
        /// <summary>
        /// Blocks are grouped by PPF id, and each group shares one ppf reference through the retry
        /// helper. The count returned includes blocks whose header check failed, because it is
        /// incremented before CheckBlockHeader runs.
        /// </summary>
        public override int PerformSanityAndParanoidChecks(IEnumerable<BlockShared> blocksToTest, out List<BlockBlack> corruptedBlocks, CancellationToken cancellationToken, Action<BlockShared> onSanityCheckCompleted = null, Action<BlockShared, Exception> onCorruptionDetected = null)
        {
            int sanityChecksPerformed = 0;
            corruptedBlocks = new List<BlockBlack>();

            var blocksByPPF = blocksToTest.GroupBy(block => ( (PPFBlockLocation)block.Location ).PPFId);

            foreach (var ppfBlocks in blocksByPPF)
            {
                PageStore ppf = null;
                var orderedBlocks = ppfBlocks.OrderBy(block => ((PageBlockAddress)((PPFBlockLocation)block.Location).Address).PPFPage); // Order by page to optimize disk IO (pages are stored in ascending order)

                foreach (var block in orderedBlocks)
                {
                    // Cancellation is checked before each block, so an abort stops between blocks
                    // and never in the middle of a header read.
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        PageBlockAddress folderAddress = (PageBlockAddress)((PPFBlockLocation)block.Location).Address;
                        using (var lease = RetrieveBlockHeaderSafelyFromReadonlyPPF(ppfBlocks.Key, folderAddress.PPFPage, ref ppf))
                        {
                            var serializedHeader = lease.Instance.ToArray(); // Copy, so we can release disk IO resources ASAP

                            sanityChecksPerformed++;

                            BlockSerializer.CheckBlockHeader(serializedHeader, block);
                            block.SetSanityCheckPerformed();
                        }

                        onSanityCheckCompleted?.Invoke(block);
                    }
                    catch (Exception ex)
                    {
                        // Temporary disk errors end the whole run rather than marking blocks as
                        // bad, since the data may be fine once the disk recovers.
                        if (OperationHelper.DiskTempErrors.Contains(ex.HResult))
                        {
                            Tracer.Fatal($"Stopping operation due to temporary disk error", ex, this);
                            throw;
                        }

                        if (!ex.IndicatesBlockCorruption())
                        {
                            // Before the suppression cut-off, errors in the logic category are
                            // treated as corruption and the run continues. After it, and for any
                            // other non-corruption error, the run stops.
                            if (DateTime.UtcNow < _dataVerificationOptions.SuppressFailingLogicErrorsUntil && ex.IndicatesCategory(BlockFormatErrorReason.LogicCategory))
                            {
                                // Handle an HForever757333 incident where we KNOW that it is a false positive (bug in the code - is now fixed so we wont see that incident again. But just in case, we don't want any other logic errors to kill the ops)
                                Tracer.Warn($"Logic error while doing sanity checks, adding bad block", ex, this);
                            }
                            else
                            {
                                Tracer.Fatal($"Unexpected error while doing sanity checks, stopping operation", ex, this);
                                throw;
                            }
                        }

                        // Reaching this point means the block either showed corruption or had a
                        // suppressed logic error. It is recorded with its PPF id, address and
                        // plaintext checksum.
                        corruptedBlocks.Add(new BlockBlack
                        {
                            PPFId = ((PPFBlockLocation)block.Location).PPFId,
                            BlockAddress = ((PPFBlockLocation)block.Location).Address,
                            PlaintextChecksum = block.PlaintextChecksum
                        });

                        onCorruptionDetected?.Invoke(block, ex);
                    }
                }
            }

            return sanityChecksPerformed;
        }
        #endregion

        #region Block Consolidation and PPF Optimization
        public override IDisposable CreateOptimizationContext()
        {
            // Local cancellation is in force while the optimization context is held. Disposing the
            // returned lease switches the shared session context back to global cancellation.
            _dynamicSessionContext.SetLocalCancellation();

            // Return lease
            return Lease.Create(_dynamicSessionContext, (ctx) =>
            {
                // On disposal, enable global cancellation
                ctx.SetGlobalCancellation();
            });
        }

        /// <summary>
        /// Requires the writable PPF to be open with the same id. It returns the size reduction
        /// from the optimizer, or 0 when the optimizer decides no optimization is needed.
        /// </summary>
        public override long OptimizePPF(int ppfId, bool flushAndTruncateBeforeOptimize)
        {
            if (ppfId != PPFId)
            {
                throw new InvalidOperationException($"Open ppf {PPFId} does not match {ppfId}");
            }
            if (_pageStore == null)
            {
                throw new InvalidOperationException("Page store is null");
            }
            long ppfSizeReduction = 0;

            if (_ppfOptimizer.ShouldOptimize(_pageStore))
            {
                if (flushAndTruncateBeforeOptimize)
                {
                    // When requested, metadata is written with truncation before optimizing, so
                    // the optimizer works from the latest on-disk state.
                    FlushPPF(true);
                }
                ppfSizeReduction = _ppfOptimizer.Optimize();
            }
            else
            {
                Tracer.Info($"No need for PPF optimization for PPF {ppfId}", this);
            }
            return ppfSizeReduction;
        }

        #endregion
        #endregion

        #region Common to sub classes
        /// <summary>
        /// Maps open failures to selection reasons: missing file or directory means not found,
        /// FormatException means corrupted, and lock or LannotoError failures mean the lock was not
        /// acquired. Anything else returns null.
        /// </summary>
        protected override PPFSelectionErrorReason? GetPPFErrorReason(Exception ex)
        {
            switch (ex)
            {
                case FileNotFoundException _:
                case DirectoryNotFoundException _:
                    return PPFSelectionErrorReason.PPFNotFound;
                case FormatException _:
                    return PPFSelectionErrorReason.PPFCorrupted;
                case LockingServiceException _: // Consider lock timeout and exclusive lock
                case LannotoError _:
                    return PPFSelectionErrorReason.LockNotAcquired;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Reads live values from the writable store instead of cached statistics. NumBlocks is
        /// always -1, so it is never counted here.
        /// </summary>
        protected override PPFInfo GetPPFInfoCore() =>
            new PPFInfo
            {
                // FolderPPFStatistics does not hold all info we need. Access PPF directly for fresh stats 
                EffectiveSize = _pageStore.CalculateEffectivePPFSize(), // Be careful folder pageStore is not thread safe ...
                SizeOnDisk = _pageStore.SizeOnDisk,
                FreeSpace = _pageStore.CalculatePPFFreeSpace(),
                NumBlocks = -1
            };
        #endregion

    }
}
