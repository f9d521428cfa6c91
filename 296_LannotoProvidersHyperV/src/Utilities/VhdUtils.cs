/*
 * Reports which byte ranges of a VHD image hold data, as sorted (start, length) pairs in
 * disk-offset space, following the big-endian footer and dynamic-header layout of the VHD format.
 * The public entry reads one file, then walks the differencing chain through parent locators and
 * unions each parent's ranges with the running result. Each file is parsed by reading the footer,
 * then for dynamic and differencing disks the dynamic header, whose block allocation table is
 * scanned for allocated runs. Parent identity values read from a child are passed down as
 * expectations the next file's footer must match.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Data.DataStructures;

namespace Lannoto.Providers.HyperV.Utilities
{
    public static class VhdUtils
    {
        /// <summary>
        /// Sorts both inputs by start and coalesces ranges that overlap or touch, writing merged
        /// entries back into the sorted array in place. Null inputs count as empty. Example:
        /// (0,10),(5,10),(20,5) gives end 10 for the first entry; 5 ≤ 10 so its length becomes
        /// max(10,15)−0 = 15; then 20 &gt; 15 starts a new entry, giving (0,15),(20,5).
        /// </summary>
        static LannotoTuple<ulong, ulong>[] MergeActiveAreas(LannotoTuple<ulong, ulong>[] a, LannotoTuple<ulong, ulong>[] b)
        {
            a = (a ?? new LannotoTuple<ulong, ulong>[0]).Concat(b ?? new LannotoTuple<ulong, ulong>[0]).OrderBy(x => x.Item1).ToArray();

            if (a.Length == 0)
                return a;

            // Index of the last entry written so far; entries after it are copies not yet merged.
            int curr = 0; // current output entry
            for (int i = 1; i < a.Length; i++)
            {
                ulong endOfCurr = a[curr].Item1 + a[curr].Item2;
                // Uses ≤ so a range starting exactly at the current end is joined rather than kept
                // as an adjacent separate pair.
                if (a[i].Item1 <= endOfCurr)
                    a[curr].Item2 = Math.Max(endOfCurr, a[i].Item1 + a[i].Item2) - a[curr].Item1;
                else
                    a[++curr] = a[i];
            }

            // Only the first curr+1 slots hold merged results; the rest are leftover inputs.
            return a.Take(curr + 1).ToArray();
        }


        /// <summary>
        /// Returns the union of allocated areas over the whole parent chain. The loop ends once the
        /// last file read yields null locators, which happens for any disk that is not of the
        /// differencing type.
        /// </summary>
        public static LannotoTuple<ulong, ulong>[] GetAllocatedAreas(string vhdPath, ILogProvider log = null)
        {
            log = log ?? BlankLogProvider.Instance;
            Dictionary<string, string> locators; Guid? timestamp; uint? uniqueId;
            LannotoTuple<ulong, ulong>[] result = GetAllocatedAreas(vhdPath, out locators, null, null, out timestamp, out uniqueId, log);
            // Case-insensitive set of files already read, so a chain that leads back to a visited
            // path is refused.
            HashSet<string> visitedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { vhdPath };
            while (locators != null)
            {
                List<KeyValuePair<string, string>> searchPaths = new List<KeyValuePair<string, string>>();
                // The W2ru locator is listed first, so it is tried before W2ku.
                if (locators.ContainsKey("W2ru"))
                    searchPaths.Add(new KeyValuePair<string, string>("W2ru", locators["W2ru"]));
                if (locators.ContainsKey("W2ku"))
                    searchPaths.Add(new KeyValuePair<string, string>("W2ku", locators["W2ku"]));
                Guid? expectedTimestamp = timestamp;
                uint? expectedUniqueId = uniqueId;
                bool found = false;
                foreach (KeyValuePair<string, string> path in searchPaths)
                {
                    // Any exception for a candidate, including the circular-chain one, is
                    // swallowed and the next candidate is tried; only when none succeeds does the
                    // not-found exception escape.
                    try
                    {
                        // A W2ru value is resolved against the directory of the current file; a
                        // W2ku value is used as it stands.
                        string nextPath = path.Key == "W2ru" ? Path.GetFullPath(Path.Combine(Path.GetDirectoryName(vhdPath), path.Value)) : path.Value;
                        if (!visitedPaths.Add(nextPath))
                            throw new Exception("differencing vhd parent chain is circular");
                        // The parent's own locators and identity values overwrite the loop
                        // variables, so the next pass looks for the grandparent and checks it
                        // against what this parent recorded.
                        result = MergeActiveAreas(result, GetAllocatedAreas(nextPath, out locators, expectedTimestamp, expectedUniqueId, out timestamp, out uniqueId, log));
                        vhdPath = nextPath;
                        found = true;
                        break;
                    }
                    catch { } // Next path...
                }

                if (!found)
                    throw new Exception("differencing vhd parent could not be found");
            }

            return result;
        }

        /// <summary>
        /// Opens one image read-only and returns its allocated areas. When the expected id or
        /// timestamp is given, the footer must match them; for a differencing disk the out
        /// parameters receive its parent locators and parent identity, otherwise they stay null.
        /// </summary>
        static LannotoTuple<ulong, ulong>[] GetAllocatedAreas(string vhdPath,
                                                             out Dictionary<string, string> locators,
                                                             Guid? uniqueId,
                                                             uint? timestamp,
                                                             out Guid? parentUniqueId,
                                                             out uint? parentTimestamp,
                                                             ILogProvider log)
        {
            parentTimestamp = null;
            locators = null;
            parentUniqueId = null;
            log = log ?? BlankLogProvider.Instance;
            using (var s = new FileStream(FileOp.Open(vhdPath, FileMode.Open, FileAccess.Read, FileShare.Read, FileOp.FileAttrib.BackupSemantics), FileAccess.Read))
            {
                VhdFooter footerBackup;
                // The footer is read from the last 512 bytes; if that copy fails validation, the
                // copy at offset 0 is tried instead.
                try
                {
                    footerBackup = new VhdFooter(s, s.Length - 512);
                }
                catch
                {
                    footerBackup = new VhdFooter(s, 0);
                }
                if (uniqueId.HasValue && footerBackup.UniqueId != uniqueId.Value)
                    throw new Exception("parent unique id mismatch");
                // An expected timestamp of zero disables the timestamp check.
                if (timestamp.HasValue && timestamp.Value != 0 && footerBackup.Timestamp != timestamp.Value)
                    throw new Exception("parent timestamp mismatch");
                // A fixed disk has no allocation table, so its whole CurrentSize counts as one
                // allocated area.
                if (footerBackup.DiskType == 2) // FixedHardDisk
                    return new LannotoTuple<ulong, ulong>[] { new LannotoTuple<ulong, ulong>(0, footerBackup.CurrentSize) };
                var dynheader = new DynamicHeader(s, (long)footerBackup.DataOffset, footerBackup.CurrentSize);

                if (footerBackup.DiskType == 4) // DifferencingHardDisk
                {
                    locators = dynheader.ParentLocators.ToDictionary(x => x.Key, x => x.Value);
                    parentTimestamp = dynheader.ParentTimestamp;
                    parentUniqueId = dynheader.ParentUniqueId;
                }

                // The table scan sets the stream position itself, which matters because reading
                // parent locators moved it elsewhere.
                return GetAllocatedAreas(s, dynheader.MaxTableEntries, (long)dynheader.TableOffset, dynheader.BlockSize, footerBackup.CurrentSize);
            }
        }

        /// <summary>
        /// Walks the block allocation table one 4-byte big-endian entry at a time; uint.MaxValue
        /// marks an unallocated block, and each run of other entries becomes one area. Example with
        /// 2 MB blocks, a 6 MB disk and entries [used, unused, used]: the unused entry closes (0, 2
        /// MB) and moves areaStart to 4 MB; after the loop (4 MB, 2 MB) is added.
        /// </summary>
        static LannotoTuple<ulong, ulong>[] GetAllocatedAreas(Stream s, uint entries, long offset, uint blockSize, ulong DiskLength)
        {
            var areas = new List<LannotoTuple<ulong, ulong>>();

            byte[] temp = new byte[4];

            s.Position = offset;

            ulong areaStart = 0;
            ulong pos = 0;

            for (int count = 0; count < entries; count++)
            {
                if (s.Read(temp, 0, 4) != 4)
                    throw new Exception("could not read BAT entry");
                uint blockAddress = ReadUint32(temp, 0);
                if (blockAddress == uint.MaxValue)
                {
                    if (areaStart != pos)
                        areas.Add(new LannotoTuple<ulong, ulong>(areaStart, pos - areaStart));
                    // Clamped to DiskLength so a final partial block cannot push the start past
                    // the disk end.
                    areaStart = Math.Min(DiskLength, pos + blockSize);
                }
                pos += blockSize;
            }
            // Closes the trailing run; if the last block was unallocated, areaStart equals
            // DiskLength and nothing is added.
            if (areaStart != DiskLength)
                areas.Add(new LannotoTuple<ulong, ulong>(areaStart, DiskLength - areaStart));

            return areas.ToArray();
        }


        /// <summary>
        /// Parses and validates the 1024-byte dynamic header at the footer's DataOffset, throwing
        /// on any mismatch.
        /// </summary>
        private struct DynamicHeader
        {
            public readonly string Cookie;
            public readonly string ParentUnicodeName;
            public readonly ulong DataOffset;
            public readonly ulong TableOffset;
            public readonly uint HeaderVersion;
            public readonly uint MaxTableEntries;
            public readonly uint BlockSize;
            public readonly uint Checksum;
            public readonly uint ParentTimestamp;
            public readonly Guid ParentUniqueId;
            public readonly DynamicParentLocator[] ParentLocators;

            public DynamicHeader(Stream s, long offset, ulong diskLength)
            {
                if (s == null)
                    throw new ArgumentNullException("s");
                if (offset < 0)
                    throw new Exception("invalid vhd");
                byte[] dhd = new byte[1024];
                s.Position = offset;
                if (s.Read(dhd, 0, 1024) != 1024)
                    throw new Exception("could not read dynamic header");
                Cookie = Encoding.ASCII.GetString(dhd, 0, 8);
                if (Cookie != "cxsparse")
                    throw new Exception("invalid vhd");
                DataOffset = VhdUtils.ReadUint64(dhd, 8);
                // The header's own data offset field must be all ones.
                if (DataOffset != ulong.MaxValue)
                    throw new Exception("invalid vhd");
                TableOffset = VhdUtils.ReadUint64(dhd, 16);
                HeaderVersion = VhdUtils.ReadUint32(dhd, 24);
                if (HeaderVersion != 0x10000)
                    throw new Exception("invalid vhd");
                MaxTableEntries = VhdUtils.ReadUint32(dhd, 28);
                BlockSize = VhdUtils.ReadUint32(dhd, 32);
                if (BlockSize != 2097152 && BlockSize != 524288) // 2 MB and 0.5 MB
                    throw new Exception("invalid block size");
                // The table must have exactly ceil(diskLength / BlockSize) entries; for example a
                // 5 MB disk with 2 MB blocks needs (5 MB + 2 MB − 1) / 2 MB = 3.
                if (MaxTableEntries != (diskLength + BlockSize - 1) / BlockSize)
                    throw new Exception("invalid max entries field in dynamic header");

                Checksum = VhdUtils.ReadUint32(dhd, 36);
                // The checksum bytes are zeroed before summing, because the stored value is the
                // ones' complement of the byte sum taken with that field cleared.
                dhd[36] = dhd[37] = dhd[38] = dhd[39] = 0;
                if (~dhd.Sum(x => x) != (int)Checksum)
                    throw new Exception("invalid checksum in dynamic header");

                ParentUniqueId = new Guid(dhd.Skip(40).Take(16).ToArray());
                ParentTimestamp = VhdUtils.ReadUint32(dhd, 56);
                // The parent name is big-endian UTF-16 in a 512-byte field, cut at the first NUL.
                ParentUnicodeName = Encoding.BigEndianUnicode.GetString(dhd, 64, 512);
                int index = ParentUnicodeName.IndexOf('\0');
                if (index >= 0)
                    ParentUnicodeName = ParentUnicodeName.Substring(0, index);
                // Eight 24-byte locator entries start at byte 576; entries whose platform code is
                // not one of the two the switch maps to W2ku or W2ru are dropped.
                ParentLocators = new DynamicParentLocator[8];
                for (int count = 0; count < 8; count++)
                    ParentLocators[count] = new DynamicParentLocator(s, dhd, 576 + 24 * count);
                ParentLocators = ParentLocators.Where(x => x.PlatformCode == 0x57326B75 || x.PlatformCode == 0x57327275).ToArray();

                // Bytes from 768 to the end of the header must all be zero.
                if (dhd.Skip(768).Any(x => x != 0))
                    throw new Exception("invalid vhd");
            }


            /// <summary>
            /// One parent locator entry; rejected entries keep PlatformCode 0 and null Key and
            /// Value, so the filter in the header removes them.
            /// </summary>
            public struct DynamicParentLocator
            {
                public readonly uint PlatformCode;
                public readonly uint PlatformDataSpace;
                public readonly uint PlatformDataLength;
                public readonly ulong PlatformDataOffset;
                public readonly string Key;
                public readonly string Value;


                public DynamicParentLocator(Stream s, byte[] b, int offset)
                {
                    PlatformCode = VhdUtils.ReadUint32(b, offset);
                    PlatformDataSpace = VhdUtils.ReadUint32(b, offset + 4);
                    PlatformDataLength = VhdUtils.ReadUint32(b, offset + 8);
                    PlatformDataOffset = VhdUtils.ReadUint64(b, offset + 16);
                    // Rejects the entry when its data space is not a multiple of 512, its data
                    // length exceeds the space, its reserved bytes 12–15 are not zero, or its code
                    // is unrecognised.
                    if ((PlatformDataSpace & 511) != 0 ||
                        (PlatformDataLength > PlatformDataSpace) ||
                        ((b.Skip(offset + 12).Take(4).Any(x => x != 0))) ||
                        (PlatformCode != 0x57326B75 && PlatformCode != 0x57327275))
                    {
                        PlatformCode = 0;
                        Key = null; Value = null;
                        return;
                    }
                    // The locator's path is read from elsewhere in the file and decoded as
                    // little-endian UTF-16.
                    byte[] data = new byte[PlatformDataLength];
                    s.Position = (long)PlatformDataOffset;
                    s.Read(data, 0, data.Length);
                    Value = Encoding.Unicode.GetString(data);
                    switch (PlatformCode)
                    {
                        case 0x57326B75:
                            Key = "W2ku";
                            break;
                        case 0x57327275:
                            Key = "W2ru";
                            break;
                        default:
                            Key = null; Value = null;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Parses and validates a 512-byte footer, throwing on any field outside the accepted
        /// values.
        /// </summary>
        private struct VhdFooter
        {
            public readonly string Cookie;
            public readonly string CreatorApplication;
            public readonly uint Features;
            public readonly uint Version;
            public readonly uint Timestamp;
            public readonly uint CreatorVersion;
            public readonly uint CreatorHostOS;
            public readonly uint DiskGeometry;
            public readonly uint DiskType;
            public readonly uint Checksum;
            public readonly ulong DataOffset;
            public readonly ulong OriginalSize;
            public readonly ulong CurrentSize;
            public readonly Guid UniqueId;
            public readonly bool SavedState;

            public VhdFooter(Stream s, long offset)
            {
                if (s == null)
                    throw new ArgumentNullException("s");
                // An offset of −1 selects the last 512 bytes of the stream.
                if (offset == -1)
                    offset = s.Length - 512;
                if (offset < 0)
                    throw new Exception("invalid vhd");
                byte[] temp = new byte[512];
                s.Position = offset;
                if (s.Read(temp, 0, 512) != 512)
                    throw new Exception("could not read footer");
                Cookie = Encoding.ASCII.GetString(temp, 0, 8);
                if (Cookie != "conectix")
                    throw new Exception("invalid cookie");
                Features = VhdUtils.ReadUint32(temp, 8);
                // Only the low two feature bits may be set, and bit 1 must be set.
                if ((Features & ~3u) != 0 || ((Features & 2u) == 0)) // Reserved field set or has the "always 1" flag not set
                    throw new Exception("invalid feature flags set");
                Version = VhdUtils.ReadUint32(temp, 12);
                if (Version != 0x00010000) // 1.0
                    throw new Exception("invalid vhd version");
                DataOffset = VhdUtils.ReadUint64(temp, 16);
                Timestamp = VhdUtils.ReadUint32(temp, 24);
                CreatorApplication = Encoding.ASCII.GetString(temp, 28, 4);
                CreatorVersion = VhdUtils.ReadUint32(temp, 32);
                CreatorHostOS = VhdUtils.ReadUint32(temp, 36);
                OriginalSize = VhdUtils.ReadUint64(temp, 40);
                CurrentSize = VhdUtils.ReadUint64(temp, 48);
                // Both sizes are capped at 0x1FE00000000 bytes.
                if (CurrentSize > 0x1FE00000000L || OriginalSize > 0x1FE00000000L)
                    throw new Exception("vhd size too big");
                DiskGeometry = VhdUtils.ReadUint32(temp, 56);
                DiskType = VhdUtils.ReadUint32(temp, 60);
                // Only disk types 2, 3 and 4 are accepted, which the code treats as fixed, dynamic
                // and differencing.
                if (DiskType < 2 || DiskType > 4)
                    throw new Exception("invalid disk type");
                // A fixed disk must carry an all-ones DataOffset; other types must point to a
                // 512-aligned header.
                if (DiskType == 2 /* FixedHardDisk */ && DataOffset != ulong.MaxValue)
                    throw new Exception("invalid DataOffset");
                if (DiskType != 2 && ((DataOffset & 511L) != 0))
                    throw new Exception("invalid DataOffset");
                Checksum = VhdUtils.ReadUint32(temp, 64);
                temp[64] = temp[65] = temp[66] = temp[67] = 0;
                // Same complement-of-byte-sum check as the dynamic header, with bytes 64–67
                // cleared first.
                if (~temp.Sum(x => x) != (int)Checksum)
                    throw new Exception("invalid header detected");
                UniqueId = new Guid(temp.Skip(68).Take(16).ToArray());
                SavedState = temp[84] != 0;
                // Every byte after the saved-state flag must be zero.
                if (temp.Skip(85).Any(x => x != 0))
                    throw new Exception("invalid header");
            }
        }


        /// <summary>
        /// Assembles four bytes as a big-endian unsigned value; bytes 00 01 00 00 give 0x10000.
        /// </summary>
        private static uint ReadUint32(byte[] b, int offset)
        {
            return (uint)b[offset] << 24 |
                   (uint)b[offset + 1] << 16 |
                   (uint)b[offset + 2] << 8 |
                   (uint)b[offset + 3];
        }


        /// <summary>
        /// Assembles eight bytes as a big-endian unsigned value, first byte most significant; eight
        /// 0xFF bytes give ulong.MaxValue.
        /// </summary>
        private static ulong ReadUint64(byte[] b, int offset)
        {
            return (ulong)b[offset] << 56 |
                   (ulong)b[offset + 1] << 48 |
                   (ulong)b[offset + 2] << 40 |
                   (ulong)b[offset + 3] << 32 |
                   (ulong)b[offset + 4] << 24 |
                   (ulong)b[offset + 5] << 16 |
                   (ulong)b[offset + 6] << 8 |
                   (ulong)b[offset + 7];
        }
    }
}
