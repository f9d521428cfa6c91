/*
 * Compacts a page-frame store by moving pages out of its highest used frames into its lowest free
 * frames. ShouldOptimize gates this on there being free frames beyond an allowance and on the free
 * space reaching a threshold. The allowance is FreeFrameFraction times the used-frame count,
 * rounded up, and only the surplus above it is targeted. GetUsedFrameIntervalSet picks the used
 * intervals to empty and the number of moves allowed, and Optimize consumes that set until a stop
 * condition or cancellation from the session context. Normalize instead moves pages below
 * FrameAfterLastUsed back to the frame matching their page number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Core;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Intervals;
using Lannoto.Store.Foundation.PPF;
using Lannoto.Store.Foundation.PPF.Contracts;
using Lannoto.Store.Utils;

namespace Lannoto.Store.Foundation.Providers.PPF
{
    public class SimplePPFOptimizer : IPPFOptimizer
    {
        private readonly PPFOptimizerParameters _optimizerParams;
        private readonly SessionContext _sessionContext;

        public SimplePPFOptimizer(PPFOptimizerParameters optimizerParams, SessionContext sessionContext)
        {
            _optimizerParams = optimizerParams;
            _sessionContext = sessionContext;
        }

	    /// <summary>
	    /// Optimization is worthwhile only when free frames exceed the FreeFrameFraction allowance
	    /// and their total size reaches SpaceReclamationThreshold.
	    /// </summary>
	    public bool ShouldOptimize(PPFOptimizationContext context)
	    {
	        // Example: 1,000 free frames of size 4,096 give 4,096,000, which is compared with the
	        // threshold; the checked cast throws if FrameSize does not fit in a uint.
	        ulong freeSpace = context.CachedAdditionalStoreMetadata.NumberOfFreeFrames * checked((uint)context.PageStore.StoreHeader.FrameSize);
	        return GetMaxNumberOfFramesToFree(context.CachedAdditionalStoreMetadata) > 0 &&
	               freeSpace >= _optimizerParams.SpaceReclamationThreshold;
	    }

		/// <returns>
		/// The space reclaimed, or 0 if no more optimization is possible.
		/// </returns>
        public long Optimize(PPFOptimizationContext context)
        {
            // Each pass moves the page in the highest used frame of the selected set into the
            // lowest free frame. It stops when the move count is reached, the set is empty, no
            // free frame lies below the highest used one, or cancellation is requested.
            Tracer.Info($"Optimizing PPF {context.PageStore.StoreHeader.Id}", this);

            ulong numberOfFramesToFree;
            UInt32IntervalSet usedFrameIntervalSet = GetUsedFrameIntervalSet(context.CachedAdditionalStoreMetadata, out numberOfFramesToFree);

            // Measured from the cached metadata before any move, so the value returned below is
            // the drop in effective size.
            long originalSize = context.CachedAdditionalStoreMetadata.CalculateEffectivePPFSize(context.PageStore.StoreHeader.FrameSize);

            ulong numberOfPagesMovedBack = 0;

            while (!_sessionContext.CancellationToken.IsCancellationRequested &&
                   numberOfPagesMovedBack < numberOfFramesToFree &&
                   usedFrameIntervalSet.Last != null &&
                   context.PageStore.StoreMetadata.FreeFrames.First.Left < usedFrameIntervalSet.Last.Right)
            {

                // The lowest free frame is read from the page store's metadata on each pass, while
                // the used set is the local copy trimmed below.
                context.PageStore.MoveFrame(usedFrameIntervalSet.Last.Right, context.PageStore.StoreMetadata.FreeFrames.First.Left);
                // Removing the moved frame lets Last point at the next highest used frame.
                usedFrameIntervalSet.Remove(usedFrameIntervalSet.Last.Right);
                numberOfPagesMovedBack++;
            }

            ulong totalReclaimedSpace = numberOfPagesMovedBack * checked((uint)context.PageStore.StoreHeader.FrameSize);

            // The return value comes from this size difference, not from the page count times
            // frame size, which is only traced.
            long sizeAfterOptimization = originalSize - context.PageStore.CalculateEffectivePPFSize();

            Tracer.Info("PPF optimization complete.\n" +
                        $"Number of pages moved back: {numberOfPagesMovedBack} " +
                        $"({checked((long)totalReclaimedSpace).FormatBytesAsHumanReadable()})\n" +
                        "Total reclaimed space: " +
                        $"({sizeAfterOptimization.FormatBytesAsHumanReadable()})",
                this);

            return sizeAfterOptimization;
        }

        /// <summary>
        /// Tries to move as many pages back to their original frames.
        /// </summary>
        public void Normalize(PageStore pageStore)
        {
            Tracer.Info($"Normalizing PPF {pageStore.StoreHeader.Id}", this);

            IList<uint> pagesToMove = GetPagesToMove(pageStore);
            // Each page whose number is below FrameAfterLastUsed is moved from its current frame
            // to the frame matching its number.
            foreach (uint frame in pagesToMove)
            {
                pageStore.MoveFrame(pageStore.StoreMetadata.PageToFrame[frame], frame);
            }

            Tracer.Info($"Number of pages moved back to their original frames: {pagesToMove.Count}", this);
        }

        /// <summary>
        /// Returns how many free frames exceed the allowance of FreeFrameFraction times the
        /// used-frame count, rounded up. Example: fraction 0.1 and 95 used frames allow ceil(9.5) =
        /// 10; with 30 free frames the result is 20, and with 10 or fewer it is 0.
        /// </summary>
        private ulong GetMaxNumberOfFramesToFree(IAdditionalStoreMetadata storeMetadata)
        {
            ulong maxNumberOfFreeFrames = checked((ulong)Math.Ceiling(_optimizerParams.FreeFrameFraction * storeMetadata.NumberOfUsedFrames));
            ulong freeFrameCount = storeMetadata.NumberOfFreeFrames;
            if (maxNumberOfFreeFrames >= freeFrameCount)
            {
                return 0;
            }

            return freeFrameCount - maxNumberOfFreeFrames;
        }

        /// <summary>
        /// Collects used-frame intervals until their total length plus the free frames counted
        /// above them reaches the target of frames to free. numberOfFramesToFree receives the
        /// number of moves Optimize may make, and the intervals come back as a set that Optimize
        /// empties from its Last end.
        /// </summary>
        private UInt32IntervalSet GetUsedFrameIntervalSet(IAdditionalStoreMetadata storeMetadata, out ulong numberOfFramesToFree)
        {
            var usedIntervalEnumerator = storeMetadata.UsedFrameIntervalEnumerator;

            var usedFrameIntervals = new List<UInt32ClosedInterval>();

            using (var freeIntervalEnumerator = storeMetadata.FreeFrames.Intervals.EnumerateReversed().GetEnumerator())
            {

                // Free intervals starting at or beyond FrameAfterLastUsed are skipped, so trailing
                // free space is not counted as lying above used frames.
                bool hasMore = MoveToLastAllocatedFreeFrameInterval(freeIntervalEnumerator, storeMetadata.FrameAfterLastUsed);
                ulong maxNumberOfFramesToFree = GetMaxNumberOfFramesToFree(storeMetadata);

                ulong totalUsedFrameLengths = 0;
                ulong totalNumberOfFramesBackLength = 0;

                // The checked sum throws on overflow instead of wrapping.
                while (usedIntervalEnumerator.MoveNext() &&
                       checked(totalUsedFrameLengths + totalNumberOfFramesBackLength) < maxNumberOfFramesToFree)
                {
                    usedFrameIntervals.Add(usedIntervalEnumerator.Current);
                    totalUsedFrameLengths += usedIntervalEnumerator.Current.Length;

                    // Once the free-interval walk is exhausted, later used intervals add no free
                    // frames.
                    ulong numberOfFramesBack = hasMore ?
                        GetNumberOfFreeFramesUntil(freeIntervalEnumerator, usedIntervalEnumerator.Current.Right, out hasMore) : 0;
                    totalNumberOfFramesBackLength += numberOfFramesBack;
                }

                // When the collected used frames fall short of the target, the full target is
                // kept. Otherwise the used total is combined with the difference between the
                // target and the used-plus-free total.
                numberOfFramesToFree = totalUsedFrameLengths < maxNumberOfFramesToFree ?
                    maxNumberOfFramesToFree :
                    totalUsedFrameLengths + (maxNumberOfFramesToFree - (totalUsedFrameLengths + totalNumberOfFramesBackLength));
            }

            // The list is reversed before building the set whose Last end the optimize loop
            // consumes.
            var reversedIntervals = ((IReadOnlyList<UInt32ClosedInterval>)usedFrameIntervals)
                .EnumerateReversed();

            return new UInt32IntervalSet(ref reversedIntervals);
        }

        /// <summary>
        /// Advances the reversed free-interval walk to the first interval starting below
        /// frameAfterLastUsed, and returns false when no such interval exists. The do-while makes
        /// at least one MoveNext, so Current is valid when true is returned.
        /// </summary>
        private static bool MoveToLastAllocatedFreeFrameInterval(IEnumerator<UInt32ClosedInterval> freeFrameEnumerator, uint frameAfterLastUsed)
        {
            bool hasMore;

            do
            {
                hasMore = freeFrameEnumerator.MoveNext();
            }
            while (hasMore && freeFrameEnumerator.Current.Left >= frameAfterLastUsed);

            return hasMore;
        }

        /// <summary>
        /// Adds up the lengths of free intervals above until, starting from the current one, and
        /// stops on the first that is not above it. hasMore turns false when the walk runs out, and
        /// the enumerator must already be on a valid Current.
        /// </summary>
        private static ulong GetNumberOfFreeFramesUntil(IEnumerator<UInt32ClosedInterval> enumerator, uint until, out bool hasMore)
        {
            hasMore = true;
            ulong totalLengthSoFar = 0;

            while (hasMore && enumerator.Current.Left > until)
            {
                totalLengthSoFar += enumerator.Current.Length;
                hasMore = enumerator.MoveNext();
            }

            return totalLengthSoFar;
        }

        private static IList<uint> GetPagesToMove(PageStore pageStore)
        {
            // An empty page map gives nothing to move.
            if (!pageStore.StoreMetadata.PageToFrame.Any())
            {
                return Array.Empty<uint>();
            }

            uint frameAfterLastUsed = pageStore.AdditionalStoreMetadata.FrameAfterLastUsed;
            return pageStore.StoreMetadata.PageToFrame.Keys.Where(frame => frame < frameAfterLastUsed).ToArray();
        }
    }
}
