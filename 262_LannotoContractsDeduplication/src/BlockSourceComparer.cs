/*
 * Orders BlockSource items by OffsetInSource, placing nulls after non-null blocks, through one
 * shared instance.
 */
using System.Collections.Generic;

namespace Lannoto.Contracts.Deduplication
{
    internal class BlockSourceComparer : IComparer<BlockSource>
    {
        public static readonly BlockSourceComparer Instance = new BlockSourceComparer();

        public int Compare(BlockSource x, BlockSource y)
        {
            if (x != null)
            {
                return x.CompareTo(y);
            }

            // y.CompareTo(null) returns -1, so a null x gives 1 and sorts last; two nulls compare
            // equal.
            return y != null ? -y.CompareTo(null) : 0;
        }

        private BlockSourceComparer()
        {
        }
    }
}
