using System;
using System.Collections.Generic;

namespace Lannoto.Providers.Replication.Providers.Target.Delta.VirtualDiskParentLocatorTools
{
    /// <summary>
    /// Keeps track of which byte ranges of a virtual disk file (or of one of its regions) are in
    /// use, so new structures can be placed in free space. Ranges are marked with Allocate while
    /// the file's structures are read, released with Deallocate, and AutoAllocate hands out the
    /// first free aligned range; when none fits, it is placed after the last used byte and Max
    /// grows to take it.
    /// </summary>
    internal sealed class RegionAllocator : IDisposable
    {
        /// <summary>
        /// A range handed out by AutoAllocate: Offset is aligned, Length is the length asked for.
        /// </summary>
        public struct Allocation
        {
            public Allocation(long offset, long length)
            {
                Offset = offset;
                Length = length;
            }

            public long Offset { get; }
            public long Length { get; }
        }

        private readonly long alignment;

        // Used ranges as start -> end (exclusive), kept sorted, merged and non-overlapping.
        private readonly SortedList<long, long> used = new SortedList<long, long>();

        /// <param name="max">The size of the space; ranges past it make it grow.</param>
        /// <param name="alignment">The boundary that AutoAllocate places ranges on.</param>
        public RegionAllocator(long max, long alignment)
        {
            if (max < 0)
                throw new ArgumentOutOfRangeException(nameof(max));
            if (alignment <= 0)
                throw new ArgumentOutOfRangeException(nameof(alignment));
            Max = max;
            this.alignment = alignment;
        }

        /// <summary>
        /// The end of the space. Allocations past it, and AutoAllocate when no free range fits,
        /// move it up.
        /// </summary>
        public long Max { get; set; }

        /// <summary>
        /// The smallest size that holds every used range: the end of the last one (0 when none).
        /// </summary>
        public long MinSize => used.Count == 0 ? 0 : used.Values[used.Count - 1];

        public void Allocate(long offset, long length)
        {
            if (offset < 0)
                throw new ArgumentOutOfRangeException(nameof(offset));
            if (length < 0)
                throw new ArgumentOutOfRangeException(nameof(length));
            if (length == 0)
                return;

            long start = offset;
            long end = checked(offset + length);

            // Ranges that overlap or touch the new one are merged into it.
            for (int i = used.Count - 1; i >= 0; i--)
            {
                long s = used.Keys[i];
                long e = used.Values[i];
                if (e < start || s > end)
                    continue;
                start = Math.Min(start, s);
                end = Math.Max(end, e);
                used.RemoveAt(i);
            }
            used.Add(start, end);

            if (end > Max)
                Max = end;
        }

        public void Allocate(long offset, ulong length)
        {
            Allocate(offset, checked((long)length));
        }

        public void Deallocate(long offset, long length)
        {
            if (offset < 0)
                throw new ArgumentOutOfRangeException(nameof(offset));
            if (length < 0)
                throw new ArgumentOutOfRangeException(nameof(length));
            if (length == 0)
                return;

            long start = offset;
            long end = checked(offset + length);

            // Cuts [start, end) out of every used range; a range that spans it is split in two.
            for (int i = used.Count - 1; i >= 0; i--)
            {
                long s = used.Keys[i];
                long e = used.Values[i];
                if (e <= start || s >= end)
                    continue;
                used.RemoveAt(i);
                if (s < start)
                    used.Add(s, start);
                if (e > end)
                    used.Add(end, e);
            }
        }

        public void Deallocate(long offset, ulong length)
        {
            Deallocate(offset, checked((long)length));
        }

        /// <summary>
        /// Marks and returns the first aligned free range of the given length within Max, or the
        /// first aligned range after the last used byte when none fits there.
        /// </summary>
        public Allocation AutoAllocate(long length)
        {
            if (length <= 0)
                throw new ArgumentOutOfRangeException(nameof(length));

            long candidate = 0;
            for (int i = 0; i < used.Count; i++)
            {
                long s = used.Keys[i];
                if (candidate + length <= s && candidate + length <= Max)
                    break;
                candidate = Align(Math.Max(candidate, used.Values[i]));
            }

            Allocate(candidate, length);
            return new Allocation(candidate, length);
        }

        private long Align(long value)
        {
            long rest = value % alignment;
            return rest == 0 ? value : checked(value + alignment - rest);
        }

        public void Dispose()
        {
            used.Clear();
        }
    }
}
