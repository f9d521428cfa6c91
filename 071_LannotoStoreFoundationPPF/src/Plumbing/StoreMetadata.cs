using System.Collections.Generic;
using Lannoto.Store.Contracts.Intervals;

namespace Lannoto.Store.Foundation.PPF.Plumbing
{
    /// <summary>
    /// Where each page of a PPF is stored: the free frames, the frame of each used page and the
    /// bytes left unused at the ends of page groups.
    /// </summary>
    internal sealed class StoreMetadata
    {
        public UInt32IntervalSet FreeFrames;

        public Dictionary<uint, uint> PageToFrame;

        public long SlackSpaceBytes;
    }
}
