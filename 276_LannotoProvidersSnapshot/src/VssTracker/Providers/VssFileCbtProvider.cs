/*
 * Finds the changed byte ranges of one file between a previous snapshot and the current snapshot.
 * It resolves the file inside the current snapshot's device. If the file identity differs from the
 * previous one, it reports the whole file. Otherwise it maps the file's extents to volume offsets
 * and tests each touched block against a per-volume changed-block bitmap. FileChanges merges the
 * raw per-block ranges into maximal runs, and FileChangesBitmap turns those runs into a
 * bit-per-granule ulong bitmap.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Lannoto.Providers.Snapshot.VssTracker.Data;
using Lannoto.Providers.Snapshot.VssTracker.Interfaces;
using System.Collections.Generic;
using System.IO;

namespace Lannoto.Providers.Snapshot.VssTracker.Providers
{
    /// <summary>
    /// Provides functionality to detect changes between two Volume Shadow Copy 
    /// Service (VSS) snapshots.
    /// </summary>
    internal sealed class VssFileCbtProvider : IVssFileCbtProvider
    {
        /// <summary>
        /// Root device path of the current snapshot, resolved once in the constructor and prefixed
        /// to every file path.
        /// </summary>
        private readonly string vssDeviceRoot;
        private readonly UInt64 blockSize;
        /// <summary>
        /// One bit per volume block, least significant bit first within each byte; block i lives in
        /// byte i &gt;&gt; 3 at bit i &amp; 7.
        /// </summary>
        private readonly byte[] volumeBitmap;
                
        /// <summary>
        /// Throws on an empty snapshot id, an undefined block size, a snapshot that WMI does not
        /// find, or a null bitmap. The block size enum value is used directly as a byte count.
        /// </summary>
        public VssFileCbtProvider(Guid vssSnapshot, byte[] volumeBitmap, VssTrackerBlockSize blockSize)
        {
            if (vssSnapshot == Guid.Empty)
            {
                throw new ArgumentNullException("vssSnapshot");
            }
            if (!Enum.IsDefined(typeof(VssTrackerBlockSize), blockSize))
            {
                throw new ArgumentOutOfRangeException("blockSize");
            }

            vssDeviceRoot = NativeMethods.GetVssDeviceRoot(vssSnapshot);

            if (vssDeviceRoot == null)
            {
                throw new Exception(string.Format("Could not find from snapshot with ID {0}", vssSnapshot));
            }

            if (volumeBitmap == null)
            {
                throw new ArgumentNullException("volumeBitmap");
            }

            this.volumeBitmap = volumeBitmap;

            this.blockSize = (UInt64)blockSize;
        }

        /// <summary>
        /// Yields unmerged file ranges: the whole file for a new identity, the whole data for a
        /// resident file, whole compression units, or per-block slices of ordinary extents. The
        /// file handle stays open until enumeration finishes or the enumerator is disposed.
        /// </summary>
        private IEnumerable<VssTrackerRange> FileCBTInternal(string file, SystemFileIdentifier prevIdentifier)
        {
            // Leading separators are trimmed because Path.Combine returns the second argument
            // alone when it is rooted, which would drop the device root.
            string vssFilePath = Path.Combine(vssDeviceRoot, file.TrimStart('\\', '/'));
            using (SafeFileHandle toFileHandle = NativeMethods.WindowsCreateFile(vssFilePath, NativeMethods.EFileAccess.GenericRead,
                    NativeMethods.EFileShare.Read | NativeMethods.EFileShare.Write,
                    IntPtr.Zero, NativeMethods.ECreationDisposition.OpenExisting, 0, IntPtr.Zero))
            {
                if (toFileHandle.IsInvalid)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(),"error while opening file from current snapshot");
                }

                if ((NativeMethods.GetFileAttributes(vssFilePath) & FileAttributes.SparseFile) != 0) // query attributes instead of calling dll for better perf
                {
                    // have to materialize file to get reliable file identifier... 
                    throw new NotSupportedException("sparse files are not supported");
                }

                // A different identifier means this is not the same file as before, so nothing
                // from the previous snapshot can be reused; an empty file yields no range at all.
                if (prevIdentifier != NativeMethods.GetFileIdentifier(toFileHandle))
                {
                    long fileSize = NativeMethods.GetFileSize(toFileHandle);
                    if (fileSize != 0)
                    {
                        // File is not present in the previous snapshot. Write the whole file explicitly
                        yield return new VssTrackerRange(0, fileSize);
                    }
                    yield break;
                }

                int bytespercluster;
                long pointerbase;
                // Only the current snapshot's handle is passed, so the ReFS path does no
                // cross-snapshot cluster size check here.
                NativeMethods.GetClusterInfo(vssDeviceRoot, out bytespercluster, out pointerbase, toFileHandle);
                using (IEnumerator<LogicalFileExtent> extentEnumerator = NativeMethods.GetFileLogicalExtents(toFileHandle, bytespercluster, pointerbase).GetEnumerator())
                {
                    if (!extentEnumerator.MoveNext())
                    {
                        yield break;
                    }

                    // Only the first extent is tested, because a resident file yields exactly one
                    // extent whose virtual length is the file size.
                    if (extentEnumerator.Current.IsResident)
                    {
                        yield return new VssTrackerRange(0, extentEnumerator.Current.VirtualLength);
                        yield break;
                    }

                    do
                    {
                        LogicalFileExtent extent = extentEnumerator.Current;
                        long fileOffset = extent.VirtualOffset;
                        long volumeOffset = extent.PhysicalOffset;
                        long length = extent.PhysicalLength;
                        long endVolumeOffset = volumeOffset + length;

                        // Slices the extent at block boundaries. Example: block size 65536, volume
                        // offset 100000 and length 50000 (end 150000). The first slice runs to
                        // 131072, 31072 bytes in block 1. The second slice is clipped at the
                        // extent end, 18928 bytes in block 2.
                        while (length != 0)
                        {
                            // block number containing this offset
                            long blockIndex = volumeOffset / (long)blockSize;
                            // start offset of the block
                            long blockOffset = blockIndex * (long)blockSize;
                            // end offset of the bloch
                            long blockEndoffset = blockOffset + (long)blockSize;
                            // either the entire block gets copied or the end of the relevant extent, which ends within the block
                            long fileblocklength = (long)blockSize + blockOffset - volumeOffset;
                            if (blockEndoffset > endVolumeOffset)
                            {
                                fileblocklength -= blockEndoffset - endVolumeOffset;
                            }

                            // Example: block 10 is tested with byte 1 and mask 1 << 2.
                            if ((volumeBitmap[blockIndex >> 0x3] & (1 << (int)(blockIndex & 0x7))) != 0)
                            {
                                if (extent.IsCompressed)
                                {
                                    //write whole compression unit if block is in it, to avoid writing any partial compression units
                                    yield return new VssTrackerRange(extent.VirtualOffset, extent.VirtualLength);
                                    // One changed block is enough to emit the whole unit; break
                                    // leaves the slicing loop so the same unit is not emitted
                                    // twice.
                                    break;
                                }
                                else
                                {
                                    yield return new VssTrackerRange(fileOffset, fileblocklength);
                                }
                            }

                            fileOffset += fileblocklength;
                            volumeOffset += fileblocklength;
                            length -= fileblocklength;
                        }
                    } while (extentEnumerator.MoveNext());
                }
            }
        }

        /// <summary>
        /// Merges consecutive ranges whose offset equals the previous end. Example: (0,4096),
        /// (4096,4096) and (16384,4096) become (0,8192) and (16384,4096). A zero-length first run
        /// at offset 0 simply absorbs a first range that starts at 0.
        /// </summary>
        public IEnumerable<VssTrackerRange> FileChanges(string file, SystemFileIdentifier prevIdentifier)
        {
            long rangeOffset = 0;
            long rangeLength = 0;

            foreach (VssTrackerRange block in FileCBTInternal(file, prevIdentifier))
            {
                if (block.Offset == rangeOffset + rangeLength)
                {
                    // adjacent block, extend the current range
                    rangeLength += block.Length;
                }
                else
                {
                    if (rangeLength > 0)
                    {
                        yield return new VssTrackerRange(rangeOffset, rangeLength);
                    }
                    rangeLength = block.Length;
                    rangeOffset = block.Offset;
                }
            }

            if (rangeLength > 0)
            {
                yield return new VssTrackerRange(rangeOffset, rangeLength);
            }
        }

        /// <summary>
        /// Floor of log base 2 by halving the search width. Example: 4096 gives 8 from the 0xFF00
        /// test, then 4 from 0xF0, so 12. For 0 it returns 0.
        /// </summary>
        private static int Log2(int value)
        {
            int result = 0;
            if ((value & 0xFFFF0000L) != 0)
            {
                result += 16;
                value >>= 16;
            }
            if ((value & 0xFF00) != 0)
            {
                result += 8;
                value >>= 8;
            }
            if ((value & 0xF0) != 0)
            {
                result += 4;
                value >>= 4;
            }
            if ((value & 0xC) != 0)
            {
                result += 2;
                value >>= 2;
            }
            if ((value & 0x2) != 0)
            {
                result++;
            }
            return result;
        }

        /// <summary>
        /// Compares a file between the saved snapshot and the current snapshot and finds the changed parts.
        /// </summary>
        /// <param name="file">The absolute path to the file.</param>
        /// <param name="granularity">How many bytes to split the file into for comparison (default 0 - cbt block size). Must be a power of 2 between 4096 and 131072.</param>
        /// <returns>A bitmap where bit i is 1 if [granularity * i, granularity * i + (granularity - 1)] is different between the snapshots, and 0 otherwise.</returns>
        public ulong[] FileChangesBitmap(string file, SystemFileIdentifier prevIdentifier, int granularity = 0)
        {
            if (granularity < 0)
            {
                throw new ArgumentOutOfRangeException("granularity cannot be smaller than 0");
            }

            // Zero selects the tracker block size, which skips the power-of-two and range checks
            // applied to explicit values.
            if (granularity == 0)
            {
                granularity = (int)blockSize;
            }
            else
            {
                if ((granularity & (granularity - 1)) != 0)
                {
                    throw new Exception("granularity must be a power of 2");
                }
                if (granularity < 4096 || granularity > 131072)
                {
                    throw new ArgumentOutOfRangeException("granularity must be between 4096 and 131072");
                }
            }

            int granularityShift = Log2(granularity);

            long fileSize;
            using (SafeFileHandle fileHandle = NativeMethods.WindowsCreateFile(Path.Combine(vssDeviceRoot, file.TrimStart('\\', '/')), NativeMethods.EFileAccess.GenericRead,
                    NativeMethods.EFileShare.Read | NativeMethods.EFileShare.Write,
                    IntPtr.Zero, NativeMethods.ECreationDisposition.OpenExisting, 0, IntPtr.Zero))
            {
                if (fileHandle.IsInvalid)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "error while opening file from current snapshot");
                }
                fileSize = NativeMethods.GetFileSize(fileHandle);
            }

            // Ceiling division. Example: a size of 10000 with granularity 4096 gives 3 granules,
            // and 3 granules fit in one ulong.
            long granuleCount = fileSize / granularity + (fileSize % granularity != 0 ? 1 : 0);
            ulong[] bitmap = new ulong[(granuleCount + 63) / 64];

            foreach (VssTrackerRange range in FileChanges(file, prevIdentifier))
            {
                if (range.Length > 0)
                {
                    long firstBit = range.Offset >> granularityShift;
                    long lastBit = (range.Offset + range.Length - 1) >> granularityShift;
                    int firstWord = (int)(firstBit >> 6);
                    int lastWord = (int)(lastBit >> 6);
                    int firstBitInWord = (int)(firstBit & 63);
                    int lastBitInWord = (int)(lastBit & 63);
                    // Example: offset 8192, length 12288, granularity 4096 gives bits 2 to 4.
                    // firstMask clears bits 0 and 1, lastMask keeps bits 0 to 4, and their AND is
                    // 0x1C. When lastBitInWord is 63, the shift overflows to 0 and lastMask
                    // becomes all ones.
                    ulong firstMask = ~((1UL << firstBitInWord) - 1);
                    ulong lastMask = ((1UL << lastBitInWord) << 1) - 1;

                    if (firstWord == lastWord)
                    {
                        bitmap[firstWord] |= firstMask & lastMask;
                    }
                    else
                    {
                        // A range spanning several words sets the tail of the first word, fills
                        // every word between, and sets the head of the last word.
                        bitmap[firstWord] |= firstMask;
                        for (int word = firstWord + 1; word < lastWord; word++)
                        {
                            bitmap[word] = ulong.MaxValue;
                        }
                        bitmap[lastWord] |= lastMask;
                    }
                }
            }

            return bitmap;
        }
    }
}
