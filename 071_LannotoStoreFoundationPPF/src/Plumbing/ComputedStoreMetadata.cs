using Lannoto.Store.Contracts.Intervals;
using Lannoto.Store.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Lannoto.Store.Foundation.PPF.Plumbing
{
    /// <summary>
    /// Computed values from the PPF store metadata.
    /// </summary>
    internal sealed class ComputedStoreMetadata
    {
        private ulong? _numberOfUsedFrames;
        private ulong? _maxNumberOfFramesToFree;
        private List<UInt32ClosedInterval> _usedFrameIntervals;
        private UInt32IntervalSet _usedFrameOptimizationIntervalSet;
        private ulong? _numberOfPagesToMove;
        private ulong? _numberOfFreeFrames;
        private long? _effectivePpfSize;
        private IReadOnlyList<(uint pageNumber, uint frameNumber)> _pageToFramesBeforeLastUsed;

        #region Construction
        /// <summary>
        /// The mask selects which values are computed; a property whose value was not computed
        /// throws when read, because it unwraps an empty nullable.
        /// </summary>
        public ComputedStoreMetadata(StoreMetadata storeMetadata, int frameSize, double freeFrameFraction, ComputeValues mask = ComputeValues.All)
        {
            // Apply dependencies between calculations
            ComputeValues val = ResolveDependencies(mask);

            // Perform calculations
            if ((val & ComputeValues.NumberOfUsedFrames) != 0) {
                ComputeNumberOfUsedFrames(storeMetadata);
            }
            if ((val & ComputeValues.NumberOfFreeFrames) != 0) {
                ComputeNumberOfFreeFrames(storeMetadata);
            }
            // This reads NumberOfUsedFrames and NumberOfFreeFrames, so it must run after both.
            if ((val & ComputeValues.MaxNumberOfFramesToFree) != 0) { // MaxNumberOfFramesToFree and UsedFrameOptimizationIntervalSet are dependent on UsedFrameIntervals and FreeFrames
                ComputeMaxNumberOfFramesToFree(freeFrameFraction);
            }
            // This reads MaxNumberOfFramesToFree, so it must run after it.
            if ((val & ComputeValues.UsedFrameOptimizationIntervalSet) != 0) { // UsedFrameOptimizationIntervalSet and NumberOfPagesToMove are dependent on UsedFrameIntervals and FreeFrames
                ComputeOptimizationUsedFrameIntervalSet(storeMetadata);
            }
            if ((val & ComputeValues.EffectivePpfSize) != 0) {
                ComputeEffectivePpfSize(storeMetadata, frameSize);
            }
            if ((val & ComputeValues.PageToFramesBeforeLastUsed) != 0) { 
                ComputePageToFramesBeforeLastUsed(storeMetadata);
            }
        }

        /// <summary>
        /// Closes the mask over dependencies: the optimisation set pulls in the max frames to free,
        /// which in turn pulls in the free and used frame counts.
        /// </summary>
        private static ComputeValues ResolveDependencies(ComputeValues val)
        {
            ComputeValues result = val;
            if ((result & ComputeValues.UsedFrameOptimizationIntervalSet) != 0) {
                result |= ComputeValues.MaxNumberOfFramesToFree;
            }
            if ((result & ComputeValues.MaxNumberOfFramesToFree) != 0) {
                result |= ComputeValues.NumberOfFreeFrames | ComputeValues.NumberOfUsedFrames;
            }
            return result;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets the number of used frames.
        /// </summary>
        /// <remarks>
        /// Requires <see cref="ComputeValues.NumberOfUsedFrames"/>
        /// </remarks>
        public ulong NumberOfUsedFrames => _numberOfUsedFrames.Value;

        /// <summary>
        /// Gets the maximum number of frames to free to limit the store to the maximum allowed free frames fraction.
        /// </summary>
        /// <remarks>
        /// Requires <see cref="ComputeValues.MaxNumberOfFramesToFree"/>
        /// </remarks>
        public ulong MaxNumberOfFramesToFree => _maxNumberOfFramesToFree.Value;

        /// <summary>
        /// Gets the list of the used frame intervals.
        /// </summary>
        /// <remarks>
        /// Requires <see cref="ComputeValues.NumberOfUsedFrames"/>
        /// </remarks>
        public IReadOnlyList<UInt32ClosedInterval> UsedFrameIntervals => _usedFrameIntervals;

        /// <summary>
        /// Gets the set of used frame intervals selected to be optimised.
        /// </summary>
        /// <remarks>
        /// Requires <see cref="ComputeValues.UsedFrameOptimizationIntervalSet"/>
        /// </remarks>
        public UInt32IntervalSet UsedFrameOptimizationIntervalSet => _usedFrameOptimizationIntervalSet;

        /// <summary>
        /// Gets the number of pages to move so that the store will contain at max the allowed amount of free frames.
        /// </summary>
        /// <remarks>
        /// Requires <see cref="ComputeValues.NumberOfFramesToFree"/>
        /// </remarks>
        public ulong NumberOfPagesToMove => _numberOfPagesToMove.Value;

        /// <summary>
        /// Gets the number of free frames.
        /// </summary>
        /// <remarks>
        /// Requires <see cref="ComputeValues.NumberOfFreeFrames"/>
        /// </remarks>
        public ulong NumberOfFreeFrames => _numberOfFreeFrames.Value;

        /// <summary>
        /// Gets the effecitive size of the PPF.
        /// </summary>
        /// <remarks>
        /// Requires <see cref="ComputeValues.EffectivePpfSize"/>
        /// </remarks>
        public long EffectivePpfSize => _effectivePpfSize.Value;

        /// <summary>
        /// Gets the mapping of used page numbers to frame numbers, before the last used frame.
        /// </summary>
        /// <remarks>
        /// Requires <see cref="ComputeValues.PageToFramesBeforeLastUsed"/>
        /// </remarks>
        public IReadOnlyList<(uint pageNumber, uint frameNumber)> PageToFramesBeforeLastUsed => _pageToFramesBeforeLastUsed;
        #endregion

        #region Implementation
        private UInt32IntervalSet GetReservedFrames(StoreMetadata storeMetadata)
        {
            var reservedPages = new UInt32IntervalSet();

            foreach (uint reservedFrameNumber in storeMetadata.PageToFrame.Keys)
                reservedPages.Insert(reservedFrameNumber);

            return reservedPages;
        }

        private IEnumerator<UInt32ClosedInterval> GetReservedOrFreeFrameEnumerator(StoreMetadata storeMetadata)
        {
            return new ReservedOrFreeFrameEnumerator(storeMetadata.FreeFrames, GetReservedFrames(storeMetadata));
        }

        /// <summary>
        /// The used intervals are built once and cached; later computations reuse the same list
        /// instead of enumerating again.
        /// </summary>
        private IList<UInt32ClosedInterval> GetUsedFrameIntervals(StoreMetadata storeMetadata)
        {
            if (_usedFrameIntervals == null) {
                var intervals = new List<UInt32ClosedInterval>();
                using (var usedFrames = new UsedFrameEnumerator(GetReservedOrFreeFrameEnumerator(storeMetadata))) {
                    while (usedFrames.MoveNext()) {
                        intervals.Add(usedFrames.Current);
                    }
                }

                _usedFrameIntervals = intervals;
            }

            return _usedFrameIntervals;
        }

        /// <summary>
        /// Skips reversed free intervals that start at or after the frame after the last used one,
        /// because free space past the end does not need compacting. Returns false when no free
        /// interval lies before that point.
        /// </summary>
        private static bool MoveToLastAllocatedFreeFrameInterval(IEnumerator<UInt32ClosedInterval> freeFrameEnumerator, uint frameAfterLastUsed)
        {
            bool hasMore;
            do {
                hasMore = freeFrameEnumerator.MoveNext();
            }
            while (hasMore && freeFrameEnumerator.Current.Left >= frameAfterLastUsed);

            return hasMore;
        }

        private uint GetFrameAfterLastUsed(StoreMetadata storeMetadata)
        {
            IList<UInt32ClosedInterval> usedFrames = GetUsedFrameIntervals(storeMetadata);
            // Index 0 is taken as the highest used interval, so the enumeration is read as running
            // from the end of the file backwards. With no used frames the result is 0.
            return (usedFrames.Count == 0) ? 0U : usedFrames[0].Right + 1U;
        }

        /// <summary>
        /// Sums the lengths of free intervals lying above until, stopping at the first one at or
        /// below it. The caller must already have positioned the enumerator on a current element.
        /// </summary>
        private static ulong GetNumberOfFreeFramesUntil(IEnumerator<UInt32ClosedInterval> enumerator, uint until, out bool hasMore)
        {
            hasMore = true;
            ulong numberOfFreeFrames = 0U;
            while (hasMore && enumerator.Current.Left > until) {
                numberOfFreeFrames += enumerator.Current.Length;
                hasMore = enumerator.MoveNext();
            }

            return numberOfFreeFrames;
        }

        private void ComputeNumberOfUsedFrames(StoreMetadata storeMetadata)
        { 
            ulong numberOfUsedFrames = 0U;
            foreach (UInt32ClosedInterval usedFramesInterval in GetUsedFrameIntervals(storeMetadata)) {
                numberOfUsedFrames += usedFramesInterval.Length;
            }
            _numberOfUsedFrames = numberOfUsedFrames;
        }

        [SuppressMessage("Minor Code Smell", "S2291:Checked arithmetic should be used", Justification = "I explicitly don't want to have a failure here.")]
        private void ComputeMaxNumberOfFramesToFree(double freeFrameFraction)
        {
            // Example: a fraction of 0.1 with 95 used frames gives ceil(9.5) = 10 free frames
            // allowed to remain.
            ulong effectiveNumberOfUsedFrames = checked((ulong)Math.Ceiling(freeFrameFraction * NumberOfUsedFrames));
            // Continuing the example, with 25 free frames the result is 15 frames to free; when
            // free frames do not exceed the allowance, the result is 0.
            _maxNumberOfFramesToFree = (ulong)((effectiveNumberOfUsedFrames < NumberOfFreeFrames) ? NumberOfFreeFrames - effectiveNumberOfUsedFrames : 0);
        }

        private void ComputeOptimizationUsedFrameIntervalSet(StoreMetadata storeMetadata)
        {
            IList<UInt32ClosedInterval> usedFrames = GetUsedFrameIntervals(storeMetadata);

            var reverseUsedFramesToMove = new List<UInt32ClosedInterval>();
            using (IEnumerator<UInt32ClosedInterval> freeFrames = storeMetadata.FreeFrames.Intervals.EnumerateReversed().GetEnumerator()) {
                bool hasMore = MoveToLastAllocatedFreeFrameInterval(freeFrames, GetFrameAfterLastUsed(storeMetadata));
                ulong numberOfUsedFramesMoved = 0U;
                ulong numberOfFreeFramesPassed = 0U;
                // Walks the used intervals from the end of the file towards the start, counting
                // the free frames crossed on the way, and stops before the total would reach the
                // limit.
                while (reverseUsedFramesToMove.Count < usedFrames.Count)
                {
                    UInt32ClosedInterval usedFrameInterval = usedFrames[reverseUsedFramesToMove.Count];
                    ulong numberOfFreeFrames = hasMore ? GetNumberOfFreeFramesUntil(freeFrames, usedFrameInterval.Right, out hasMore) : 0U;
                    if (numberOfUsedFramesMoved + numberOfFreeFramesPassed + numberOfFreeFrames >= MaxNumberOfFramesToFree) {
                        break;
                    }

                    reverseUsedFramesToMove.Add(usedFrameInterval);
                    numberOfUsedFramesMoved += usedFrameInterval.Length;
                    numberOfFreeFramesPassed += numberOfFreeFrames;
                }

                // The number of pages to move is capped at the number of frames to free, even when
                // the chosen intervals hold more frames.
                _numberOfPagesToMove = Math.Min(MaxNumberOfFramesToFree, numberOfUsedFramesMoved);
                // The intervals were collected from high to low, so they are reversed back to
                // ascending order here.
                _usedFrameOptimizationIntervalSet = new UInt32IntervalSet(reverseUsedFramesToMove.AsReadOnly().EnumerateReversed());
            }
        }

        private void ComputeNumberOfFreeFrames(StoreMetadata storeMetadata)
        {
            // Only free frames below the frame after the last used one are counted; trailing free
            // space is excluded.
            _numberOfFreeFrames = storeMetadata.FreeFrames.GetTotalLength(GetFrameAfterLastUsed(storeMetadata));
        }

        private void ComputeEffectivePpfSize(StoreMetadata storeMetadata, int frameSize)
        {
            // The size is a fixed 4096 bytes followed by whole frames up to the last used one.
            // Example: 10 frames of 4096 bytes give 45056.
            _effectivePpfSize = 4096L + GetFrameAfterLastUsed(storeMetadata) * frameSize;
        }

        private void ComputePageToFramesBeforeLastUsed(StoreMetadata storeMetadata)
        {
            // With an empty map, the list is empty and the used-frame scan is skipped.
            if (storeMetadata.PageToFrame.Any() == false) {
                _pageToFramesBeforeLastUsed = Array.Empty<(uint, uint)>();
            }
            else {
                uint frameAfterLastUsed = GetFrameAfterLastUsed(storeMetadata);
                // Keys are compared against a frame number here, so the PageToFrame keys are
                // treated as frame numbers.
                _pageToFramesBeforeLastUsed = (from kvp in storeMetadata.PageToFrame where kvp.Key < frameAfterLastUsed select (kvp.Key, kvp.Value)).ToList();
            }
        }
        #endregion

        #region Nested types
        public enum ComputeValues : uint
        {
            #region Members
            /// <summary>
            /// These are bit flags so that they can be combined; All sets every bit, including ones
            /// that are not defined yet.
            /// </summary>
            NumberOfUsedFrames = 1u << 0,
            NumberOfFreeFrames = 1u << 1,
            MaxNumberOfFramesToFree = 1u << 2,
            UsedFrameOptimizationIntervalSet = 1u << 3,

            /// <summary>
            /// Indicates that the system should calculate <see cref="ComputedStoreMetadata.NumberOfPagesToMove"/>.
            /// </summary>
            NumberOfFramesToFree = UsedFrameOptimizationIntervalSet,

            /// <summary>
            /// Indicates that the system should calculate <see cref="ComputedStoreMetadata.EffectivePpfSize"/>.
            /// </summary>
            EffectivePpfSize = 1u << 4,

            /// <summary>
            /// Indicates that the system should calculate <see cref="ComputedStoreMetadata.PageToFramesBeforeLastUsed"/>.
            /// </summary>
            PageToFramesBeforeLastUsed = 1u << 5,

            // Mask to select any calculations
            All = 0xFFFFFFFF,
            #endregion
        }
        #endregion
    }
}
