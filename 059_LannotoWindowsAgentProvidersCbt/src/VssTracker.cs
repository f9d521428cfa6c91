/*
 * Compares two VSS shadow copies of the same volume through a native change tracker. The
 * constructor looks up both snapshot IDs in WMI to check that they share a volume and are in time
 * order, then opens a native handle that Dispose or the finalizer frees. While the handle is open,
 * callers can read a changed-block bitmap or stream blocks, one at a time or merged into larger
 * contiguous chunks. Static helpers merge ordered range sequences: one subtracts one set of
 * allocated ranges from another, one finds regions where two mapping-block lists differ, and one
 * removes CBT-covered parts from those regions.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Microsoft.Win32.SafeHandles;
using System.Management;
using Ds = Lannoto.WindowsAgent.Contracts.Data;
using System.Linq;

namespace Lannoto.WindowsAgent.Providers.Cbt
{
    internal sealed class VssTracker : IDisposable
    {
        /// <summary>
        /// Native tracker handle; IntPtr.Zero means none is open or it has been freed, which
        /// Dispose relies on to free it only once.
        /// </summary>
        IntPtr handle;
        /// <summary>
        /// Block size in bytes, taken from the VssTrackerBlockSize value; it scales block numbers
        /// to byte offsets and sizes each read buffer.
        /// </summary>
        readonly ulong blockSize;

        /// <summary>
        /// Queries Win32_ShadowCopy by ID in braced "B" format and returns DeviceObject from the
        /// first match, with VolumeName and InstallDate converted from DMTF to DateTime; with no
        /// match it returns null and sets null and default outputs.
        /// </summary>
        static string GetVssDeviceRoot(Guid snapshotId, out string volume, out DateTime snapshotTime)
        {
            string query = $@"SELECT * FROM Win32_ShadowCopy WHERE ID = ""{snapshotId:B}""";

            using (var s = new ManagementObjectSearcher(new SelectQuery(query)))
            {
                using (var r = s.Get())
                {
                    foreach (var o in r)
                    {
                        snapshotTime = ManagementDateTimeConverter.ToDateTime(
                            (string)o.Properties["InstallDate"].Value);
                        volume = (string)o.Properties["VolumeName"].Value;
                        return (string)o.Properties["DeviceObject"].Value;
                    }
                }
            }

            snapshotTime = default(DateTime);
            volume = null;
            return null;
        }

        internal VssTracker(Guid from, Guid to, VssTrackerBlockSize blockSize, Ds.Cbt.VssTrackerFlags flags)
        {
            // Validation runs before any native call, so a bad argument never leaves a handle to
            // free.
            if (from == Guid.Empty)
                throw new ArgumentNullException("from");

            if (to == Guid.Empty)
                throw new ArgumentNullException("to");

            if (from == to)
                throw new Exception("from and to snapshots cannot be the same");

            if (!Enum.IsDefined(typeof(VssTrackerBlockSize), blockSize))
                throw new ArgumentOutOfRangeException("blockSize");

            string fromVolumeName;
            // A null device means WMI found no shadow copy with this ID.
            string fromDevice = GetVssDeviceRoot(from, out fromVolumeName, out DateTime fromTime);

            if (fromDevice == null)
                throw new Exception($@"Could not find from snapshot with ID {from}");

            if (fromVolumeName == null)
                throw new Exception($@"could not find original volume for from snapshot with ID {from}");

            string toVolumeName;
            string toDevice = GetVssDeviceRoot(to, out toVolumeName, out DateTime toTime);

            if (toDevice == null)
                throw new Exception($@"Could not find to snapshot with ID {to}");

            if (toVolumeName == null)
                throw new Exception($@"could not find original volume for to snapshot with ID {to}");

            // Both snapshots must come from the same original volume; the native init below is
            // given only toVolumeName.
            if (!string.Equals(fromVolumeName, toVolumeName))
                throw new Exception("snapshots are not of the same volume");

            // Times come from InstallDate, so "to" must be strictly later; equal timestamps are
            // rejected.
            if (toTime <= fromTime)
                throw new Exception("TO snapshot must be more recent than FROM snapshot");

            this.blockSize = (ulong)blockSize;

            // The WMI query used braced IDs, but the native init gets the hyphenated "D" form
            // without braces.
            Ds.Cbt.VssTrackerErrorCode errorCode = NativeMethods.VssTrackerInit(out this.handle,
                toVolumeName,
                from.ToString("D"), to.ToString("D"),
                this.blockSize, flags);

            if (errorCode != 0)
            {
                // The out parameter may already hold a value, so it is reset before throwing;
                // otherwise the finalizer would call VssTrackerFreeHandle on it.
                this.handle = IntPtr.Zero;
                throw new Ds.Cbt.VssTrackerException(errorCode);
            }
        }

        /// <summary>
        /// Safe to call more than once: after the first call the handle is zero and later calls,
        /// including the finalizer's, do nothing.
        /// </summary>
        public void Dispose()
        {
            if (handle != IntPtr.Zero)
            {
                NativeMethods.VssTrackerFreeHandle(handle);
                handle = IntPtr.Zero;
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Frees the native handle if the object was never disposed.
        /// </summary>
        ~VssTracker() { this.Dispose(); }

        /// <summary>
        /// One bit per block of the volume, set where the block changed between the two snapshots.
        /// The first call asks the tracker for the size, the second fills the buffer.
        /// </summary>
        public unsafe byte[] VolumeChangesBitmap()
        {
            ulong size = 0;
            // Probe call: with a null buffer and size 0 the tracker reports the needed size, so
            // Ok, BufferIsNull and BufferTooSmall all count as success here.
            Ds.Cbt.VssTrackerErrorCode errorCode = NativeMethods.VssTrackerGetDiffBitmap(this.handle, null, ref size);
            if (errorCode != Ds.Cbt.VssTrackerErrorCode.Ok && errorCode != Ds.Cbt.VssTrackerErrorCode.BufferIsNull && errorCode != Ds.Cbt.VssTrackerErrorCode.BufferTooSmall)
                throw new Ds.Cbt.VssTrackerException(errorCode);

            byte[] bitmap = new byte[size];
            // Pinning keeps the array from moving while the native code writes into it.
            fixed (byte* data = bitmap)
            {
                errorCode = NativeMethods.VssTrackerGetDiffBitmap(this.handle, data, ref size);
            }

            if (errorCode != Ds.Cbt.VssTrackerErrorCode.Ok)
                throw new Ds.Cbt.VssTrackerException(errorCode);

            // Trims the array to the size the second call reported.
            Array.Resize(ref bitmap, (int)size);
            return bitmap;
        }

        /// <summary>
        /// Wraps the native read: tmpSize starts as the buffer capacity, and VolumeGetBlocks treats
        /// the returned size as the count of valid bytes.
        /// </summary>
        Ds.Cbt.VssTrackerErrorCode VolumeGetBlock(byte[] data, out ulong size, out ulong blockNumber, bool diffStrict)
        {
            ulong tmpSize = (ulong)data.Length;
            ulong tmpBlockNumber;
            Ds.Cbt.VssTrackerErrorCode errorCode = NativeMethods.VssTrackerGetBlock(this.handle, ref data, ref tmpSize, out tmpBlockNumber, diffStrict);
            size = tmpSize;
            blockNumber = tmpBlockNumber;
            return errorCode;
        }

        /// <summary>
        /// Lazy: each MoveNext makes one native read, and Eof ends the sequence. Any other nonzero
        /// code throws.
        /// </summary>
        public IEnumerable<VssTrackerBlock> VolumeGetBlocks(bool diffStrict = false)
        {
            while (true)
            {
                // A fresh buffer per block is needed because each yielded VssTrackerBlock keeps
                // the array.
                byte[] data = new byte[this.blockSize];

                ulong size;
                ulong blockNumber;
                Ds.Cbt.VssTrackerErrorCode errorCode = this.VolumeGetBlock(data, out size, out blockNumber, diffStrict);

                if (errorCode == Ds.Cbt.VssTrackerErrorCode.Eof)
                    yield break;

                if (errorCode != 0)
                    throw new Ds.Cbt.VssTrackerException(errorCode);

                Array.Resize(ref data, (int)size);

                // Converts block number to byte offset; for example block 3 with K4 gives 3 × 4096
                // = 12288.
                yield return new VssTrackerBlock(blockNumber * this.blockSize, data);
            }
        }

        // coalesces sequential blocks into chunks of at most maxSize bytes (default 64M)
        public IEnumerable<VssTrackerBlock> VolumeGetBlocksCoalesced(bool diffStrict = false, int maxSize = 64 * (1024 * 1024))
        {
            // A chunk must hold at least one whole block.
            if (maxSize < (int)this.blockSize)
                throw new ArgumentOutOfRangeException(nameof(maxSize));

            // Rounds down to a whole number of blocks, using the fact that every block size is a
            // power of two; for example 100000 with 4096 gives 98304, which is 24 blocks.
            maxSize = (int)((int)maxSize & ~(int)(this.blockSize - 1));

            byte[] buffer = new byte[maxSize];
            ulong firstOffset = 0;
            ulong currentSize = 0;

            foreach (var block in this.VolumeGetBlocks(diffStrict))
            {
                ulong blockOffset = block.Offset;
                byte[] blockData = block.Data;

                // Appends only when the block starts exactly where the current chunk ends and
                // still fits; a gap or a full chunk starts a new one.
                if (blockOffset == firstOffset + currentSize
                    && ((ulong)maxSize - currentSize >= (ulong)blockData.Length))
                {
                    Buffer.BlockCopy(blockData, 0, buffer, (int)currentSize, blockData.Length);
                    currentSize += (ulong)blockData.Length;
                }
                else
                {
                    if (currentSize > 0)
                    {
                        // Shrinks the chunk to its filled length before yielding it.
                        Array.Resize(ref buffer, (int)currentSize);
                        yield return new VssTrackerBlock(firstOffset, buffer);

                        currentSize = (ulong)blockData.Length;

                        // The yielded array is never written again: the new chunk starts in a
                        // larger copy of the incoming block, which is already in place at position
                        // zero.
                        Array.Resize(ref blockData, maxSize);
                        buffer = blockData;
                    }
                    else
                    {
                        // Only for the first block, and only when it does not start at offset 0; a
                        // first block at offset 0 takes the append branch above.
                        currentSize = (ulong)blockData.Length;
                        Buffer.BlockCopy(blockData, 0, buffer, 0, blockData.Length);
                    }

                    firstOffset = blockOffset;
                }
            }

            // Flushes the last partial chunk after the block stream ends.
            if (currentSize > 0)
            {
                Array.Resize(ref buffer, (int)currentSize);
                yield return new VssTrackerBlock(firstOffset, buffer);
            }
        }

        /// <summary>
        /// Yields the parts of h1's ranges that no h2 range covers. It assumes both sequences are
        /// ascending and do not overlap. r1 is the current h2 range, and r2 is the remaining piece
        /// of the current h1 range, where length 0 means fetch the next one. For example, h1
        /// [0,100) and h2 [40,60) yield [0,40), then [60,100) once h2 runs out.
        /// </summary>
        static IEnumerable<Ds.Cbt.VssTrackerRange> FindDeallocatedAreas(SafeFileHandle h1, SafeFileHandle h2)
        {
            using (var e1 = new AllocatedRangesEnumerable(h1).GetEnumerator())
            using (var e2 = new AllocatedRangesEnumerable(h2).GetEnumerator())
            {
                Ds.Cbt.VssTrackerRange r1;
                Ds.Cbt.VssTrackerRange r2 = default(Ds.Cbt.VssTrackerRange);

                // With no h2 ranges at all, every h1 range passes through unchanged.
                if (!e2.MoveNext())
                {
                    while (e1.MoveNext())
                        yield return e1.Current;

                    yield break;
                }

                r1 = e2.Current;

                while (true)
                {
                    if (r2.Length == 0)
                    {
                        if (!e1.MoveNext())
                            yield break;

                        r2 = e1.Current;
                    }

                    if (r2.Offset < r1.Offset)
                    {
                        if (r2.Offset + r2.Length <= r1.Offset)
                        {
                            yield return r2;
                            r2 = default(Ds.Cbt.VssTrackerRange);
                            continue;
                        }

                        // r2 overlaps the start of r1, so the head before r1 is emitted and only
                        // the tail past r1's end, if any, is kept.
                        long length = r1.Offset - r2.Offset;
                        if (length > 0)
                            yield return new Ds.Cbt.VssTrackerRange(r2.Offset, length);

                        long e = r2.Offset + r2.Length;
                        long e2Prime = r1.Offset + r1.Length;
                        r2 = (e > e2Prime) ? new Ds.Cbt.VssTrackerRange(e2Prime, e - e2Prime) : default(Ds.Cbt.VssTrackerRange);
                        continue;
                    }

                    // r2 lies past r1, so the code moves to the next h2 range; if none is left,
                    // the rest of h1 is emitted as is.
                    if (r2.Offset >= r1.Offset + r1.Length)
                    {
                        if (!e2.MoveNext()) {
                            if (r2.Length > 0)
                                yield return r2;

                            while (e1.MoveNext())
                                yield return e1.Current;

                            yield break;
                        }

                        r1 = e2.Current;
                        continue;
                    }

                    // r2 starts inside r1, so only the part past r1's end survives.
                    long e1Prime = r2.Offset + r2.Length;
                    long r1End = r1.Offset + r1.Length;
                    r2 = (e1Prime > r1End) ? new Ds.Cbt.VssTrackerRange(r1End, e1Prime - r1End) : default(Ds.Cbt.VssTrackerRange);
                }
            }
        }

        /// <summary>
        /// Floor of the base-2 logarithm by binary search over bit widths; for example 4096 gives
        /// 8+4 = 12. Both 0 and 1 give 0.
        /// </summary>
        static int Log2(int value)
        {
            int log2 = 0;

            if ((value & ~0xFFFF) != 0)
            {
                log2 += 16;
                value >>= 16;
            }
            if ((value & ~0xFF) != 0)
            {
                log2 += 8;
                value >>= 8;
            }
            if ((value & ~0xF) != 0)
            {
                log2 += 4;
                value >>= 4;
            }
            if ((value & ~0x3) != 0)
            {
                log2 += 2;
                value >>= 2;
            }
            if ((value & ~0x1) != 0)
            {
                log2++;
            }

            return log2;
        }

        /// <summary>
        /// Walks two mapping-block lists in step by cumulative plaintext position. Blocks are
        /// compared only when both lists start a block at the same position. A block counts as
        /// matching when length, zero flag and inactive flag agree, and, unless b1 is blank, the
        /// checksums agree over a length of 16. The gaps between matching blocks, in b1's source
        /// offsets and up to maxsize, are yielded as differing ranges.
        /// </summary>
        static IEnumerable<Ds.Cbt.VssTrackerRange> MappingDifferences(IEnumerable<VssTrackerMappingBlock> db1,
            IEnumerable<VssTrackerMappingBlock> db2, long maxsize)
        {
            long pos1 = 0, pos2 = 0;

            long begin = 0;

            using (var e1 = db1.GetEnumerator())
            using (var e2 = db2.GetEnumerator())
            {
                while (true)
                {
                    VssTrackerMappingBlock b1;
                    // Only the list that is behind, or both when even, gets advanced; the other
                    // side is left as a default block.
                    if (pos1 <= pos2)
                    {
                        if (!e1.MoveNext())
                            break;

                        b1 = e1.Current;
                    }
                    else
                        b1 = default(VssTrackerMappingBlock);

                    VssTrackerMappingBlock b2;
                    if (pos2 > pos1)
                        b2 = default(VssTrackerMappingBlock);
                    else
                    {
                        if (!e2.MoveNext())
                            break;

                        b2 = e2.Current;
                        pos2 += b2.PlaintextLength;
                    }

                    // A zero length marks "not fetched this round", since the constructor rejects
                    // real blocks with a length of zero or less.
                    if (b1.PlaintextLength == 0)
                        continue;

                    pos1 += b1.PlaintextLength;

                    if (b2.PlaintextLength == 0)
                        continue;

                    if (b1.PlaintextLength != b2.PlaintextLength)
                        continue;

                    if (b1.IsZero ^ b2.IsZero)
                        continue;

                    if (b1.IsInactive ^ b2.IsInactive)
                        continue;

                    if (!b1.IsBlank)
                        if (!NativeMethods.ArrayEquals(b1.PlaintextChecksum, b2.PlaintextChecksum, 16))
                            continue;

                    // Example: lists with lengths 100,100 where the second pair differs and
                    // maxsize is 200. The first pair matches at offset 0, so begin becomes 100.
                    // The second pair is skipped, and the tail [100,200) is yielded below.
                    if (b1.OffsetInSource != begin)
                        yield return new Ds.Cbt.VssTrackerRange(begin, b1.OffsetInSource - begin);

                    begin = b1.OffsetInSource + b1.PlaintextLength;
                }
            }

            if (begin < maxsize)
            {
                yield return new Ds.Cbt.VssTrackerRange(begin, maxsize - begin);
            }
        }

        /// <summary>
        /// Lookup of the set-bit count for each byte value; for example index 0x0B holds 3.
        /// </summary>
        static readonly byte[] Bitcounts = Enumerable.Range(0, 256).Select(x => (byte)Enumerable.Range(0, 8).Count(y => (x & (1 << y)) != 0)).ToArray();

        /// <summary>
        /// Both the difference ranges and cbt must be ascending. If there are no differences, cbt
        /// is never enumerated.
        /// </summary>
        static IEnumerable<Ds.Cbt.VssTrackerRange> AreasToTest(IEnumerable<VssTrackerMappingBlock> db1,
            IEnumerable<VssTrackerMappingBlock> db2, long maxsize, IEnumerable<Ds.Cbt.VssTrackerRange> cbt)
        {
            using (var ranges = VssTracker.MappingDifferences(db1, db2, maxsize).GetEnumerator())
            {
                if (!ranges.MoveNext())
                    yield break;

                Ds.Cbt.VssTrackerRange range = ranges.Current;

                //
                // Note: Yields the parts of the mapping differences that are not covered
                // by any CBT range.
                //
                foreach (var change in cbt)
                {
                    // s2 is the end of the CBT change and e2 the end of the current difference
                    // range.
                    long s2 = change.Offset + change.Length;
                    long e2 = range.Offset + range.Length;

                    while (range.Offset < s2) {
                        // For example, range [0,100) and change [30,50) yield [0,30), and the
                        // range becomes [50,100) for later changes.
                        if (range.Offset < change.Offset) {
                            if (e2 <= change.Offset) {
                                yield return range;

                                if (!ranges.MoveNext()) yield break;

                                range = ranges.Current;
                                e2 = range.Offset + range.Length;
                                continue;
                            }

                            yield return new Ds.Cbt.VssTrackerRange(range.Offset, change.Offset - range.Offset);
                        }

                        // A range lying entirely inside the change is dropped, and the next range
                        // is taken.
                        if (e2 > s2)
                            range = new Ds.Cbt.VssTrackerRange(s2, e2 - s2);
                        else if (!ranges.MoveNext()) yield break;
                        else range = ranges.Current;

                        e2 = range.Offset + range.Length;
                    }
                }

                // After the last change, the current, possibly trimmed range and all remaining
                // ranges are uncovered.
                yield return range;

                while (ranges.MoveNext())
                    yield return ranges.Current;
            }
        }
    }

    /// <summary>
    /// One piece of volume data and its byte offset, as produced by VolumeGetBlocks or
    /// VolumeGetBlocksCoalesced.
    /// </summary>
    public struct VssTrackerBlock
    {
        public readonly ulong Offset;
        public readonly byte[] Data;

        /// <summary>
        /// Compares the first length bytes eight at a time, then picks up the remainder using the
        /// 4, 2 and 1 bits of length; for example 15 is checked as 8+4+2+1. The same reference
        /// returns true and a single null returns false. A length beyond either array throws.
        /// </summary>
        internal static unsafe bool ArrayEquals(byte[] a1, byte[] a2, int length)
        {
            if (a1 == a2)
                return true;

            if (a1 == null || a2 == null)
                return false;

            if (length < 0 || a1.Length < length || a2.Length < length)
                throw new ArgumentException("parameter length is invalid");

            fixed (byte* ptr1 = a1, ptr2 = a2)
            {

                byte* p1 = ptr1, p2 = ptr2;

                for (int i = 0; i < length / sizeof(Int64); i++)
                {
                    if (*(Int64*)p1 != *(Int64*)p2)
                        return false;

                    p1 += sizeof(Int64);
                    p2 += sizeof(Int64);
                }

                if ((length & sizeof(Int32)) != 0)
                {
                    if (*(Int32*)p1 != *(Int32*)p2)
                        return false;

                    p1 += sizeof(Int32);
                    p2 += sizeof(Int32);
                }

                if ((length & sizeof(Int16)) != 0)
                {
                    if (*(Int16*)p1 != *(Int16*)p2)
                        return false;

                    p1 += sizeof(Int16);
                    p2 += sizeof(Int16);
                }

                if ((length & 1) != 0)
                {
                    if (*p1 != *p2)
                        return false;
                }

                return true;
            }
        }

        public long Length { get { return this.Data.Length; } }

        public VssTrackerBlock(ulong offset, byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            this.Offset = offset;
            this.Data = data;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is VssTrackerBlock))
                return false;

            // The length check comes first, so the content comparison always has a valid length.
            return ((VssTrackerBlock)obj).Offset == this.Offset
                && ((VssTrackerBlock)obj).Length == this.Length
                && ArrayEquals(((VssTrackerBlock)obj).Data, this.Data, this.Data.Length);
        }

        public static bool operator ==(VssTrackerBlock a, VssTrackerBlock b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(VssTrackerBlock a, VssTrackerBlock b)
        {
            return !a.Equals(b);
        }

        /// <summary>
        /// Hashes only offset and length, so blocks that are equal by content always get equal
        /// hashes.
        /// </summary>
        public override int GetHashCode()
        {
            return Ds.ObjectHash.CombineHashCodes(this.Offset.GetHashCode(), this.Length.GetHashCode());
        }
    }

    /// <summary>
    /// Describes one mapping block compared by MappingDifferences.
    /// </summary>
    public struct VssTrackerMappingBlock
    {
        public readonly Int64 OffsetInSource;
        public readonly Int64 PlaintextLength;
        public readonly bool IsBlank;
        public readonly bool IsZero;
        public readonly bool IsInactive;
        public readonly byte[] PlaintextChecksum;

        public VssTrackerMappingBlock(Int64 offsetInSource,
            Int64 plaintextLength,
            bool isBlank,
            bool isZero,
            bool isInactive,
            byte[] plaintextChecksum)
        {
            // A positive length is enforced so that a default instance, with length 0, can serve
            // as the "no block" marker in MappingDifferences; the checksum is not checked.
            if (plaintextLength <= 0)
                throw new ArgumentOutOfRangeException("plaintextLength");

            if (offsetInSource < 0)
                throw new ArgumentOutOfRangeException("offsetInSource");

            this.OffsetInSource = offsetInSource;
            this.PlaintextLength = plaintextLength;
            this.IsBlank = isBlank;
            this.IsZero = isZero;
            this.IsInactive = isInactive;
            this.PlaintextChecksum = plaintextChecksum;
        }
    }

    /// <summary>
    /// Block sizes in bytes, all powers of two as the masking in VolumeGetBlocksCoalesced requires;
    /// the constructor rejects any value not listed here.
    /// </summary>
    public enum VssTrackerBlockSize : ulong
    {
        K4 = 4 * 1024,
        K16 = 16 * 1024,
        K32 = 32 * 1024,
        K64 = 64 * 1024,
        K128 = 128 * 1024,
    }
}
