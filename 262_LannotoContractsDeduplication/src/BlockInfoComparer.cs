/*
 * Orders BlockInfo values by ascending OffsetInSource, placing nulls before any non-null entry and
 * treating two nulls as equal.
 */
using Lannoto.Common.DataTransfer.Core;
using System.Collections.Generic;

namespace Lannoto.Contracts.Deduplication
{
    public class BlockInfoComparer : IComparer<BlockInfo>
    {
        /// <summary>
        /// Shared instance; the private constructor prevents other instances.
        /// </summary>
        public static readonly BlockInfoComparer Instance = new BlockInfoComparer();

        private BlockInfoComparer() { }

        public int Compare(BlockInfo x, BlockInfo y)
        {
            if (x != null)
                return y == null ? 1 : CompareTo(x, y);

            if(y != null)
                return -1;

            return 0;
        }

        internal int CompareTo(BlockInfo x, BlockInfo y)
        {
            // For example, offsets 10 and 40 return -1, so the block at 10 sorts first.
            if (y == null || x.OffsetInSource < y.OffsetInSource)
                return -1;

            if (x.OffsetInSource > y.OffsetInSource)
                return 1;

            return 0;
        }
    }
}
