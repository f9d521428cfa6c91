/*
 * Immutable pair of optimizer settings: the free-frame fraction, which must lie in 0 through 100
 * inclusive, and the threshold of reclaimable space in bytes. A fraction out of range throws
 * ArgumentException at construction.
 */
using System;
using Lannoto.Store.Contracts;

namespace Lannoto.Store.Foundation.PPF.Optimization
{
    public class PPFOptimizerParameters
    {
        public readonly double FreeFrameFraction;

        public readonly ulong SpaceReclamationThreshold;

        public PPFOptimizerParameters(double freeFrameFraction, ulong spaceReclamationThreshold)
        {
            if (freeFrameFraction < 0 || freeFrameFraction > 100)
            {
                throw new ArgumentException("Free frame fraction must lie in the range [0.0, 100.0]", nameof(freeFrameFraction));
            }

            FreeFrameFraction = freeFrameFraction;
            SpaceReclamationThreshold = spaceReclamationThreshold;
        }
    }
}
