/*
 * Keeps a local blacklist database of corrupt blocks in step with the store and uses it during
 * verification, backup and restore. FetchOrCreateBlacklistDatabase downloads or creates the local
 * copy and loads its entries into an in-memory list and a checksum lookup, which the per-block
 * checks read. Each change runs through UploadBlacklistDatabaseWithRetries: a delegate edits the
 * local copy, and when it reports a change the file is put back to the store, with a resync and
 * retry on resync conflicts. VerifyPpfAndUpdateBlacklist scans a PPF's link master from a stored
 * resume point and records failing blocks. Healed locations collect in memory until an upload
 * writes them, and Reset clears all cached state.
 */
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.Serialization;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Blocks;
using Lannoto.Store.Contracts.HealthMonitor;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Databases;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;
using Lannoto.Store.Foundation.Contracts.HealthMonitor;
using Lannoto.Store.Kernel;
using Lannoto.Store.Services.Contracts;
using MoreLinq;
using Polly;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using Lannoto.Store.Utils;
using BlockInfo = Lannoto.Common.DataTransfer.Core.BlockInfo;
using BlockShared = Lannoto.Common.DataTransfer.Core.BlockShared;
using ByteArray = Lannoto.Common.Core.Collections.ByteArray;

namespace Lannoto.Store.Foundation.Providers.Common
{
    /// <summary>
    /// Subclasses supply the rerun interval, the healing mode, the per-block healed update and the
    /// text added to bad-block log lines. The in-memory blacklist is only filled after
    /// FetchOrCreateBlacklistDatabase has run, so the lookup-based methods must not be called
    /// before that.
    /// </summary>
    public abstract class BaseDataVerificationManager : IDataVerificationManager, IHealthMonitor
    {
        /// <summary>
        /// Key under which the caller's cancellation token is kept in the Polly context, so that
        /// the retry callback can pass it on to the resync.
        /// </summary>
        private const string policyContextKeyCancellationToken = "cancellationToken";
        /// <summary>
        /// Built once in the constructor. Its retry callback reads the instance's current
        /// blackListFileSite, so it always acts on this manager's cached state.
        /// </summary>
        private readonly Polly.Policy uploadBlacklistDbRetryPolicy;
        private readonly IDeduplicationService dedupService;
        private readonly IStore store;
        private readonly IBlockManager blockManager;
        private readonly ILocalFolderProvider localFolderProvider;
        /// <summary>
        /// Bad blocks given a good location during the current operation. Access is locked in
        /// HealBlacklistBlocks, so several callers can heal at once. Only Reset clears it, so each
        /// upload of healed blocks writes the full set again.
        /// </summary>
        private readonly HashSet<BlockBlack> blocksHealedByThisOperation = new HashSet<BlockBlack>();
        protected readonly IDataVerificationOptions DataVerificationOptions;
        /// <summary>
        /// Set from the database's schema-change flag when the blacklist is loaded. It forces the
        /// next upload even when the delegate changed nothing, and is cleared after a successful
        /// put.
        /// </summary>
        protected bool BlacklistUpgraded;
        /// <summary>
        /// Kept in step with the local file. Non-null exactly when the temp file exists, and
        /// FetchOrCreateBlacklistDatabase throws when the two disagree. ResyncBlacklistDb and Reset
        /// delete the file and null this together.
        /// </summary>
        private FileSite blackListFileSite;
        /// <summary>
        /// In-memory copy of every blacklist entry, loaded when the database is fetched or created.
        /// Null means not loaded yet.
        /// </summary>
        private List<BlockBlack> blackBlocks;
        /// <summary>
        /// Same entries grouped by plaintext checksum with content equality for byte arrays, so two
        /// arrays with equal bytes find the same group. An unknown checksum gives an empty
        /// sequence, not an error.
        /// </summary>
        private ILookup<byte[], BlockBlack> badBlocksLookupByChecksum;

        /// <summary>
        /// Minimum time after the last full PPF scan before VerifyPpfAndUpdateBlacklist scans that
        /// PPF again.
        /// </summary>
        protected abstract TimeSpan IdleTimeBeforeRerun { get; }
        /// <summary>
        /// When this is HealingMode.Always, a block that matches an unhealed blacklist entry also
        /// has its FirstUsed reset to 0.
        /// </summary>
        protected abstract HealingMode HealingMode { get; }

        /// <summary>
        /// The path provider, prefixed with the temp folder, to be used by the scan manager
        /// </summary>
        private IRealmPathProvider localFolderPathProvider => localFolderProvider.TempRealmPathProvider;

        /// <summary>
        /// Only stores the dependencies and builds the retry policy. No file or store access
        /// happens until a public method is called.
        /// </summary>
        public BaseDataVerificationManager(IStore store,
            IDeduplicationService deduplicationService,
            IDataVerificationOptions dataVerificationOptions,
            ILocalFolderProvider localFolderProvider,
            IBlockManager blockManager)
        {
            this.store = store;
            dedupService = deduplicationService;
            DataVerificationOptions = dataVerificationOptions;
            this.localFolderProvider = localFolderProvider;
            this.blockManager = blockManager;
            uploadBlacklistDbRetryPolicy = CreateUploadBlacklistDbRetryPolicy();
        }

        /// <summary>
        /// Counts only unhealed entries against
        /// DataVerificationOptions.DataVerificationMaxBlackBlocks and throws StoreSessionException
        /// when there are more. Example: a limit of 5 with 8 entries, 4 of them healed, gives 4
        /// unhealed and passes. With 2 healed it gives 6 unhealed and throws.
        /// </summary>
        private static IList<BlockBlack> GetBlacklistEnforcingThreshold(List<BlockBlack> blackBlocks, IDataVerificationOptions options)
        {
            int unhealedBlackBlockCount = blackBlocks.Count(block => !block.IsHealed);
            Tracer.Info($"Loaded source blacklist, {blackBlocks.Count} bad blocks found, {blackBlocks.Count - unhealedBlackBlockCount} healed, {unhealedBlackBlockCount} unhealed");

            // Only compare waterlevel to unhealed for threshold
            if (unhealedBlackBlockCount <= options.DataVerificationMaxBlackBlocks)
            {
                return blackBlocks;
            }

            Tracer.Fatal($"Exceeded threshold of {options.DataVerificationMaxBlackBlocks} unhealed bad blocks");
            throw new StoreSessionException("BadBlockThresholdExceeded");
        }

