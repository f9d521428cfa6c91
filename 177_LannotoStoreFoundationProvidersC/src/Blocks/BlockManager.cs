/*
 * Selects, opens and writes to one open PPF for a block store, leaving storage-specific work to
 * derived classes. Callers book a PPF through SelectPPF, which remembers the restricted id and
 * then runs ChoosePPF. ChoosePPF tries existing non-frozen PPFs in the order the derived class
 * sorts them, then falls back to creating unused ids. WriteBlock validates a block, serializes it
 * into rented buffers and passes it to the abstract writer, storing the resulting location on the
 * shared block. DoCapping closes the current PPF and repeats selection with the remembered
 * restricted id, so SelectPPF must have run first.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Factories;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Blocks;
using Lannoto.Store.Contracts.Operations.Maintenance;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Providers.Common.Exceptions;
using Lannoto.Store.Foundation.Providers.Common.PPF;
using Lannoto.Store.Kernel;

namespace Lannoto.Store.Foundation.Providers.Common.Blocks
{
    public abstract class BlockManager : IBlockManager
    {
        /// <summary>
        /// One existing PPF considered during selection, with its statistics and whether the
        /// options list it as frozen for the current realm; RenderTo lets the tracer print
        /// candidate arrays as properties.
        /// </summary>
        protected class PPFCandidate : IRenderableAsProperties
        {
            public readonly int PPFId;
            public readonly IPPFStatistics PPFStatistics;
            public readonly bool IsFrozen;

            public PPFCandidate(int ppfId, IPPFStatistics ppfStatistics, bool isFrozen)
            {
                PPFId = ppfId;
                PPFStatistics = ppfStatistics;
                IsFrozen = isFrozen;
            }

            public void RenderTo(IDictionary<string, object> props)
            {
                props["PPFId"] = PPFId;
                props["PPFStatistics"] = PPFStatistics;
                props["IsFrozen"] = IsFrozen;
            }
        }

        /// <summary>
        /// Set by the first SelectPPF call and never cleared, so every later SelectPPF must pass
        /// the same id; DoCapping reads it and fails if no selection has happened yet.
        /// </summary>
        private int? rememberedRestrictedPPFId;
                /// <summary>
                /// Starts at the options MaxSize and grows by that amount after each failed round
                /// in ChoosePPF; it is not reset between selections, so later selections start from
                /// the raised value.
                /// </summary>
                protected ulong _maxPPFSize;
        protected readonly IBackupOptions _backupOptions;
        private readonly IRealmInfoProvider _realmInfoProvider;
        protected readonly PPFStatisticsManager _ppfStatisticsManager;
        protected readonly IPPFOptions _ppfOptions;
        protected readonly IMemAllocator<byte> _memAllocator;

        public abstract bool CanAddBlockInParallel { get; }
        public abstract bool SanityAndParanoidChecksSupported { get; }

        protected BlockManager(IRealmInfoProvider realmInfoProvider, IMemAllocator<byte> memAllocator,
            PPFStatisticsManager ppfStatisticsManager, IPPFOptions ppfOptions, IBackupOptions backupOptions)
        {
            _realmInfoProvider = realmInfoProvider;
            _memAllocator = memAllocator;
            _ppfStatisticsManager = ppfStatisticsManager;
            _ppfOptions = ppfOptions;
            _backupOptions = backupOptions;
            _maxPPFSize = ppfOptions.MaxSize;
        }

        public abstract int PPFId { get; }
        protected abstract ulong PPFSizeHardLimit { get; }
        protected abstract int MaxNumberOfPPFs { get; }

        protected abstract BlockAddress WriteBlockCore(BlockInfo block, PPFBlockLocation blockLocation,
            ReadOnlySequence<byte> payload, IDisposable disposeAfterWrite);

        /// <summary>
        /// Throws when PPFId is 0, so a PPF must be open before writing; the returned location
        /// pairs the open PPF id and plaintext checksum with the address the derived writer
        /// reports.
        /// </summary>
        protected virtual BlockLocation WriteBlockCore(BlockInfo block)
        {
            if (PPFId == 0)
                throw new NotSupportedException($"Invalid PPF {PPFId}");

            var blockLocation = new PPFBlockLocation
            {
                PPFId = PPFId,
                PlaintextChecksum = block.SharedBlock.PlaintextChecksum
            };
            // The rented buffer lease is passed on as disposeAfterWrite, so the derived writer
            // owns it and must dispose it once the serialized payload is no longer needed.
            var rentedSerializationBuffers = _memAllocator.RentArray(64);
            var payload = BlockSerializer.Serialize(block, rentedSerializationBuffers.Instance);
            blockLocation.Address = WriteBlockCore(block, blockLocation, payload, rentedSerializationBuffers);
            return blockLocation;
        }

        /// <summary>
        /// Accepts only a block whose payload is not yet saved, that is not blank and that needs
        /// treatment; each failed check is traced as fatal before throwing, and nothing is written.
        /// </summary>
        public void WriteBlock(BlockInfo block)
        {
            if (block == null) throw new ArgumentNullException(nameof(block));
            if (block.SharedBlock.IsPayloadSaved)
            {
                Tracer.Fatal("Block payload already saved", block, this);
                throw new InvalidOperationException("Block payload already saved");
            }

            if (block.IsBlank)
            {
                Tracer.Fatal("Block is blank", block, this);
                throw new InvalidOperationException("Block is blank");
            }

            if (!block.NeedsTreatment)
            {
                Tracer.Fatal("Block does not need treatment", block, this);
                throw new InvalidOperationException("Block is blank");
            }

            // The shared block records where its payload went, which DownloadBlockPayload-based
            // reads in derived classes can use later.
            block.SharedBlock.Location = WriteBlockCore(block);
        }

        /// <summary>
        /// Only the currently open PPF can be queried; any other id throws rather than opening it.
        /// </summary>
        public PPFInfo GetPPFInfo(int ppfId)
        {
            if (ppfId != PPFId)
                throw new InvalidOperationException($"Open PPF {PPFId} does not match {ppfId}");

            return GetPPFInfoCore();
        }

        protected abstract PPFInfo GetPPFInfoCore();

        public void CloseAndTruncatePPF(int ppfId)
        {
            if (ppfId != PPFId)
                throw new InvalidOperationException($"Open PPF {PPFId} does not match {ppfId}");
            // Flushing with truncation runs before closing so that pending data is written and the
            // file trimmed while still open.
            FlushPPF(true);
            ClosePPF();
        }

        public virtual IDisposable CreateOptimizationContext()
        {
            return null;
        }

        public void OpenPPF(int ppfId)
        {
            OpenOrCreatePPF(ppfId, false, true);
        }

        public void PopulateBlock(BlockInfo block, CancellationToken cancellationToken)
        {
            // The downloaded payload lease is disposed as soon as deserialization into the block
            // finishes.
            using (var payload = DownloadBlockPayload(block.SharedBlock))
            {
                BlockSerializer.Deserialize(payload.Instance, block);
            }
        }

        public abstract void VerifyBlockData(CheckBlockHeaderAndPayloadContext context, BlockShared block, DataVerificationMode verificationMode);

        protected abstract void FlushPPF(bool truncate);
        protected abstract void ClosePPF();

        public abstract long OptimizePPF(int ppfId, bool flushAndTruncateBeforeOptimize);

        public abstract bool TryConsolidateBlock(BlockInfo block);
        public abstract void HandleCheckpoint(bool endOfBackup);

        public int SelectPPF(int restrictedPPFId)
        {
            // The first call fixes the restricted id; a different value on a later call throws
            // before any PPF is chosen.
            if (rememberedRestrictedPPFId.HasValue)
            {
                if (rememberedRestrictedPPFId.Value != restrictedPPFId)
                {
                    throw new InvalidOperationException(
                                          $"Inconsistent first restricted rdf indicator (was {rememberedRestrictedPPFId.Value} but now is {restrictedPPFId}");
                }
            }
            else
                rememberedRestrictedPPFId = restrictedPPFId;

            // After ChoosePPF succeeds, PPFId reflects the PPF opened by the derived class, and
            // that value is returned.
            ChoosePPF(restrictedPPFId);
            Tracer.Info($"Booked PPF {PPFId}", this);
            return PPFId;
        }

        /// <summary>
        /// Closes the current PPF and books another one with the remembered restricted id; the same
        /// id being chosen again is only warned about, not rejected.
        /// </summary>
        protected void DoCapping()
        {
            var previousPPFId = PPFId;
            
            Tracer.Info($"Capping PPF {previousPPFId}", this);
            ClosePPF();

            Tracer.Info("Selecting a new PPF", this);
            var newPPFId = SelectPPF(rememberedRestrictedPPFId.Value);

            if (previousPPFId == newPPFId)
            {
                Tracer.Warn($"The same PPF {previousPPFId} was selected after capping", this);
            }
        }

        private void ChoosePPF(int restrictedPPFId)
        {
            var maxPPFSizeToTry = PPFSizeHardLimit;

            var iteration = 0;
            // Each call resyncs statistics and checks them against the realm's PPF listing, then
            // yields every PPF except the restricted one, flagged as frozen when the realm's
            // frozen list contains it.
            IEnumerable<PPFCandidate> GetCandidates()
            {
                _ppfStatisticsManager.SyncStatistics();

                var ppfStatisticsCollection = _ppfStatisticsManager.PPFStatisticsCollection;
                VerifyPPFStatistics(ppfStatisticsCollection);
                var frozenPPFs = _ppfOptions.GetFrozenPPFs(_realmInfoProvider.RealmId);
                return _ppfStatisticsManager.PPFStatisticsCollection.Statistics
                    .Where(kvp => kvp.Key != restrictedPPFId)
                    .Select(kvp => new PPFCandidate(kvp.Key, kvp.Value, frozenPPFs.Contains(kvp.Key)));
            }

            // Any PPF id present in statistics but absent from the realm listing is treated as
            // missing; all are traced by name and selection stops with an exception.
            void VerifyPPFStatistics(PPFStatisticsCollection ppfStatisticsCollection)
            {
                var ppfStatIds = ppfStatisticsCollection.Statistics.Keys;
                var allPPFs = _realmInfoProvider.ListPPFs();
                var missingPPFs = ppfStatIds.Except(allPPFs).ToArray();
                if (missingPPFs.Any())
                {
                    var props = new Dictionary<string, object>
                                {
                                    {"All PPFs", ppfStatIds.Select(FormatPPFIdAsHumanReadable)},
                                    {"Missing PPFs", missingPPFs.Select(FormatPPFIdAsHumanReadable)}
                                };
                    Tracer.Error($"There are {missingPPFs.Length} missing PPFs from the backup location", props, this);
                    throw new StoreFoundationException("MissingPPFs");
                }
            }

            string FormatPPFIdAsHumanReadable(int ppfId) => $"PPF {ppfId}";

            do
            {
                Tracer.Info($"Selecting PPF (attempt {++iteration})", new Dictionary<string, object>
                                                                      {
                                                                          {"Restricted PPF", restrictedPPFId},
                                                                          {"Max PPF size", (ulong) _maxPPFSize},
                                                                          {"PPF size hard limit", maxPPFSizeToTry}
                                                                      }, this);

                var candidates = GetCandidates().ToArray();
                Tracer.Debug("All PPF selection candidates", candidates, this);
                // Only non-frozen candidates are passed to the derived filter and sort, so frozen
                // PPFs are never opened for writing here.
                var candidatesToRemove = candidates.Where(candidate => !candidate.IsFrozen);
                var sortedCandidates = FilterAndSortPPFCandidates(candidatesToRemove).ToArray();
                Tracer.Debug("Filtered and sorted PPF selection candidates", sortedCandidates, this);
                // The first candidate that opens returns; a PPFSelectionException skips to the
                // next candidate, while any other exception is logged and rethrown, ending
                // selection.
                foreach (var sortedCandidate in sortedCandidates)
                {
                    try
                    {
                        OpenOrCreatePPF(sortedCandidate.PPFId, false, false);
                    }
                    catch (PPFSelectionException ex)
                    {
                        Tracer.Warn($"Error while opening PPF {sortedCandidate.PPFId}. Reason: {ex.Reason}", this);
                        continue;
                    }
                    catch (Exception ex)
                    {
                        Tracer.Error($"Unexpected error while opening PPF {sortedCandidate.PPFId}", ex, this);
                        throw;
                    }

                    return;
                }

                // Ids for new PPFs come from 1..MaxNumberOfPPFs minus every existing id and the
                // restricted one; for example, with MaxNumberOfPPFs 4, existing PPFs 1 and 3 and
                // restricted 2, only 4 is tried.
                var knownPPFs = candidates.Select(candidate => candidate.PPFId).ToHashSet();
                knownPPFs.Add(restrictedPPFId);
                Tracer.Debug("Exhausted all existing PPF selection candidates. Selecting a PPF by creating new one",
                                       this);
                foreach (var newPpfId in Enumerable.Range(1, MaxNumberOfPPFs).Except(knownPPFs))
                {
                    try
                    {
                        OpenOrCreatePPF(newPpfId, true, false);
                        return;
                    }
                    catch (PPFSelectionException ex)
                    {
                        Tracer.Warn($"Error while opening or creating PPF {newPpfId}. Reason: {ex.Reason}", this);
                    }
                    catch (Exception ex)
                    {
                        Tracer.Error($"Unexpected error while opening or creating PPF {newPpfId}", ex, this);
                        throw;
                    }
                }

                // When no existing or new PPF opens, the size budget grows and the whole round
                // repeats; with MaxSize 10 and a hard limit of 35, the value goes 10, 20, 30, 40,
                // so three rounds run before the exception reports 3 attempts.
                _maxPPFSize += _ppfOptions.MaxSize;
            } while (_maxPPFSize < maxPPFSizeToTry);
            throw new InvalidOperationException($"Could not select PPF in {iteration} attempts");
        }

        protected abstract IEnumerable<PPFCandidate> FilterAndSortPPFCandidates(IEnumerable<PPFCandidate> candidates);

        protected abstract void OpenOrCreatePPF(int ppfId, bool canCreate, bool forOptimization);

        public abstract int PerformSanityAndParanoidChecks(IEnumerable<BlockShared> blocksToTest,
            out List<BlockBlack> corruptedBlocks,
            CancellationToken cancellationToken,
            Action<BlockShared> onSanityCheckCompleted = null,
            Action<BlockShared, Exception> onCorruptionDetected = null);

       
        public abstract RemoveBlockResult RemoveBlock(BlockShared block);

        public abstract RemoveBlocksResult RemoveBlocks(IEnumerable<BlockShared> blocks);


        public abstract ILease<IBlockDeleter> GetBlockDeleter(int ppfId, IAbortableSessionContext abortableSessionContext, IMaintenanceOperationSummary operationSummary);

        public virtual void CloseReadOnlyPPFs()
        {
        }

        public abstract ILease<IBlockLoader> GetBlockLoader(IAbortableSessionContext abortableSessionContext, int capacityInBlocks);

        protected abstract ILease<ReadOnlySequence<byte>> DownloadBlockPayload(BlockShared blockShared);

        /// <summary>
        /// Converts only exceptions the derived class maps to a reason into PPFSelectionException,
        /// which ChoosePPF treats as skippable; when no reason is returned this method does nothing
        /// and the caller must handle the original exception.
        /// </summary>
        protected void HandlePPFException(Exception ex, bool canCreatePPF)
        {
            var errorReason = GetPPFErrorReason(ex);
            if (errorReason.HasValue)
            {
                throw new PPFSelectionException(canCreatePPF ? "FailedToOpenOrCreatePPF" : "ErrorOpeningPPF", ex,
                                                errorReason.Value);
            }
        }

        protected abstract PPFSelectionErrorReason? GetPPFErrorReason(Exception ex);
    }
}
