/*
 * Orders blocks by their byte offset in the source, so heaps and sorted collections can restore
 * source order. BlockSourceComparer applies the same ordering when either argument is null.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.DataTransfer.Core;

namespace Lannoto.Common.DataTransfer.Tubes
{
    public class BlockSource : BlockInfo, IComparable<BlockSource>
    {
        public delegate void Operation(BlockSource block);

        public int CompareTo(BlockSource other)
        {
            // A null other sorts after this block, and equal offsets compare as 0.
            if (other == null || OffsetInSource < other.OffsetInSource)
                return -1;
            else if (OffsetInSource <= other.OffsetInSource)
                return 0;
            else
                return +1;
        }
    }

    public class BlockSourceComparer : IComparer<BlockSource>
    {
        public static readonly BlockSourceComparer Instance = new BlockSourceComparer();

        public int Compare(BlockSource x, BlockSource y)
        {
            // Compare(null, y) negates y.CompareTo(null) to give +1, so nulls always sort last and
            // two nulls compare equal.
            if (x != null)
                return x.CompareTo(y);
            else if (y != null)
                return -y.CompareTo(null);
            else
                return 0;
        }

        private BlockSourceComparer()
        {
        }
    }
}
