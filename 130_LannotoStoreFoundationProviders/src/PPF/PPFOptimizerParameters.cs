/*
 * Holds fixed optimizer settings: a free-frame fraction, rejected outside 0 to 100, which
 * SimplePPFOptimizer multiplies by the used-frame count, and a threshold compared with free frames
 * times frame size.
 */
using System;

namespace Lannoto.Store.Foundation.Providers.PPF
{
    public class PPFOptimizerParameters
    {
        public readonly double FreeFrameFraction;
        public readonly ulong SpaceReclamationThreshold;

        public PPFOptimizerParameters(double freeFrameFraction, ulong spaceReclamationThreshold)
        {
            if (freeFrameFraction < 0.0 || freeFrameFraction > 100.0)
                throw new ArgumentException("Free frame fraction must lie in the range [0.0, 100.0]", nameof(freeFrameFraction));

            FreeFrameFraction = freeFrameFraction;
            SpaceReclamationThreshold = spaceReclamationThreshold;
        }
    }
}
