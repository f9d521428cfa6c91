using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Core;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.Progressing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.PPF.Contracts;
using Lannoto.Store.Foundation.PPF.Plumbing;

namespace Lannoto.Store.Foundation.PPF.Optimization
{
    /// <summary>
    /// Compacts a paged payload file by moving used pages from its highest frames into free frames
    /// nearer the front, so the file can shrink.
    /// </summary>
    internal class FastPPFOptimizer : IPPFOptimizer
    {
        private readonly PPFOptimizerParameters _optimizerParams;
        private readonly IAbortableSessionContext _sessionContext;
        private readonly IPPFOptions _ppfOptions;

        private PageStore _pageStore;
        private ComputedStoreMetadata _computedStoreMetadata;

        public FastPPFOptimizer(PPFOptimizerParameters optimizerParams, IAbortableSessionContext sessionContext, IPPFOptions ppfOptions)
        {
            _optimizerParams = optimizerParams;
            _sessionContext = sessionContext;
            _ppfOptions = ppfOptions;
        }

        /// <summary>
        /// Must be called before Optimize, which uses the page store and metadata saved here.
        /// </summary>
        public bool ShouldOptimize(PageStore pageStore)
        {
            _pageStore = pageStore;
            _computedStoreMetadata = pageStore.GetComputedStoreMetadata(_optimizerParams.FreeFrameFraction);

            // Checked so a negative frame size throws rather than wrapping; for example 10 free
            // frames of 65536 bytes give 655360 bytes.
            var reclaimableSpace = _computedStoreMetadata.NumberOfFreeFrames * checked((uint) pageStore.FrameSize);
            return _computedStoreMetadata.MaxNumberOfFramesToFree > 0
                && reclaimableSpace >= _optimizerParams.SpaceReclamationThreshold;
        }

        public long Optimize()
        {
            Tracer.Info($"{nameof(Optimize)} start on PPF {_pageStore.Id}", this, nameof(Optimize));

            // The set is taken as a copy, so removing entries below leaves the stored metadata
            // untouched.
            var frameMappings = _computedStoreMetadata.UsedFrameOptimizationIntervalSet; // copy
            var sizeBefore = _computedStoreMetadata.EffectivePpfSize;

            var optimizeDetails = new Dictionary<string, object>
            {
                {
                    "Number of pages to move",
                    $"{_computedStoreMetadata.NumberOfPagesToMove} ({((long) _computedStoreMetadata.NumberOfPagesToMove * _pageStore.FrameSize).FormatBytesAsHumanReadable()})"
                },
                {
                    "Batch size (number of pages)",
                    $"{_ppfOptions.OptimizationBatchSize} ({((long)_ppfOptions.OptimizationBatchSize * _pageStore.FrameSize).FormatBytesAsHumanReadable()})"
                },
            };
            Tracer.Debug("Optimize details", optimizeDetails, this, nameof(Optimize));

            var progressTracer =
                new ProgressTracer("Optimize", _computedStoreMetadata.NumberOfPagesToMove);
            // The batch never exceeds the pages left to move; the checked cast throws if that
            // count does not fit an int.
            var pageBatchSize =
                Math.Min(checked((int) _computedStoreMetadata.NumberOfPagesToMove), _ppfOptions.OptimizationBatchSize);
            var totalPagesOptimized = 0ul;

            var currentBatchCount = 0;
            var pageBatch = new uint[pageBatchSize];

            void OptimizePageBatch()
            {
                if (currentBatchCount == 0)
                {
                    return;
                }

                // The batch is filled from the end backwards, so a partial batch is its last
                // currentBatchCount entries.
                var contentOfBatch = (currentBatchCount == pageBatch.Length)
                    ? (ReadOnlySpan<uint>) pageBatch
                    : new ReadOnlySpan<uint>(pageBatch, pageBatch.Length - currentBatchCount, currentBatchCount);
                _pageStore.PageIO.OptimizePagesLater(contentOfBatch);

                progressTracer.CurrentProgress += currentBatchCount; // do the sum once to avoid per-item ThrowIfNeeded overhead
                currentBatchCount = 0;
            }

            while (!_sessionContext.AnyCancellation.IsCancellationRequested
                   && totalPagesOptimized < _computedStoreMetadata.NumberOfPagesToMove
                   && frameMappings.Last != null)
            {
                // Note: "Last" contains the frame with the highest number and because the size of the PPF extends to the end of the last used
                // frame, those are the ones we need to move back.

                // process in reverse as we can save work for rewriting free list on shrink (frame release)
                var pageToMove = frameMappings.Last.Right;
                // Filling from the back leaves the batch in ascending frame order while pages are
                // taken highest first.
                pageBatch[pageBatch.Length - 1 - currentBatchCount] = pageToMove;
                frameMappings.Remove(pageToMove);
                ++totalPagesOptimized;

                if (++currentBatchCount == pageBatch.Length)
                {
                    OptimizePageBatch();
                }
            }

            // Flushes the last partial batch, or does nothing when cancellation or an empty set
            // left it empty.
            OptimizePageBatch();

            // Pages are only queued above; the flush makes the moves take effect before the size
            // is measured.
            _pageStore.Flush();

            progressTracer.StopProgress();

            var sizeReclaimedBytes = totalPagesOptimized * (uint) _pageStore.FrameSize;
            var totalReclaimedSpace = sizeBefore - _pageStore.CalculateEffectivePPFSize(); // note: actual PPF size may be different (logic assumes last page is claimed)

            Tracer.Info(
                $"{nameof(Optimize)} ready",
                new Dictionary<string, object>
                {
                    {
                        "Number of pages moved back",
                        $"{totalPagesOptimized} ({((long) sizeReclaimedBytes).FormatBytesAsHumanReadable()})"
                    },
                    { "Total reclaimed space", $"{totalReclaimedSpace} ({totalReclaimedSpace.FormatBytesAsHumanReadable()})" },
                },
                this, nameof(Optimize));

            return totalReclaimedSpace;
        }

        /// <summary>
        /// Moves each page that sits before the last used frame into its normal place, in ascending
        /// order of its current frame.
        /// </summary>
        public void Normalize(PageStore pageStore)
        {
            Tracer.Info($"{nameof(Normalize)} start on PPF {pageStore.Id}", this, nameof(Normalize));

            // Note: we sort in ascending order by the frame before frame-to-move so we can do the right thing when shrinking:
            // when one frame is moved and another gets freed and removed from the file, it is important to move back the (lower number) frame not yet moved

            var pageToMapping = pageStore.GetComputedStoreMetadata(_optimizerParams.FreeFrameFraction)
                .PageToFramesBeforeLastUsed
                .OrderBy(mappedPage => mappedPage.frameNumber)
                .ToList();
            var optimizeDetails = new Dictionary<string, object>
            {
                {
                    "Number of pages to move",
                    $"{pageToMapping.Count} ({(pageToMapping.Count * (long) pageStore.FrameSize).FormatBytesAsHumanReadable()})"
                },
            };
            Tracer.Debug("Normalize details", optimizeDetails, this, nameof(Normalize));

            var progressTracer = new ProgressTracer("Normalize", (long) pageToMapping.Count);
            foreach(var pageMapping in pageToMapping)
            {
                // we don't read the data because it is not technically needed yet, it gets read prefetch-style in the background batch
                pageStore.PageIO.NormalizePageLater(pageMapping.frameNumber, pageMapping.pageNumber);
                ++progressTracer.CurrentProgress;
            }

            pageStore.Flush();

            progressTracer.StopProgress();
        }
    }
}
