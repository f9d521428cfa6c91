/*
 * Finds the byte regions of a file that differ between two mapping databases, and merges sorted
 * region lists. CompareMappings walks both files' block sequences side by side and yields dirty
 * (offset, length) pairs. CapToSize clips such a stream to a size, and the public methods return
 * the result either lazily or copied into a SortedList. MergeSortedRegionLists joins two sorted
 * lists by start, coalesces overlapping or touching regions, then clips the result.
 */
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Store.Contracts;
using System;
using System.Collections.Generic;

namespace Lannoto.Providers.Deduplication.Utils
{
    using RegionList = SortedList<long, long>;
    using Byte = System.Byte;

    public class MappingComparer
    {
        /// <summary>
        /// Compares at most length leading bytes; two nulls or length 0 count as equal, a single
        /// null does not. If an array is shorter than length the usable lengths must match, so a
        /// 10-byte and a 20-byte array with length 16 give 10 vs 16 and are unequal.
        /// </summary>
        private static bool ArrayEquals(Byte[] a, Byte[] b, int length)
        {
            if (length < 0) { throw new ArgumentOutOfRangeException("length"); }
            if (a == null ^ b == null) { return false; }
            if (a == null) { return true; }
            if (length == 0) { return true; }

            int maxIndex = Math.Min(a.Length, length);
            int maxIndex2 = Math.Min(b.Length, length);

            if (maxIndex != maxIndex2)
            {
                return false;
            }

            for (int i = 0; i < maxIndex; i++)
            {
                if (a[i] != b[i]) { return false; }
            }

            return true;
        }

        public static RegionList MappingDifferencesList(IMappingDatabase from, long fileIdFrom, IMappingDatabase to, long fileIdTo)
        {
            var ret = new RegionList();
            foreach (var diff in MappingDifferences(from, fileIdFrom, to, fileIdTo))
            {
                // SortedList.Add throws on a duplicate key, so this relies on each difference
                // having a distinct start.
                ret.Add(diff.Key, diff.Value);
            }

            return ret;
        }