        /// <summary>
        /// Drops this PPF's blacklist entries whose blocks are no longer in the link master, then
        /// links the PPF's remaining unhealed blocks to the entities that use them. The file is
        /// uploaded only if something was removed or linked.
        /// </summary>
        public void UploadDiscoveredAffectedEntitiesAndCleanup(int ppfId, FileSite linkMasterFileSite,
            CancellationToken cancellationToken)
        {
            UploadBlacklistDatabaseWithRetries(bldb =>
            {
                PPFBlockLocation blockLocation;
                long numberOfBlocksRemoved;
                // The link master must stay open while RemoveBlocksFromBlacklist runs, because the
                // predicate queries it for each entry.
                using (var linkMaster = new LinkMaster(linkMasterFileSite.TemporaryFileLocationPath))
                {
                    linkMaster.Open(FileMode.Open);
                    // One location object is reused for every predicate call, and only the
                    // checksum and address are overwritten each time.
                    blockLocation = new PPFBlockLocation { PPFId = ppfId };
                    numberOfBlocksRemoved = RemoveBlocksFromBlacklist(bldb, blackBlock =>
                    {
                        // Entries for other PPFs always return false, so they are kept.
                        if (blackBlock.PPFId != ppfId)
                        {
                            return false;
                        }

                        blockLocation.PlaintextChecksum = blackBlock.PlaintextChecksum;
                        blockLocation.Address = blackBlock.BlockAddress;
                        // True when the block no longer exists in the link master. That marks the
                        // entry for deletion.
                        return !linkMaster.BlockExists(blockLocation);
                    });
                }

                Tracer.Info($"Removed {numberOfBlocksRemoved} blocks from blacklist", this);

                var unhealedBlocks = bldb.GetUnhealedBlocks(ppfId);
                // Opens the link master a second time, after the first handle has been disposed,
                // to map each unhealed block to the entities that reference it.
                var entitiesBadBlocks = FindAffectedEntitiesForBlocks(unhealedBlocks, linkMasterFileSite.TemporaryFileLocationPath);
                var entitiesModified = AddNewLinkedBlocks(bldb, entitiesBadBlocks);

                return numberOfBlocksRemoved > 0 || entitiesModified;
            }, cancellationToken);
        }

        /// <summary>
        /// Makes sure a current local copy of the blacklist exists and returns its path. The
        /// in-memory list and lookup are rebuilt only when a copy was fetched from the store or
        /// newly created. If the file was already present and nothing new was fetched, the existing
        /// cache is kept.
        /// </summary>
        public string FetchOrCreateBlacklistDatabase(CancellationToken cancellationToken)
        {
            Tracer.Info("Fetching Blacklist", this);
            // The local path comes from the temp-folder path provider. Its directory is created
            // first, so that a later create or fetch has somewhere to write.
            var filePath = localFolderPathProvider.GetFilePath(new FileMetadata(FileCategory.BlacklistDatabase, new EmptyPayload()));
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));

            var fileMetadata = new FileMetadata(FileCategory.BlacklistDatabase, new EmptyPayload());
            var fileChangedAfterAbsent = false;

            try
            {
                // The file and blackListFileSite must agree. A missing file with a site set, or a
                // present file with no site, throws and is logged as fatal.
                if (!File.Exists(filePath))
                {
                    Tracer.Debug($"Blacklist not found in temp folder: {filePath}", this);

                    if (blackListFileSite != null)
                    {
                        throw new InvalidOperationException("Blacklist DB does not exist but checksum is not null");
                    }

                    // First use, or use after a resync or reset: a new site is built for the path,
                    // and the flag makes sure the database is opened and the cache loaded below.
                    blackListFileSite = new FileSite { TemporaryFileLocationPath = filePath, FileInfo = fileMetadata };
                    fileChangedAfterAbsent = true;
                }
                else
                {
                    if (blackListFileSite == null)
                    {
                        throw new InvalidOperationException("Blacklist DB exists but checksum is null");
                    }

                    Tracer.Debug($"Blacklist DB found in temp folder: {filePath}. Checking whether a resync is needed", this);
                }

                // True when the store supplied a copy, either the current file or one migrated
                // from the legacy blacklist.
                var fetchedFromRemote = FetchBlacklistDb(cancellationToken);
                if (fetchedFromRemote || fileChangedAfterAbsent)
                {
                    using (var bldb = new BlacklistDatabase(filePath))
                    {
                        // CreateNew only when there was no local file and the store supplied none.
                        // In that case an empty database is created. In every other case the file
                        // already exists and is opened.
                        var openMode = fileChangedAfterAbsent && !fetchedFromRemote ? FileMode.CreateNew : FileMode.Open;

                        bldb.Open(openMode);
                        blackBlocks = bldb.GetBlacklist().ToList();
                        // Lookup by checksum, built with ByteArray.EqualityComparer because byte
                        // arrays otherwise compare by reference.
                        badBlocksLookupByChecksum = blackBlocks.ToLookup(block => block.PlaintextChecksum, ByteArray.EqualityComparer);
                        BlacklistUpgraded = bldb.WasSchemaChanged;
                    }
                    // Runs after the database is disposed. If it throws, the new cache is still in
                    // place, but the exception leaves this method through the fatal log and
                    // rethrow.
                    GetBlacklistEnforcingThreshold(blackBlocks, DataVerificationOptions);
                }
            }
            catch (Exception ex)
            {
                Tracer.Fatal("An error occurred while getting the black list", ex, this);
                throw;
            }

            return filePath;
        }

        /// <summary>
        /// Runs actionToupdate against the local database and puts the file back to the store when
        /// the delegate returns true or the schema was upgraded. A StoreFileResyncException from
        /// the put makes the policy resync the local copy and run the whole delegate again on the
        /// fresh download. A null delegate counts as no change.
        /// </summary>
        private void UploadBlacklistDatabaseWithRetries(Func<BlacklistDatabase, bool> actionToupdate, CancellationToken cancellationToken)
        {
            var policyContextData = new Dictionary<string, object> { { policyContextKeyCancellationToken, cancellationToken } };

            //Fetch the blacklist locally
            var blacklistPath = FetchOrCreateBlacklistDatabase(cancellationToken);

            uploadBlacklistDbRetryPolicy.Execute((context, policyToken) =>
            {
                // An exception from the delegate is captured rather than thrown at once, so the
                // upload step below still runs. somethingToUpdate stays true in that case, so the
                // file is put anyway.
                ExceptionDispatchInfo dispatchInfo = null;
                var somethingToUpdate = true;
                try
                {
                    using (var bldb = new BlacklistDatabase(blacklistPath))
                    {
                        bldb.Open(FileMode.Open);
                        somethingToUpdate = actionToupdate?.Invoke(bldb) ?? false;
                    }
                }
                catch (Exception ex)
                {
                    dispatchInfo = ExceptionDispatchInfo.Capture(ex);
                }

                try
                {
                    if (somethingToUpdate || BlacklistUpgraded) //no need to update if no blocks were added
                    {
                        using (var stream = new FileStream(blackListFileSite.TemporaryFileLocationPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            Tracer.Info($"Trying to put {blackListFileSite.TemporaryFileLocationPath}", this);
                            // The checksum the store returns is kept on the site for later puts of
                            // the same file.
                            blackListFileSite.BackupLocationFileChecksum = store.PutFile(blackListFileSite, stream, policyToken);
                        }
                        BlacklistUpgraded = false;
                    }
                }
                catch (Exception ex)
                {
                    // We might have thrown this exception in our code to retry on it.
                    // Check if we have a pending exception from our DB code. Thow an AggregateException if we do.
                    if (dispatchInfo != null)
                    {
                        Tracer.Error($"Initial exception: {dispatchInfo.SourceException.Message}", this);
                        Tracer.Error($"Subsequent exception: {ex.Message}", this);
                        // Both failures are reported together. An AggregateException is not a
                        // StoreFileResyncException, so the policy does not retry it.
                        throw new AggregateException(dispatchInfo.SourceException, ex);
                    }

                    throw;
                }

                // Rethrows the delegate's exception with its original stack trace, after any
                // upload has completed.
                dispatchInfo?.Throw(); //no need to retry if DB code has error

            }, policyContextData, cancellationToken);
        }


        /// <summary>
        /// Deletes temporary blacklist file, sets null to blacklist file site, and re-downloads file.
        /// </summary>
        private void ResyncBlacklistDb(CancellationToken cancellationToken)
        {
            // After this, both the file and blackListFileSite are cleared, so
            // FetchOrCreateBlacklistDatabase takes the absent-file path and downloads a fresh copy
            // and cache.
            if (File.Exists(blackListFileSite.TemporaryFileLocationPath))
            {
                File.Delete(blackListFileSite.TemporaryFileLocationPath);
            }

            Tracer.Warn($"Deleted Blacklist DB at: {blackListFileSite.TemporaryFileLocationPath}, will re-download", this);

            blackListFileSite = null;
            FetchOrCreateBlacklistDatabase(cancellationToken);
        }

        /// <summary>
        /// Creates retry policy that retries upload up to ten times, using decorrelated jitter as the backoff algorithm
        /// with a median first attempt delay of 100 milliseconds, resyncing the blacklist before each retry.
        /// </summary>
        private Polly.Policy CreateUploadBlacklistDbRetryPolicy()
        {
            // Only StoreFileResyncException is retried. Any other exception, or a resync conflict
            // after the last retry, reaches the caller.
            return Polly.Policy
                        .Handle<StoreFileResyncException>()
                        .WaitAndRetry(
                        Polly.Contrib.WaitAndRetry.Backoff.DecorrelatedJitterBackoffV2(medianFirstRetryDelay: TimeSpan.FromMilliseconds(100), retryCount: 10),
                        (ex, nextDelay, attempt, context) =>
                        {
                            Tracer.Warn("Error while trying to put " + blackListFileSite.TemporaryFileLocationPath, ex, this);
                            // The onRetry callback has no token parameter of its own, so it reads
                            // the caller's token from the context set up in
                            // UploadBlacklistDatabaseWithRetries.
                            var cancellationToken = (CancellationToken)context[policyContextKeyCancellationToken];
                            ResyncBlacklistDb(cancellationToken);
                        });
        }

        /// <summary>
        /// Wraps AddNewLinkedBlocks in the upload-and-retry path and logs any failure as fatal
        /// before rethrowing it.
        /// </summary>
        public void UploadNewLinkedBlocks(
            IDictionary<EntityIdentifier, IList<BlockBlack>> entitiesBadBlocks,
            CancellationToken cancellationToken)
        {
            try
            {
                UploadBlacklistDatabaseWithRetries(bldb => AddNewLinkedBlocks(bldb, entitiesBadBlocks), cancellationToken);
            }
            catch (Exception ex)
            {
                Tracer.Fatal("Exception occurred while updating blacklist", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Inserts each entity and a link row for each of its bad blocks in one transaction. An
        /// empty dictionary returns false, so no upload is triggered. Any insert failure is logged
        /// and rethrown without a commit.
        /// </summary>
        private bool AddNewLinkedBlocks(BlacklistDatabase bldb,
            IDictionary<EntityIdentifier, IList<BlockBlack>> entitiesBadBlocks)
        {
            if (entitiesBadBlocks.Count == 0)
            {
                return false;
            }

            using (var transaction = bldb.StartTransaction())
            {
                try
                {
                    foreach (var entityAndItsBadBlock in entitiesBadBlocks)
                    {
                        // InsertEntity returns the database id that the link rows for this entity
                        // refer to.
                        var entityId = bldb.InsertEntity(entityAndItsBadBlock.Key);
                        foreach (var foundBadBlock in entityAndItsBadBlock.Value)
                        {
                            bldb.InsertLinkBlock(foundBadBlock, entityId);
                        }
                    }

                    transaction.Commit();
                    return true;
                }
                catch (Exception ex)
                {
                    Tracer.Fatal("An error occurred while inserting black blocks in blacklist db. Rollback called.", ex, this);
                    throw;
                }
            }
        }

        /// <summary>
        /// Adds unlinked blacklist entries by PPF id, address and checksum in one transaction. The
        /// delegate returns true even for an empty list, so the file is still uploaded.
        /// </summary>
        public void UploadNewUnlinkedBlocks(IList<BlockBlack> blackBlocks, CancellationToken cancellationToken)
        {
            try
            {
                UploadBlacklistDatabaseWithRetries(bldb =>
                {
                    using (var transaction = bldb.StartTransaction())
                    {
                        try
                        {
                            foreach (var blackBlock in blackBlocks)
                            {
                                bldb.InsertBlock(blackBlock.PPFId, blackBlock.BlockAddress, blackBlock.PlaintextChecksum);
                            }

                            transaction.Commit();
                            return true;
                        }
                        catch (Exception ex)
                        {
                            Tracer.Fatal("An error occurred while inserting black blocks in blacklist. Rollback called", ex,
                                this);
                            throw;
                        }
                    }
                }, cancellationToken);
            }
            catch (Exception ex)
            {
                Tracer.Fatal("Exception occurred while updating blacklist", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Returns the input without the blocks whose checksum, PPF id and address match a
        /// blacklist entry. The lookup narrows candidates by checksum first. Enumerable.Except also
        /// drops duplicate blocks from the result, and an empty blacklist returns the input list
        /// itself.
        /// </summary>
        public IList<TrackBlockInfo> RemoveBlackBlocksFromList(IList<TrackBlockInfo> blocks)
        {
            if (blackBlocks == null)
            {
                throw new InvalidOperationException("Blacklist is not initialized");
            }

            if (blackBlocks == null || blackBlocks.Count == 0)
            {
                return blocks;
            }

            var matchedBlocks = new List<TrackBlockInfo>();

            foreach (var block in blocks)
            {
                // An unknown checksum yields an empty group, so blocks with no blacklist entry are
                // never added to matchedBlocks.
                foreach (var blackBlock in badBlocksLookupByChecksum[block.PlaintextChecksum])
                {
                    if (blackBlock.PPFId == block.PPFId && blackBlock.BlockAddress.Equals(block.BlockAddress))
                    {
                        matchedBlocks.Add(block);
                    }
                }
            }

            return blocks.Except(matchedBlocks).ToList();
        }

        /// <summary>
        /// Deletes the database entries selected by the predicate, then removes affected-entity
        /// records, all in one transaction, and returns the number deleted. It returns 0 without
        /// opening a transaction when the in-memory blacklist is empty, even if the database itself
        /// has entries.
        /// </summary>
        private long RemoveBlocksFromBlacklist(BlacklistDatabase bldb, Func<BlockBlack, bool> predicate)
        {
            if (blackBlocks == null)
            {
                throw new InvalidOperationException("Blacklist is not initialized");
            }

            long numberOfBlocksModified = 0;

            if (blackBlocks.Count == 0)
            {
                return numberOfBlocksModified;
            }

            using (var transaction = bldb.StartTransaction())
            {
                try
                {
                    numberOfBlocksModified = bldb.DeleteMatchingBlocks(predicate);

                    bldb.RemoveAffectedEntities();

                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    // An explicit rollback undoes the partial delete before the exception is
                    // logged and rethrown.
                    transaction.Rollback();
                    Tracer.Fatal("An error occurred while updating black blocks in blacklist db. Rollback called.", ex,
                        this);
                    throw;
                }
            }
            return numberOfBlocksModified;
        }

        /// <summary>
        /// Requires a loaded blacklist. It writes one log message with a line per entry, using each
        /// entry's string form.
        /// </summary>
        public void LogBlackBlocks()
        {
            if (blackBlocks.Count == 0)
            {
                Tracer.Debug("Blacklist is empty", this);
                return;
            }

            var sb = new StringBuilder($"Logging blacklist. Entries: {blackBlocks.Count}\n\n");

            foreach (var blackBlock in blackBlocks)
            {
                sb.Append(blackBlock);
                sb.Append("\n");
            }

            Tracer.Info(sb.ToString(), this);
        }

        /// <summary>
        /// Decides whether a block can be restored. The first healed entry with the same checksum
        /// redirects the block to the good copy and returns true. Otherwise it returns false only
        /// if an unhealed entry has the block's own PPF and address. Example: one unhealed entry
        /// with the same checksum at another address returns true and leaves the block unchanged.
        /// </summary>
        public bool TryHealBlockForRestore(BlockInfo block)
        {
            if (blackBlocks.Count == 0)
            {
                return true;
            }

            var success = true;

            foreach (var blackBlock in badBlocksLookupByChecksum[block.SharedBlock.PlaintextChecksum])
            {
                if (blackBlock.IsHealed)
                {
                    Tracer.Debug($"Block was found in black block list in a healed state", blackBlock, this);
                    // The replacement location keeps the block's checksum but takes the good PPF
                    // and address recorded when the entry was healed.
                    block.SharedBlock.Location = new PPFBlockLocation
                    {
                        PPFId = blackBlock.GoodPPFId,
                        Address = blackBlock.GoodBlockAddress,
                        PlaintextChecksum = block.SharedBlock.PlaintextChecksum
                    };
                    return true;
                }

                // The block's location must be a PPFBlockLocation. The cast throws for any other
                // type.
                var blockLocation = (PPFBlockLocation)block.SharedBlock.Location;
                if (blackBlock.PPFId == blockLocation.PPFId && blackBlock.BlockAddress.Equals(blockLocation.Address))
                {
                    Tracer.Debug($"Block found in Blacklist", blackBlock, this);
                    success = false;
                }
            }

            return success;
        }

        /// <summary>
        /// Compares a block about to be used with blacklist entries that share its checksum.
        /// Entries are expected to be unique per PPF and address, because SingleOrDefault throws
        /// when more than one matches.
        /// </summary>
        public void ProcessBlockAgainstBlacklist(BlockInfo block)
        {
            var badBlocks = badBlocksLookupByChecksum[block.SharedBlock.PlaintextChecksum].ToList();

            if (badBlocks.Count == 0)
            {
                return;
            }

            var blockLocation = (PPFBlockLocation)block.SharedBlock.Location;

            var matchedBlock = badBlocks.SingleOrDefault(bb => bb.PPFId == blockLocation.PPFId && bb.BlockAddress.Equals(blockLocation.Address));

            if (matchedBlock == null)
            {
                // No entry sits at this block's own PPF and address, so the block is a separate
                // copy of content that is bad elsewhere. HealBlacklistBlocks records this location
                // as the good copy.
                HealBlacklistBlocks(block, badBlocks);                         
            }
            else
            {
                Tracer.Debug("Matched blocks detail", new Dictionary<string, object> { { "SourceBlock", block }, { "Bad Block", matchedBlock } }, this);
                if (matchedBlock.IsHealed)
                {
                    Tracer.Debug("Healing source block", this);
                    //this is a block we've previously found bad in a previous Increment, but it has since been healed in the latest copy
                    blockLocation.PPFId = matchedBlock.GoodPPFId;
                    blockLocation.Address = matchedBlock.GoodBlockAddress;
                }
                else
                {
                    Tracer.Debug("Treating block again to heal it later", block, this);
                    //this is a block we previously healed with a copy of it in a happier place,
                    //but what we have here is back to being corrupt and needs healing all over again
                    block.NeedsTreatment = true;
                    // Clearing the location and resetting the action, dedup lookup and
                    // sanity-check states sends the block through treatment again from the start.
                    block.SharedBlock.Location = null;
                    block.SharedBlock.ActiveState = BlockShared.ActionStatus.Initial;
                    block.SharedBlock.DedupLookupState = BlockShared.LookupState.Initial;
                    block.SharedBlock.SanityChecked = false;

                    if (HealingMode == HealingMode.Always)
                    {
                        block.SharedBlock.FirstUsed = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Records the block's current location as the good copy for every unhealed entry with its
        /// checksum. Each entry is recorded at most once per operation, under the set's lock.
        /// Returns true if at least one entry was newly recorded. Without a candidate list, the
        /// checksum lookup supplies one.
        /// </summary>
        public bool HealBlacklistBlocks(BlockInfo block, IEnumerable<BlockBlack> badBlocksThatMatchChecksum = null)
        {
            if (badBlocksThatMatchChecksum == null)
            {
                badBlocksThatMatchChecksum = badBlocksLookupByChecksum[block.SharedBlock.PlaintextChecksum];
            }

            var success = false;
            foreach (var badBlock in badBlocksThatMatchChecksum)
            {
                if (badBlock.IsHealed)
                {
                    // Entries that are already healed keep their existing good location.
                    continue;
                }

                lock (blocksHealedByThisOperation)
                {
                    // HashSet.Add returns false for an entry already healed in this operation, so
                    // a second good copy found later does not overwrite the first.
                    if (blocksHealedByThisOperation.Add(badBlock))
                    {
                        Tracer.Debug("Good block", block, this);
                        // The good location is written onto the shared BlockBlack object, which
                        // the in-memory list and lookup also hold. It reaches the database only
                        // when UpdateBlocksToHealed runs.
                        var goodLocation = (PPFBlockLocation)block.SharedBlock.Location;
                        badBlock.GoodPPFId = goodLocation.PPFId;
                        badBlock.GoodBlockAddress = goodLocation.Address;
                        Tracer.Debug("Healed bad block", badBlock, this);
                        success = true;
                    }
                    else
                    {
                        Tracer.Debug("Bad block is already in BlocksHealedByThisBackup", this);
                    }
                }
            }

            return success;
        }

        public void UploadHealedBlocks(CancellationToken cancellationToken)
        {
            // Writes this operation's healed entries. Nothing is uploaded when none were healed,
            // unless the schema was upgraded.
            UploadBlacklistDatabaseWithRetries(bldb => UpdateBlocksToHealed(bldb), cancellationToken);
        }

        /// <summary>
        /// Applies the subclass's healed update for each entry healed in this operation and removes
        /// affected-entity records, all in one transaction. Returns false when nothing was healed.
        /// Any failure is rolled back and rethrown.
        /// </summary>
        private bool UpdateBlocksToHealed(BlacklistDatabase bldb)
        {
            if (blocksHealedByThisOperation.Count == 0)
            {
                return false;
            }

            using (var transaction = bldb.StartTransaction())
            {
                try
                {
                    foreach (var blockHealed in blocksHealedByThisOperation)
                    {
                        UpdateBlocksToHealedCore(bldb, blockHealed);
                    }

                    bldb.RemoveAffectedEntities();

                    transaction.Commit();
                    return true;
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    Tracer.Fatal("An error occurred while updating black blocks in blacklist db. Rollback called.", ex,
                        this);
                    throw;
                }
            }
        }

        /// <summary>
        /// Yields the checksum of each group that still has at least one unhealed entry. Example: a
        /// group with one healed and one unhealed entry is yielded, and a group with only healed
        /// entries is not. Because this is an iterator, the not-fetched check runs on first
        /// enumeration, not at call time.
        /// </summary>
        public IEnumerable<byte[]> GetBadBlockChecksumsThatCanBeHealed()
        {
            if (badBlocksLookupByChecksum == null)
            {
                throw new InvalidOperationException("Blacklist was not fetched");
            }

            foreach (var badBlocksGrouping in badBlocksLookupByChecksum)
            {
                if (badBlocksGrouping.Any(badBlock => !badBlock.IsHealed))
                {
                    yield return badBlocksGrouping.Key;
                }
            }
        }

        /// <summary>
        /// Updates the affected-version records of one entity from its lifespan and mapping files
        /// and returns true when any version was updated. An entity with no database id returns
        /// false, with the transaction disposed uncommitted.
        /// </summary>
        private bool DiscoverAffectedBadBlockRangeForEntity(BlacklistDatabase bldb, EntityIdentifier entity, string lifespanPath,
            string mappingPath)
        {
            try
            {
                using (var transaction = bldb.StartTransaction())
                {
                    var entityId = bldb.GetEntityId(entity);
                    if (!entityId.HasValue)
                    {
                        return false;
                    }

                    var badBlocksAffectedCount = bldb.GetBadBlocksAffectedCountForEntity(entityId.Value);

                    var totalQueryTime = System.Diagnostics.Stopwatch.StartNew();
                    var numberLifespanVersionsUpdated = bldb.UpdateAffectedEntityFromLifespan(entityId.Value, lifespanPath, badBlocksAffectedCount);
                    // One stopwatch times both queries. The mapping time is the total elapsed
                    // minus the lifespan time.
                    var lifeSpanQueryTime = totalQueryTime.Elapsed;
                    var numberMappingVersionsUpdated = bldb.UpdateAffectedEntityFromMapping(entityId.Value, mappingPath, badBlocksAffectedCount);
                    var mappingQueryTime = totalQueryTime.Elapsed - lifeSpanQueryTime;

                    transaction.Commit();

                    totalQueryTime.Stop();

                    var totalNumberOfVersionsUpdated = numberLifespanVersionsUpdated + numberMappingVersionsUpdated;

                    Tracer.Debug("Updated affected bad blocks for entity",
                        new Dictionary<string, object>
                        {
                            { "Lifespan found and updated", numberLifespanVersionsUpdated },
                            { "Mapping found and updated", numberMappingVersionsUpdated },
                            { "Total affected versions", badBlocksAffectedCount },
                            { "Lifespan query time taken", lifeSpanQueryTime },
                            { "Mapping query time taken", mappingQueryTime },
                            { "Total query time taken", totalQueryTime.Elapsed }
                        }, this);
                    // Example: 10 affected, 6 found in the lifespan and 3 in the mapping gives a
                    // warning that 1 was not updated. 7 and 5 give 12, which is more than 10, and
                    // the overlap warning.
                    if (totalNumberOfVersionsUpdated < badBlocksAffectedCount)
                    {
                        Tracer.Warn($"{badBlocksAffectedCount - totalNumberOfVersionsUpdated} blocks could not be updated since they were not found in the latest lifespan or mapping", this);
                    }
                    else if (totalNumberOfVersionsUpdated > badBlocksAffectedCount)
                    {
                        Tracer.Warn("Some blocks where found in both lifespan and mapping", this);
                    }

                    return totalNumberOfVersionsUpdated > 0;
                }
            }
            catch (Exception ex)
            {
                Tracer.Warn("Failed to update affected entities", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Groups bad blocks by every entity that the link master says references them. A block
        /// used by two entities is listed under both, and entities with no bad blocks do not
        /// appear. Example: block A used by E1 and E2 and block B used by E1 gives E1 with [A, B]
        /// and E2 with [A].
        /// </summary>
        private IDictionary<EntityIdentifier, IList<BlockBlack>> FindAffectedEntitiesForBlocks(IEnumerable<BlockBlack> blackBlocks, string linkMasterPath)
        {
            var entitiesBadBlocks = new Dictionary<EntityIdentifier, IList<BlockBlack>>();
            using (var linkMaster = new LinkMaster(linkMasterPath))
            {
                linkMaster.Open(FileMode.Open);
                
                foreach (var badBlock in blackBlocks)
                {
                    foreach (var entity in linkMaster.GetEntitiesForBlock(badBlock))
                    {
                        if (!entitiesBadBlocks.TryGetValue(entity, out var badBlocks))
                        {
                            badBlocks = new List<BlockBlack>();
                            entitiesBadBlocks.Add(entity, badBlocks);
                        }

                        badBlocks.Add(badBlock);
                    }
                }
            }

            return entitiesBadBlocks;
        }

        public void UploadRemovedAffectedEntity(EntityIdentifier entity, CancellationToken cancellationToken)
        {
            // Whether an upload happens depends on the bool that RemoveAffectedEntity returns.
            UploadBlacklistDatabaseWithRetries(bldb => bldb.RemoveAffectedEntity(entity), cancellationToken);
        }

        /// <summary>
        /// Refreshes the local copy if needed, then reads the affected entities into a list before
        /// the database is disposed.
        /// </summary>
        public IList<AffectedEntity> GetAffectedEntities(CancellationToken cancellationToken)
        {
            using (var bldb = new BlacklistDatabase(FetchOrCreateBlacklistDatabase(cancellationToken)))
            {
                bldb.Open(FileMode.Open);
                return bldb.GetAffectedEntities().ToList();
            }
        }

        /// <summary>
        /// Removes this entity's link to each given block where one exists, and uploads only if at
        /// least one link was removed. An unknown entity, or a database with no blocks, returns
        /// false before commit.
        /// </summary>
        public void UploadUnlinkedBlackBlocks(EntityIdentifier entity, IEnumerable<BlockInfo> blocksToUnlink, CancellationToken cancellationToken)
        {
            UploadBlacklistDatabaseWithRetries(bldb =>
            {
                long unlinkCount = 0;

                using (var transaction = bldb.StartTransaction())
                {
                    var entityId = bldb.GetEntityId(entity);
                    if (!entityId.HasValue)
                    {
                        return false;
                    }

                    if (bldb.GetBlockCount() == 0)
                    {
                        Tracer.Verbose("No black blocks found in the blacklist, skipping unlink", this);
                        return false;
                    }

                    foreach (var block in blocksToUnlink)
                    {
                        if (bldb.UnlinkBlockFromEntityIfFound(block, entityId.Value))
                        {
                            unlinkCount++;
                        }
                    }
                    transaction.Commit();
                }
                Tracer.Trace($"Unlinked {unlinkCount} blocks for entity", this);
                return unlinkCount > 0;
            }, cancellationToken);
        }

        public void UploadHealedAndDiscoveredAffectedBadBlocks(EntityIdentifier entity, string lifespanPath,
            string mappingPath,
            CancellationToken cancellationToken)
        {
            // The healed update runs first. Discovery is the left operand of the condition, so it
            // always runs too, and the vacuum happens only when either step changed something.
            UploadBlacklistDatabaseWithRetries(bldb =>
            {
                var blocksHealed = UpdateBlocksToHealed(bldb);
                if (DiscoverAffectedBadBlockRangeForEntity(bldb, entity, lifespanPath, mappingPath) || blocksHealed)
                {
                    PerformPeriodicVacuum(bldb);
                    return true;
                }

                return false;
            }, cancellationToken);
        }

        /// <summary>
        /// Scans one PPF's blocks and blacklists those that fail verification. Returns true when
        /// any bad block was found, and also when the scan stops at BlackBlockMax. Resume position,
        /// last full-scan time and duration are saved to the PPF's continuation file on every exit
        /// path.
        /// </summary>
        public bool VerifyPpfAndUpdateBlacklist(AnalyzePpfParameters parameters)
        {
            if (parameters == null)
            {
                throw new ArgumentNullException(nameof(parameters));
            }

            if (parameters.PPFMonitorInfo == null)
            {
                throw new ArgumentNullException(nameof(parameters), $"{nameof(parameters.PPFMonitorInfo)} is null");
            }

            Tracer.Info($"Starting verification for PPF {parameters.PPFId}", parameters, this);

            // A PPF whose monitor state is not awaiting a scan is skipped, and its continuation
            // file is left unchanged.
            if (!parameters.PPFMonitorInfo.PPFMonitorState.AwaitingScan())
            {
                Tracer.Info($"Skipping scan for PPF {parameters.PPFId} as it is not awaiting a scan (monitor state: {parameters.PPFMonitorInfo.PPFMonitorState})", this);
                return false;
            }

            var continuationInfo = DownloadHealthMonitorContinuationFile(parameters.PPFId, parameters.CancellationToken);
            long startFromLinkMasterBlock = continuationInfo.NextLinkMasterBlockToProcess;
            var lastPpfFullScanUtc = continuationInfo.LastPpfFullScan;
            var previousDuration = continuationInfo.PrevTotalDuration;

            // Example: last full scan at 10:00 UTC with a 24-hour IdleTimeBeforeRerun skips every
            // call before 10:00 UTC the next day. A PPF never fully scanned has no next time and
            // always runs.
            var nextScheduledScan = lastPpfFullScanUtc?.Add(IdleTimeBeforeRerun);
            if (nextScheduledScan != null && nextScheduledScan > DateTime.UtcNow)
            {
                Tracer.Info($"Skipping scan for PPF {parameters.PPFId} as it was scanned recently",
                    new Dictionary<string, object> { { "Last scanned", lastPpfFullScanUtc.Value.ToLocalTime() }, { "Next scan", nextScheduledScan.Value.ToLocalTime() } }, this);
                return false;
            }

            var corruptedBlocks = new List<BlockBlack>();

            // Loads the blacklist cache, which IsBlockInBlacklistAndHealed reads for each failed
            // block.
            FetchOrCreateBlacklistDatabase(parameters.CancellationToken);

            string linkMasterPath = null;

            var fileMetadata = new FileMetadata(FileCategory.LinkMaster, new IdPayload(parameters.PPFId));
            linkMasterPath = localFolderPathProvider.GetFilePath(fileMetadata);
            Tracer.Trace($"Downloaded linkMaster for PPF {parameters.PPFId} to {linkMasterPath}", this);
            store.FetchFile(new FileSite { TemporaryFileLocationPath = linkMasterPath, FileInfo = fileMetadata }, parameters.CancellationToken);

            parameters.CancellationToken.ThrowIfCancellationRequested();

            ProgressTracer progressTracer = null;
            try
            {
                Tracer.Info($"Verifying PPF {parameters.PPFId}", this);
                using (var context = new CheckBlockHeaderAndPayloadContext())
                using (var db = new LinkMaster(linkMasterPath))
                {
                    db.Open(FileMode.Open);

                    var numberOfBlocks = db.GetNumberOfBlocks();
                    Tracer.Info($"Found {numberOfBlocks} blocks in the LinkMaster", this);

                    // A stored resume point at or past the end, for example after the link master
                    // shrank, restarts the scan from the first block.
                    if (numberOfBlocks <= startFromLinkMasterBlock)
                    {
                        startFromLinkMasterBlock = 0;
                        Tracer.Info($"There are less blocks than the StartFromLinkMasterBlock; {startFromLinkMasterBlock}, resetting to 0", this);
                    }

                    // The previous duration describes a partial run that this scan continues, so
                    // it is dropped when starting from the beginning.
                    if (startFromLinkMasterBlock == 0)
                    {
                        //Starting from 0 invalidates previous duration
                        previousDuration = null;
                    }

                    progressTracer = new ProgressTracer("BHM Progress", numberOfBlocks, TimeSpan.FromMinutes(1), null, startFromLinkMasterBlock, previousDuration);

                    foreach (var block in db.GetOrderedBlocks(startFromLinkMasterBlock))
                    {
                        parameters.CancellationToken.ThrowIfCancellationRequested();

                        try
                        {
                            blockManager.VerifyBlockData(context, block, parameters.Mode);
                        }
                        catch (Exception ex)
                        {
                            // Called before the healed check, so the subclass sees every failure,
                            // including ones that are then skipped.
                            var exceptionMessage = CheckExceptionForBlock(ex, parameters.PPFId);

                            // A failing block that already has a healed entry is not recorded
                            // again. It also skips the progress and position increments below.
                            if (IsBlockInBlacklistAndHealed(block))
                            {
                                continue;
                            }

                            corruptedBlocks.Add(new BlockBlack { PPFId = parameters.PPFId, BlockAddress = ((PPFBlockLocation)block.Location).Address, PlaintextChecksum = block.PlaintextChecksum });
                            Tracer.Warn($"Bad block #{corruptedBlocks.Count}{exceptionMessage}", block, ex, this);

                            if (corruptedBlocks.Count >= parameters.BlackBlockMax)
                            {
                                Tracer.Warn(string.Format("Too many corrupted blocks, stopping verification: {0} blocks", corruptedBlocks.Count), this);
                                // Returning here leaves the position at the failing block, because
                                // it was not incremented, and leaves the last full-scan time
                                // unchanged. The finally block saves both, so the next run starts
                                // again at this block.
                                return true;
                            }
                        }

                        if (progressTracer != null)
                        {
                            ++progressTracer.CurrentProgress;
                        }
                        ++startFromLinkMasterBlock;
                    }
                }
                // Reached only when every block was visited. The scan then counts as complete, and
                // the next run starts from 0.
                lastPpfFullScanUtc = DateTime.UtcNow;
                startFromLinkMasterBlock = 0; //Startpoint can be reset once we have done a full scan
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged and not rethrown. The finally block saves the current
                // position, so the next run resumes from the first block not yet checked.
                Tracer.Warn("Health monitor operation canceled", this);
            }
            catch (Exception ex)
            {
                Tracer.Fatal("Error during PPF verification: ", ex, this);
                throw;
            }
            finally
            {
                if (progressTracer != null)
                {
                    // The elapsed time is saved as the previous duration, so a resumed run's
                    // progress tracer can continue from it.
                    previousDuration = progressTracer.StopProgress();
                }

                if (corruptedBlocks.Count > 0)
                {
                    // Corrupted blocks are removed from the dedup service's tracking inside Start
                    // and StopUntracking. StopUntracking runs even if the untracking fails.
                    StartUntracking();
                    var progressBar = new ProgressTracer("Untracking", corruptedBlocks.Count);
                    try
                    {
                        UntrackBlocksFromDedupService(corruptedBlocks, progressBar);
                        progressBar.StopProgress();
                    }
                    finally
                    {
                        StopUntracking();
                    }

                    var entitiesBadBlocks = FindAffectedEntitiesForBlocks(corruptedBlocks, linkMasterPath);
                    // Uses CancellationToken.None so that the found blocks are still uploaded
                    // after the scan was cancelled.
                    UploadNewLinkedBlocks(entitiesBadBlocks, CancellationToken.None);
                }

                blockManager.CloseReadOnlyPPFs();

                continuationInfo = new PPFContinuationInfo(parameters.PPFId, startFromLinkMasterBlock, lastPpfFullScanUtc, previousDuration);
                UploadHealthMonitorContinuationFile(continuationInfo);

                // The link master copy is deleted from the temp folder after every run, so each
                // scan downloads a fresh one.
                if (File.Exists(linkMasterPath))
                {
                    File.Delete(linkMasterPath);
                }
            }

            return corruptedBlocks.Count > 0;
        }

        /// <summary>
        /// True when an entry with the block's checksum has the same block address and is healed.
        /// Only the checksum and address are compared here.
        /// </summary>
        private bool IsBlockInBlacklistAndHealed(BlockShared block)
        {
            foreach (var blackBlock in badBlocksLookupByChecksum[block.PlaintextChecksum])
            {
                if (((PPFBlockLocation)block.Location).Address.Equals(blackBlock.BlockAddress) && blackBlock.IsHealed)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Writes a continuation with position 0 and no last scan time or duration. The next
        /// VerifyPpfAndUpdateBlacklist call therefore skips the idle-time check and scans from the
        /// start.
        /// </summary>
        public void TriggerPPFFullScan(int ppfId)
        {
            Tracer.Info($"Triggering full scan for PPF {ppfId}", this);
            var continuationInfo = new PPFContinuationInfo(ppfId, 0, null, null);
            UploadHealthMonitorContinuationFile(continuationInfo);
        }

        public void StartUntracking()
        {
            dedupService.StartUntracking();
        }

        /// <summary>
        /// A failure here is logged as a warning and swallowed, so callers and finally blocks
        /// continue.
        /// </summary>
        public void StopUntracking()
        {
            try
            {
                dedupService.StopUntracking();
            }
            catch (Exception ex)
            {
                Tracer.Warn("Failed to stop untracking blocks, this can cause a rebuild", ex, this);
            }
        }

        /// <summary>
        /// Untracks a batch found outside a full scan without calling Start or StopUntracking.
        /// Errors are logged and swallowed, and an empty list returns at once.
        /// </summary>
        public void UntrackCorruptedBlockBatch(IList<BlockBlack> corruptedBlocks, BackupOperationDescriptor backupDescriptor, EntityIdentifier entity, CancellationToken cancellationToken)
        {
            if (corruptedBlocks.Count == 0)
            {
                return;
            }

            Tracer.Info($"Untracking {corruptedBlocks.Count} blocks from DedupService", this);
            try
            {
                UntrackBlocksFromDedupService(corruptedBlocks, null);
            }
            catch (Exception ex)
            {
                Tracer.Error("An error occurred while untracking blocks", ex, this);
            }
        }

        /// <summary>
        /// Sends the checksums to the dedup service in batches of 128, each wrapped as a
        /// checksum-only TrackBlockInfo. Example: 300 blocks go as 128, 128 and 44, and the
        /// progress tracer, if given, advances by each batch's size.
        /// </summary>
        protected void UntrackBlocksFromDedupService(IList<BlockBlack> blackBlocks, IProgressTracer progressTracer)
        {
            Tracer.Info($"Start untracking {blackBlocks.Count()} blocks", this);
            foreach (var blackBlockBatch in
                blackBlocks.Select(blackBlock => new TrackBlockInfo(blackBlock.PlaintextChecksum)).Batch(128))
            {
                dedupService.UntrackBlocks(blackBlockBatch);
                if (progressTracer != null)
                {
                    progressTracer.CurrentProgress += blackBlockBatch.Count();
                }
            }
        }

        /// <summary>
        /// The legacy blacklist file is returned as the migration content unchanged, opened
        /// read-only with read sharing.
        /// </summary>
        private System.IO.Stream MigrateBlacklist(FileSite oldFileSite)
        {
            return new FileStream(oldFileSite.TemporaryFileLocationPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        /// <summary>
        /// The legacy health-monitor file holds one dictionary of continuation info for all PPFs.
        /// Only this PPF's entry is written to the new per-PPF file, and the stream is rewound for
        /// reading. Returns null when the PPF has no entry. A partly written output stream is
        /// disposed if anything fails.
        /// </summary>
        private System.IO.Stream MigrateHealthMonitor(FileSite oldFileSite, FileSite newFileSite, int ppfId)
        {
            ContinuationInfo continuationInfo;
            FileStream outputStream = null;
            try
            {
                using (var oldFileStream = new FileStream(oldFileSite.TemporaryFileLocationPath, FileMode.Open,
                    FileAccess.Read, FileShare.Read))
                {
                    oldFileStream.Position = 0;
                    continuationInfo = JsonSerializerHelper.DeserializeFromStream<ContinuationInfo>(oldFileStream);
                }

                if (continuationInfo.AllPPFContinuationInfo.TryGetValue(ppfId,
                    out PPFContinuationInfo ppfContinuationInfo))
                {
                    outputStream = new FileStream(newFileSite.TemporaryFileLocationPath, FileMode.Create,
                        FileAccess.ReadWrite,
                        FileShare.Read);
                    JsonSerializerHelper.SerializeToStream(ppfContinuationInfo, outputStream);
                    outputStream.Position = 0;
                }
            }
            catch
            {
                outputStream?.Dispose();
                throw;
            }

            return outputStream;
        }

        /// <summary>
        /// Lets the store fetch the current blacklist or migrate the legacy one into
        /// blackListFileSite. blackListFileSite must already be set, which
        /// FetchOrCreateBlacklistDatabase ensures.
        /// </summary>
        private bool FetchBlacklistDb(CancellationToken cancellationToken)
        {
            FileMetadata oldFileIdentifier = new FileMetadata(FileCategory.LegacyBlacklistDatabase, new EmptyPayload());
            FileSite oldFileSite = new FileSite { FileInfo = oldFileIdentifier, TemporaryFileLocationPath = localFolderPathProvider.GetFilePath(oldFileIdentifier) };

            return store.TryFetchOrMigrateFile(oldFileSite, blackListFileSite, () => MigrateBlacklist(oldFileSite), cancellationToken);
        }

        /// <summary>
        /// Loads this PPF's continuation info. If the store has neither the per-PPF file nor a
        /// migratable legacy entry, it returns a fresh record at position 0 with no last scan or
        /// duration, so the PPF is scanned from the start.
        /// </summary>
        public PPFContinuationInfo DownloadHealthMonitorContinuationFile(int ppfId, CancellationToken cancellationToken)
        {
            Tracer.Debug("Fetching Health Monitor Continuation", this);

            FileMetadata oldFileIdentifier = new FileMetadata(FileCategory.HealthMonitorInformation, new EmptyPayload());
            FileSite oldFileSite = new FileSite { FileInfo = oldFileIdentifier, TemporaryFileLocationPath = localFolderPathProvider.GetFilePath(oldFileIdentifier) };

            FileMetadata fileMetadata = new FileMetadata(FileCategory.PPFHealthMonitorInformation, new IdPayload(ppfId));
            FileSite fileSite = new FileSite { FileInfo = fileMetadata, TemporaryFileLocationPath = localFolderPathProvider.GetFilePath(fileMetadata) };

            if (store.TryFetchOrMigrateFile(oldFileSite, fileSite, () => MigrateHealthMonitor(oldFileSite, fileSite, ppfId), cancellationToken))
            {
                var blob = JsonSerializerHelper.DeserializeFromFile<PPFContinuationInfo>(fileSite.TemporaryFileLocationPath);
                return blob;
            }
            else
            {
                return new PPFContinuationInfo(ppfId, 0, null, null);
            }
        }

        protected void UploadHealthMonitorContinuationFile(PPFContinuationInfo continuationInfo)
        {
            // The continuation info is serialized to memory and rewound to position 0, so the
            // store reads it from the beginning.
            using (var bldb = new System.IO.MemoryStream())
            {
                JsonSerializerHelper.SerializeToStream(continuationInfo, bldb);
                bldb.Position = 0;

                var fileSite = new FileSite { FileInfo = new FileMetadata(FileCategory.PPFHealthMonitorInformation, new IdPayload(continuationInfo.PPFId)) };
                // Uses CancellationToken.None, so the resume point is saved even when the scan
                // itself was cancelled.
                store.PutFile(fileSite, bldb, CancellationToken.None, true);
            }
        }

        /// <summary>
        /// Clears the temp folder and then the cached state. If the purge throws, Reset is skipped
        /// and only a warning is logged.
        /// </summary>
        public void PurgeTemporaryFolder()
        {
            try
            {
                localFolderProvider.PurgeTempFolder();
                Reset();
            }
            catch (Exception ex)
            {
                Tracer.Warn("Failed to purge temporary folder", ex, this);
            }
        }

        /// <summary>
        /// Deletes the local blacklist file and clears every cached field, including this
        /// operation's healed set. The next FetchOrCreateBlacklistDatabase then sees a consistent
        /// absent state and downloads again. With no site, the path is null and File.Exists returns
        /// false.
        /// </summary>
        public void Reset()
        {
            Tracer.Debug("Clearing cached blacklist metadata and bad blocks", this);
            var path = blackListFileSite?.TemporaryFileLocationPath;
            if (File.Exists(path))
            {
                Tracer.Trace($"Deleting {blackListFileSite.TemporaryFileLocationPath}", this);
                File.Delete(blackListFileSite.TemporaryFileLocationPath);
            }

            blackListFileSite = null;
            blackBlocks = null;
            badBlocksLookupByChecksum = null;
            blocksHealedByThisOperation.Clear();
        }
        /// <summary>
        /// Opens the database and runs its periodic vacuum with Constants.DefaultVacuumInterval.
        /// </summary>
        public void PerformPeriodicVacuum(BlacklistDatabase bldb)
        {
            bldb.Open(FileMode.Open);
            bldb.PerformPeriodicVacuum(Constants.DefaultVacuumInterval);
        }

        /// <summary>
        /// Updates bad block records to healed in the specified <see cref="BlacklistDatabase"/>.
        /// </summary>
        protected abstract void UpdateBlocksToHealedCore(BlacklistDatabase bldb, BlockBlack block);
        /// <summary>
        /// Returns the text added to the bad-block warning for a failed verification of a block in
        /// the given PPF.
        /// </summary>
        protected abstract string CheckExceptionForBlock(Exception ex, int ppfId);
    }
}