        /// <summary>
        /// Assumes blocks sorted by start. Blocks ending at or before maxSize pass unchanged; the
        /// first block crossing maxSize is trimmed and ends the stream, and a block starting at or
        /// past it ends the stream with nothing. With maxSize 100, (90,20) becomes (90,10).
        /// </summary>
        private static IEnumerable<KeyValuePair<long, long>> CapToSize(IEnumerable<KeyValuePair<long, long>> blocks, long maxSize)
        {
            foreach (var block in blocks)
            {
                if (block.Key + block.Value <= maxSize)
                {
                    yield return block;
                }
                else if (block.Key < maxSize)
                {
                    yield return new KeyValuePair<long, long>(block.Key, maxSize - block.Key);
                    break;
                }
                else
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Calculate the dirty regions in the "to" file, given their respective mapping databases.
        /// </summary>
        public static IEnumerable<KeyValuePair<long, long>> MappingDifferences(IMappingDatabase from, long fileIdFrom, IMappingDatabase to, long fileIdTo)
        {
            // Differences run up to the larger of the two file sizes, so clipping to the target's
            // size drops any tail that exists only in the source file.
            return CapToSize(CompareMappings(from, fileIdFrom, to, fileIdTo), to.GetFileSize(fileIdTo));
        }

        /// <summary>
        /// pos1 and pos2 are the plaintext end positions of the blocks read so far; the side that
        /// is behind advances, and both advance when level, so a pair is compared only when both
        /// blocks start together. dirtyStart is the end of the last matching block.
        /// </summary>
        private static IEnumerable<KeyValuePair<long, long>> CompareMappings(IMappingDatabase from, long fileIdFrom, IMappingDatabase to, long fileIdTo)
        {
            long fileSize1 = from.GetFileSize(fileIdFrom);
            long fileSize2 = to.GetFileSize(fileIdTo);
            long maxsize = Math.Max(fileSize1, fileSize2);

            long pos1 = 0;
            long pos2 = 0;
            long dirtyStart = 0;

            using (var enumerator1 = from.ReadAllWithLength(fileIdFrom, fileSize1).GetEnumerator())
            using (var enumerator2 = to.ReadAllWithLength(fileIdTo, fileSize2).GetEnumerator())
            {
                while (true)
                {
                    BlockInfo block1 = null;
                    if (pos1 <= pos2)
                    {
                        if (!enumerator1.MoveNext()) { break; }
                        block1 = enumerator1.Current;
                    }

                    BlockInfo block2 = null;
                    if (pos2 <= pos1)
                    {
                        if (!enumerator2.MoveNext()) { break; }
                        block2 = enumerator2.Current;
                        pos2 += block2.PlaintextLength;
                    }

                    // A null block means only the other side moved this round; unaligned blocks
                    // are never treated as clean.
                    if (block1 == null) { continue; }
                    pos1 += block1.PlaintextLength;

                    if (block2 == null) { continue; }

                    // A pair counts as clean only with equal length, equal zero and inactive flags
                    // and, unless blank, the same first 16 checksum bytes.
                    if (block1.PlaintextLength != block2.PlaintextLength) { continue; }
                    if (block1.IsZero ^ block2.IsZero) { continue; }
                    if (block1.IsInactive ^ block2.IsInactive) { continue; }

                    if (!block1.IsBlank)
                    {
                        if (!ArrayEquals(block1.SharedBlock.PlaintextChecksum, block2.SharedBlock.PlaintextChecksum, 16)) { continue; }
                    }

                    // Everything between the previous match and this one is dirty. With three
                    // 4096-byte blocks where only the middle differs, the match at 0 yields
                    // nothing and the match at 8192 yields (4096, 4096).
                    if (block1.OffsetInSource != dirtyStart)
                    {
                        yield return new KeyValuePair<long, long>(dirtyStart, block1.OffsetInSource - dirtyStart);
                    }

                    dirtyStart = block1.OffsetInSource + block1.PlaintextLength;
                }
            }

            // Covers data after the last match up to the longer file; in the example above
            // dirtyStart reaches 12288, the file size, so nothing is added.
            if (dirtyStart < maxsize)
            {
                yield return new KeyValuePair<long, long>(dirtyStart, maxsize - dirtyStart);
            }
        }

        public static RegionList MergeSortedRegionLists(IEnumerable<KeyValuePair<long, long>> a, IEnumerable<KeyValuePair<long, long>> b, long maxSize)
        {
            // Rejects a negative size before any input is read; the merged regions are then
            // clipped to maxSize and copied into a SortedList.
            if (maxSize < 0) { throw new ArgumentOutOfRangeException("maxSize"); }

            var ret = new RegionList();

            foreach (var block in CapToSize(MergeSortedRegionListsLazy(a, b), maxSize))
            {
                ret.Add(block.Key, block.Value);
            }

            return ret;
        }

        /// <summary>
        /// Two-way merge by key that assumes both inputs are sorted; on equal keys the item from a
        /// comes first and duplicates are kept. Being an iterator, its null checks run only once
        /// enumeration starts.
        /// </summary>
        private static IEnumerable<KeyValuePair<T, T>> EnumeratorJoiner<T>(IEnumerable<KeyValuePair<T, T>> a, IEnumerable<KeyValuePair<T, T>> b) where T : IComparable<T>
        {
            if (a == null) { throw new ArgumentNullException(nameof(a)); }
            if (b == null) { throw new ArgumentNullException(nameof(b)); }

            using (IEnumerator<KeyValuePair<T, T>> ea = a.GetEnumerator(), eb = b.GetEnumerator())
            {
                if (!ea.MoveNext())
                {
                    while (eb.MoveNext()) { yield return eb.Current; }
                    yield break;
                }
                if (!eb.MoveNext())
                {
                    do
                    {
                        yield return ea.Current;
                    }
                    while (ea.MoveNext());
                    yield break;
                }

                while (true)
                {
                    if (ea.Current.Key.CompareTo(eb.Current.Key) <= 0)
                    {
                        yield return ea.Current;
                        if (!ea.MoveNext())
                        {
                            do
                            {
                                yield return eb.Current;
                            } while (eb.MoveNext());
                            yield break;
                        }
                    }
                    else
                    {
                        yield return eb.Current;
                        if (!eb.MoveNext())
                        {
                            do
                            {
                                yield return ea.Current;
                            } while (ea.MoveNext());
                            yield break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Coalesces a start-sorted stream: a region starting at or before the current end extends
        /// it to the larger end, otherwise the current region is emitted. (0,10) and (10,5) give
        /// (0,15); (0,10) and (5,2) stay (0,10); (0,10) and (11,1) stay separate. Empty input
        /// yields nothing.
        /// </summary>
        private static IEnumerable<KeyValuePair<long, long>> MergeSortedRegionListsLazy(IEnumerable<KeyValuePair<long, long>> a, IEnumerable<KeyValuePair<long, long>> b)
        {
            using (IEnumerator<KeyValuePair<long, long>> e = EnumeratorJoiner(a, b).GetEnumerator())
            {
                if (e.MoveNext())
                {
                    long blockStart = e.Current.Key;
                    long blockLength = e.Current.Value;
                    while (e.MoveNext())
                    {
                        if (e.Current.Key > blockStart + blockLength)
                        {
                            yield return new KeyValuePair<long, long>(blockStart, blockLength);
                            blockStart = e.Current.Key;
                            blockLength = e.Current.Value;
                        }
                        else
                        {
                            blockLength = Math.Max(blockLength, e.Current.Key + e.Current.Value - blockStart);
                        }
                    }
                    yield return new KeyValuePair<long, long>(blockStart, blockLength);
                }
            }
        }
    }
}
