/*
 * Reads and rewrites the parent references of differencing virtual disk images in the VHD and VHDX
 * formats. The public methods of VirtualDiskParentLocatorUpdater choose VhdParentModifier or
 * VhdxParentModifier from the vhdx flag. Each modifier parses the on-disk structures into small
 * readonly structs, while a RegionAllocator records which byte ranges are in use so that new data
 * can be placed in free space. Edits are handed to a DeltaDifferencingStream through AddExtent and
 * applied by CommitChanges with the caller's deltaPath as the last step of SetParent or ReplayLog.
 * Each VHDX entry point first replays a pending metadata log and parses the file again before it
 * reads the region table, metadata and block table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Lannoto.Base.Streams;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.Replication.Providers.Target.Delta.VirtualDiskParentLocatorTools
{    
    /// <summary>
    /// Static entry point that hides the two formats behind a vhdx flag; callers never touch the
    /// nested modifiers directly except through these four methods.
    /// </summary>
    internal static class VirtualDiskParentLocatorUpdater
    {
        /// <summary>
        /// Kinds of parent locator returned by GetParentLocators. Both modifiers sort their results
        /// by these numeric values, so ParentLinkage always comes first and VolumePath last in any
        /// returned array.
        /// </summary>
        public enum ParentLocatorType : int
        {
            Unknown = 0,
            ParentLinkage = 1,
            ParentLinkage2 = 2,
            RelativePath = 3,
            AbsoluteWin32Path = 4,
            VolumePath = 5
        }

        /// <summary>
        /// Points the differencing disk at path to parentPath, using the VHDX or VHD writer
        /// according to vhdx; deltaPath is passed through to the stream's CommitChanges call. Both
        /// writers throw when the file is not a differencing disk, and both open the new parent to
        /// read its identifier, so parentPath must name an existing disk of the same format.
        /// </summary>
        public static void SetParent(string path, string parentPath, bool vhdx, string deltaPath)
        {
            if (vhdx)
            {
                VhdxParentModifier.SetParent(path, parentPath, deltaPath);
            }
            else
            {
                VhdParentModifier.SetParent(path, parentPath, deltaPath);
            }
        }

        /// <summary>
        /// Replays any pending VHDX log and then commits through CommitChanges, also when no log
        /// was found; there is no VHD counterpart because VHD files carry no log.
        /// </summary>
        public static void ReplayVhdxLog(string path, string deltaPath)
        {
             VhdxParentModifier.ReplayLog(path, deltaPath);

        }

        /// <summary>
        /// Returns (type, value) pairs ordered by ParentLocatorType, or null when the disk has no
        /// parent: for VHD when the footer's disk type is not 4, for VHDX when the HasParent flag
        /// is clear.
        /// </summary>
        public static Tuple<ParentLocatorType, string>[] GetParentLocators(string path, bool vhdx)
        {
            if (vhdx)
            {
                return VhdxParentModifier.GetParentLocators(path);
            }
            else
            {
                return VhdParentModifier.GetParentLocators(path);
            }
        }

        /// <summary>
        /// For VHDX returns the DataWriteGuid of the current header; for VHD returns the footer's
        /// unique id. These are the values the writers copy from a new parent into the child, so a
        /// caller can compare them before and after an edit.
        /// </summary>
        public static Guid GetIdentifier(string path, bool vhdx)
        {
            if (vhdx)
            {
                return VhdxParentModifier.GetDataWriteGuid(path);
            }
            else
            {
                return VhdParentModifier.GetIdentifier(path);
            }
        }

        /// <summary>
        /// Returns a backslash relative path from the child's location to the parent, always
        /// starting with .\ or ..\, or null when no relative form exists. Used by the VHD writer
        /// for the W2ru locator and by CreateParentLocator for relative_path.
        /// </summary>
        private static string RelativePath(string vhdPath, string parentPath)
        {
            var p = new Uri(parentPath);
            // MakeRelativeUri yields a forward-slash, percent-escaped relative URI, or the
            // absolute file URI of the parent when no relative form exists; unescaping turns
            // sequences such as %20 back into spaces before any comparison.
            var q = Uri.UnescapeDataString(new Uri(vhdPath).MakeRelativeUri(p).ToString());
            if (q.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ||
                q.Equals(p.ToString(), StringComparison.OrdinalIgnoreCase) ||
                q.Replace('/', '\\').Equals(parentPath, StringComparison.OrdinalIgnoreCase))
            {
                // not in same volume, use absolute path in this case
                return null;
            }
            // Example: child C:\vms\child.vhd and parent C:\vms\base\parent.vhd give
            // base/parent.vhd, which becomes base\parent.vhd here and .\base\parent.vhd below; a
            // parent one level up, such as ..\p.vhd, already has its prefix and is left as is.
            q = q.Replace('/', '\\');
            if (!q.StartsWith("..\\") && !q.StartsWith(".\\"))
            {
                q = @".\" + q;
            }
            return q;
        }

        /// <summary>
        /// Edits VHD files, whose footer, dynamic header and locator table all use big-endian
        /// fields. The 512-byte footer is read from the last sector, with offset 0 as the fallback
        /// when that read fails.
        /// </summary>
        private static class VhdParentModifier
        {
            /// <summary>
            /// VHD sector size: footer length, alignment unit for header offsets and locator space,
            /// and the unit of the RegionAllocator used when locating free space.
            /// </summary>
            private const uint Sector = 512;

            // UniqueId of new parent must match existing parent otherwise corrupt files will result
            public static Guid GetIdentifier(string path)
            {
                // The timestamp that comes with the id is not needed by this overload and is
                // dropped.
                uint timestamp;
                return GetIdentifier(path, out timestamp);
            }
            
            /// <summary>
            /// The path is trimmed and its separators turned into backslashes, as SetParent does
            /// for its own paths. If parsing a footer from the last sector throws for any reason,
            /// the footer at offset 0 is parsed instead; a failure there propagates to the caller.
            /// </summary>
            public static Guid GetIdentifier(string path, out uint timestamp)
            { 
                path = path.Trim().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '\\');

                // Opened read-only with read sharing, so a parent that another reader holds open
                // can still be inspected.
                using (var stream = new CompatibleFileStream(path, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read, BlankLogProvider.Instance))
                {
                    var length = stream.Length;
                    VhdFooter footer;

                    try
                    {
                        // dynamic disk
                        footer = new VhdFooter(stream, length - (long)Sector);
                    }
                    catch
                    {
                        // fixed disk
                        footer = new VhdFooter(stream, 0);
                    }

                    // The timestamp is returned beside the id because SetParent stores both in the
                    // child's dynamic header at bytes 56 and 40.
                    timestamp = footer.Timestamp;
                    return footer.UniqueId;
                }
            }

            /// <summary>
            /// Reports the parent locators of a VHD: the absolute and relative Windows paths stored
            /// in locator slots plus the parent id from the dynamic header. The whole header, block
            /// table and locator set are validated on the way, so a damaged file throws rather than
            /// returning partial data.
            /// </summary>
            public static Tuple<ParentLocatorType, string>[] GetParentLocators(string vhdPath)
            {
                using (var file = new FileStream
                    (Lannoto.Base.IO.FileOp.Open
                        (
                            vhdPath, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read, Lannoto.Base.IO.FileOp.FileAttrib.FILE_ATTRIBUTE_NORMAL |
                            Lannoto.Base.IO.FileOp.FileAttrib.FILE_FLAG_OVERLAPPED
                        ), System.IO.FileAccess.Read)
                ) //file
                {
                    // Tracks used space in 512-byte units. The last sector and the first sector
                    // are marked before DynamicHeader runs, so the header, block table, data
                    // blocks and locator areas it marks are added to a map that already holds the
                    // footer copies.
                    using (var keeper = new RegionAllocator(file.Length, 512))
                    {
                        var length = file.Length;
                        keeper.Allocate(length - (long)Sector, Sector);
                        keeper.Allocate(0, Sector);

                        VhdFooter footer;
                        try
                        {
                            // dynamic disk
                            footer = new VhdFooter(file, file.Length - (long)Sector);
                        }
                        catch
                        {
                            // fixed disk
                            footer = new VhdFooter(file, 0);
                        }

                        // A type 2 disk has no dynamic header, so it is reported as having no
                        // locators before DynamicHeader would try to follow its DataOffset.
                        if (footer.DiskType == 2)
                        {
                            return null;
                        }

                        // Parsing also checks the header checksum, block size, table size and each
                        // locator slot, throwing on the first mismatch.
                        var header = new DynamicHeader(file, (long)footer.DataOffset, footer.CurrentSize, keeper);

                        // restore footer
                        keeper.Deallocate(length - (long)Sector, Sector);

                        // Only type 4 disks carry a parent; a type 3 disk is still parsed and
                        // validated above but reports no locators.
                        if (footer.DiskType != 4)
                        {
                            return null;
                        }

                        // Keeps only W2ku and W2ru entries, mapped to AbsoluteWin32Path and
                        // RelativePath, appends a ParentLinkage entry holding the header's parent
                        // id in D format, and sorts by enum value. A disk with both path locators
                        // yields ParentLinkage, RelativePath, AbsoluteWin32Path. Slots with a null
                        // Key, such as empty ones, fail the first filter.
                        return
                            header.ParentLocators.Where(x => x.Key == "W2ku" || x.Key == "W2ru")
                                .Select(x => Tuple.Create(x.Key == "W2ku" ? ParentLocatorType.AbsoluteWin32Path : x.Key == "W2ru" ? ParentLocatorType.RelativePath : ParentLocatorType.Unknown, (string)x.Value))
                                .Where(x => x.Item1 != ParentLocatorType.Unknown).Concat(Enumerable.Repeat(Tuple.Create(ParentLocatorType.ParentLinkage, header.ParentUniqueId.ToString("D")), 1)).OrderBy(x => (int)x.Item1).ToArray();
                    }
                }
            }

            // this function does the absolute bare minimum to update the parent locators
            // it will not defragment anything about the vhd
            // updating the length of a vhd is not supported
            public static void SetParent(string path, string parentPath, string deltaPath)
            {
                // Both paths are trimmed and normalised to backslashes before any use, because
                // RelativePath, the UNC test and the byte lengths written into the locators all
                // depend on that form.
                path = path.Trim().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '\\');
                parentPath = parentPath.Trim().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '\\');

                // The file is opened read-write and wrapped so that every change below is handed
                // over through AddExtent; CommitChanges with deltaPath is the final step, after
                // the whole edit has been prepared.
                using (var file = new DeltaDifferencingStream(File.Open (path, FileMode.Open, System.IO.FileAccess.ReadWrite, FileShare.Read), true))
                {
                    // keeper maps used byte ranges in 512-byte units, so that AutoAllocate can
                    // later hand out space for locator data away from the header, block table,
                    // data blocks and remaining locators.
                    using (var keeper = new RegionAllocator(file.Length, 512))
                    {
                        // length is the file length before the edit; the footer sector at length -
                        // 512 is marked now and released again once DynamicHeader has run.
                        var length = file.Length;
        
                        // protect last 512 bytes
                        keeper.Allocate(length - (long)Sector, Sector);
        
                        // protect first 512 bytes
                        keeper.Allocate(0, Sector);
        
                        VhdFooter footer;
                        try
                        {
                            // dynamic disk
                            footer = new VhdFooter(file, file.Length - (long)Sector);
                        }
                        catch
                        {
                            // fixed disk
                            footer = new VhdFooter(file, 0);
                        }
        
                        // Type 2 is refused first and every other type except 4 next, so only
                        // differencing disks reach the edit; a type 3 disk gets the second
                        // message.
                        if (footer.DiskType == 2)
                        {
                            throw new Exception("disk is a fixed disk");
                        }
                        if (footer.DiskType != 4)
                        {
                            throw new Exception("disk is a dynamic disk");
                        }
        
                        // DynamicHeader marks the header, block table, data blocks and existing
                        // locator areas in keeper; its DynamicLocatorData array is then edited in
                        // place below and written back as the new header.
                        var header = new DynamicHeader(file, (long)footer.DataOffset, footer.CurrentSize, keeper);
        
                        // restore footer
                        keeper.Deallocate(length - (long)Sector, Sector);
        
                        // A parentPath containing two backslashes followed by another character is
                        // treated as UNC, e.g. \\server\share\p.vhd. UNC parents get no relative
                        // locator and an empty parent name field in the header.
                        var uncpath = System.Text.RegularExpressions.Regex.IsMatch(parentPath, @"\\\\[^\\].*");
                        // relativePath is null for UNC parents and whenever RelativePath finds no
                        // relative form, e.g. a parent on a different drive; a null value removes
                        // any existing W2ru slot in the first pass.
                        var relativePath = uncpath ? null : RelativePath(path, parentPath);
                        
                        // oldparentPath keeps the path without the long-path prefix, because the
                        // parent file is opened with it later to read the id and timestamp, while
                        // buffer may gain the prefix.
                        var oldparentPath = parentPath;
                        var buffer = parentPath;
                        // Paths of 260 characters or more get the \\?\ prefix in the stored
                        // absolute locator and header name; a UNC path of that length is refused
                        // instead.
                        if (parentPath.Length > 259)
                        {
                            if (uncpath)
                            {
                                throw new Exception("UNC parent path is limited to 259 characters");
                            }
                            buffer = @"\\?\" + parentPath;
                        }
        
                        // locatorData is the same array as the header's 1024-byte buffer, so every
                        // WriteUint32 below edits the bytes that are committed later.
                        // header.ParentLocators does not follow these writes, except where a slot
                        // is replaced by a default entry.
                        var locatorData = header.DynamicLocatorData;
                        // First pass: W2ku slots are kept for reuse, W2ru slots are kept while a
                        // relative path still applies, and every other live slot (for example
                        // MacX, or W2ru when relativePath is null) is cleared and its data area
                        // released in keeper.
                        for (var i = 0; i < header.ParentLocators.Length; i++)
                        {
                            var locator = header.ParentLocators[i];
                            if (locator.PlatformCode == 0)
                            {
                                // dead record
                                continue;
                            }
                            else if (locator.PlatformCode == 0x57327275 && relativePath == null)
                            {
                                // relative path no longer valid
                                // remove
                            }
                            else if (locator.PlatformCode == 0x57327275)
                            {
                                // later when we deallocate the memory we'll get confused since the relative path changed size
                                continue;
                            }
                            else if (locator.PlatformCode == 0x57326B75)
                            {
                                // the absolute path locator is reused below
                                continue;
                            }
                            // destroy old parent
                            var locatorOffset = 576 + 24 * i;
                            // Locator entries are 24 bytes each starting at byte 576 of the
                            // header, so slot 2 is at 624: code, data space, data length, reserved
                            // and the 8-byte data offset, all zeroed here. The slot becomes a
                            // default entry so later searches for a free slot see PlatformCode 0.
                            keeper.Deallocate((long)locator.PlatformDataOffset, locator.PlatformDataSpace);
                            WriteUint32(locatorData, locatorOffset, 0);
                            WriteUint32(locatorData, locatorOffset + 4, 0);
                            WriteUint32(locatorData, locatorOffset + 8, 0);
                            WriteUint32(locatorData, locatorOffset + 12, 0);
                            WriteUint64(locatorData, locatorOffset + 16, 0);
                            header.ParentLocators[i] = new DynamicHeader.DynamicParentLocator();
                        }
        
                        // allocate space for parent locators
                        var bytes2 = Encoding.Unicode.GetBytes(buffer);
                        // bytes2 holds the absolute path as little-endian UTF-16 without a
                        // terminator. locatorIndex ends at the first W2ku slot, or at the slot
                        // count (8) when there is none.
                        var locatorIndex = 0;
                        for (; locatorIndex < header.ParentLocators.Length; locatorIndex++)
                        {
                            if (header.ParentLocators[locatorIndex].PlatformCode == 0x57326B75)
                            {
                                break;
                            }
                        }
                        // locatorIndex2 is found the same way for the first W2ru slot; after the
                        // first pass such a slot survives only when relativePath is not null.
                        var locatorIndex2 = 0;
                        for (; locatorIndex2 < header.ParentLocators.Length; locatorIndex2++)
                        {
                            if (header.ParentLocators[locatorIndex2].PlatformCode == 0x57327275)
                            {
                                break;
                            }
                        }
                        // Without a W2ku slot the absolute path takes the first empty slot. With
                        // all eight slots live the edit is abandoned before any AddExtent call, so
                        // the file is left as it was.
                        if (locatorIndex == header.ParentLocators.Length)
                        {
                            locatorIndex = 0;
                            for (; locatorIndex < header.ParentLocators.Length; locatorIndex++)
                            {
                                if (header.ParentLocators[locatorIndex].PlatformCode == 0)
                                {
                                    break;
                                }
                            }
                            if (locatorIndex == header.ParentLocators.Length)
                            {
                                throw new Exception("could not allocate space for parent locator");
                            }
                        }
        
                        {
                            // Absolute locator: when the slot already holds data and its reserved
                            // space fits the new bytes, the bytes are written over the old area
                            // and the space and offset fields are kept.
                            var offset = 576 + 24 * locatorIndex;
                            var locator = header.ParentLocators[locatorIndex];
                            if (locator.PlatformCode != 0 && locator.PlatformDataSpace >= (ulong)bytes2.Length)
                            {
                                // good enough
                                file.AddExtent((long)locator.PlatformDataOffset, bytes2, bytes2.Length);
                            }
                            else
                            {
                                // Otherwise a live slot's old area is released and a fresh one is
                                // taken from keeper in whole 4 KiB units; (n + 4095) >> 12 << 12
                                // turns 150 bytes into 4096 and 4097 bytes into 8192. The slot's
                                // space and offset fields then describe the new area.
                                if (locator.PlatformCode != 0)
                                {
                                    keeper.Deallocate((long)locator.PlatformDataOffset, locator.PlatformDataSpace);
                                }
                                var allocation = keeper.AutoAllocate((bytes2.Length + 4095L) >> 12 << 12);
                                file.AddExtent(allocation.Offset, bytes2, bytes2.Length);
                                WriteUint32(locatorData, offset + 4, (uint)allocation.Length);
                                WriteUint64(locatorData, offset + 16, (ulong)allocation.Offset);
                            }
                            // Code, reserved field and length are written in both cases, so a
                            // previously empty slot becomes a W2ku entry and a reused one records
                            // the new data length while keeping its possibly larger space.
                            WriteUint32(locatorData, offset, 0x57326B75);
                            WriteUint32(locatorData, offset + 12, 0);
                            WriteUint32(locatorData, offset + 8, (uint)bytes2.Length);
                        }
                        // The relative locator follows the same steps under the W2ru code. The
                        // empty-slot search skips locatorIndex because that slot's code was
                        // written only into locatorData and still reads as 0 in
                        // header.ParentLocators.
                        if (relativePath != null)
                        {
                            var bytes3 = Encoding.Unicode.GetBytes(relativePath);
                            if (locatorIndex2 == header.ParentLocators.Length)
                            {
                                locatorIndex2 = 0;
                                for (; locatorIndex2 < header.ParentLocators.Length; locatorIndex2++)
                                {
                                    if (locatorIndex2 != locatorIndex && header.ParentLocators[locatorIndex2].PlatformCode == 0)
                                    {
                                        break;
                                    }
                                }
                                if (locatorIndex2 == header.ParentLocators.Length)
                                {
                                    throw new Exception("could not allocate space for parent locator");
                                }
                            }
        
                            var offset = 576 + 24 * locatorIndex2;
                            var locator = header.ParentLocators[locatorIndex2];
                            if (locator.PlatformCode != 0 && locator.PlatformDataSpace >= (ulong)bytes3.Length)
                            {
                                // good enough
                                file.AddExtent((long)locator.PlatformDataOffset, bytes3, bytes3.Length);
                            }
                            else
                            {
                                if (locator.PlatformCode != 0)
                                {
                                    keeper.Deallocate((long)locator.PlatformDataOffset, locator.PlatformDataSpace);
                                }
                                var allocation = keeper.AutoAllocate((bytes3.Length + 4095L) >> 12 << 12);
                                file.AddExtent(allocation.Offset, bytes3, bytes3.Length);
                                WriteUint32(locatorData, offset + 4, (uint)allocation.Length);
                                WriteUint64(locatorData, offset + 16, (ulong)allocation.Offset);
                            }
                            WriteUint32(locatorData, offset, 0x57327275);
                            WriteUint32(locatorData, offset + 12, 0);
                            WriteUint32(locatorData, offset + 8, (uint)bytes3.Length);
                        }
        
                        // parent unicode name
                        if (uncpath)
                        {
                            // The 512-byte parent name field at 64 is zeroed for UNC parents.
                            Array.Clear(locatorData, 64, 512);
                        }
                        else
                        {
                            // For other parents the name is the same text as the absolute locator,
                            // but as big-endian UTF-16, padded with zeros or cut to 512 bytes,
                            // i.e. at most 256 UTF-16 units.
                            bytes2 = Encoding.BigEndianUnicode.GetBytes(buffer);
                            Array.Resize(ref bytes2, 512);
                            Buffer.BlockCopy(bytes2, 0, locatorData, 64, 512);
                        }
                        // the 16 parent unique id bytes as well
                        var parent_id = GetIdentifier(oldparentPath, out uint timestamp);
                        // Bytes 36 to 39 of locatorData are still zero from DynamicHeader's
                        // checksum check, so the checksum recomputed below, the ones' complement
                        // of the byte sum, covers the header without its old value.
                        Buffer.BlockCopy(parent_id.ToByteArray(), 0, locatorData, 40, 16);
                        // the 4 timestamp bytes
                        WriteUint32(locatorData, 56, timestamp);
        
                        // recompute dynamic header checksum
                        WriteUint32(locatorData, 36, (uint)~locatorData.Sum(x => x));
        
                        // commit dynamic header
                        file.AddExtent((long)footer.DataOffset, locatorData, locatorData.Length);
        
                        // The new footer offset comes from keeper.MinSize, keeper.Max is set to
                        // leave room for one sector after it, and that sector is marked used. The
                        // same FooterData bytes are then written there and at offset 0, and the
                        // file is cut to length2 + 512: with length2 = 0x500000 the footer sits at
                        // 0x500000 and the file ends at 0x500200.
                        var length2 = keeper.MinSize;
        
                        // keep last 512 bytes allocated
                        keeper.Max = length2 + 512;
                        // keep top 512 bytes allocated
                        keeper.Allocate(length2, 512);

                        // top footer
                        file.AddExtent(length2, footer.FooterData, 512);

                        // top copy of header
                        file.AddExtent(0, footer.FooterData, 512);
        
                        // set length
                        file.SetLength(length2 + 512);
        
                        // apply changes
                        file.CommitChanges(path, deltaPath);
                    }
                }
            }

            /// <summary>
            /// Big-endian 32-bit read, the byte order of every VHD field.
            /// </summary>
            private static uint ReadUint32(byte[] b, int offset)
            {
                return ((uint)b[offset] << 24) |
                       ((uint)b[offset + 1] << 16) |
                       ((uint)b[offset + 2] << 8) |
                       b[offset + 3];
            }

            /// <summary>
            /// Big-endian 64-bit read, used for VHD offsets.
            /// </summary>
            private static ulong ReadUint64(byte[] b, int offset)
            {
                return ((ulong)b[offset] << 56) |
                       ((ulong)b[offset + 1] << 48) |
                       ((ulong)b[offset + 2] << 40) |
                       ((ulong)b[offset + 3] << 32) |
                       ((ulong)b[offset + 4] << 24) |
                       ((ulong)b[offset + 5] << 16) |
                       ((ulong)b[offset + 6] << 8) |
                       b[offset + 7];
            }

            /// <summary>
            /// Big-endian writers matching the readers above; only the four or eight bytes at
            /// offset change.
            /// </summary>
            private static void WriteUint32(byte[] b, int offset, uint value)
            {
                b[offset] = (byte)(value >> 24);
                b[offset + 1] = (byte)(value >> 16);
                b[offset + 2] = (byte)(value >> 8);
                b[offset + 3] = (byte)value;
            }

            private static void WriteUint64(byte[] b, int offset, ulong value)
            {
                b[offset] = (byte)(value >> 56);
                b[offset + 1] = (byte)(value >> 48);
                b[offset + 2] = (byte)(value >> 40);
                b[offset + 3] = (byte)(value >> 32);
                b[offset + 4] = (byte)(value >> 24);
                b[offset + 5] = (byte)(value >> 16);
                b[offset + 6] = (byte)(value >> 8);
                b[offset + 7] = (byte)value;
            }

            /// <summary>
            /// Parsed view of the 1024-byte VHD dynamic header found at the footer's DataOffset.
            /// While parsing it also records in the caller's RegionAllocator every area the file
            /// uses.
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
                public readonly byte[] DynamicLocatorData;

                /// <summary>
                /// offset must be non-negative and a multiple of 512. The constructor checks
                /// cookie, version, block size, table size, checksum, locator slots and the zero
                /// tail, throwing on the first mismatch, so a constructed header is internally
                /// consistent.
                /// </summary>
                public DynamicHeader(Stream s, long offset, ulong diskLength, RegionAllocator space) : this()
                {
                    if (s == null)
                        throw new ArgumentNullException("s");
                    if (offset < 0)
                        throw new Exception("invalid vhd");
                    if (offset % (long)Sector != 0)
                        throw new ArgumentOutOfRangeException("offset", "offset must be sector aligned");

                    // The header's own 1024 bytes are marked used before they are read.
                    space.Allocate(offset, 1024);
                    DynamicLocatorData = new byte[1024];

                    s.Position = offset;
                    if (s.Read(DynamicLocatorData, 0, 1024) != 1024)
                    {
                        throw new Exception("could not read dynamic header");
                    }
                    Cookie = System.Text.Encoding.ASCII.GetString(DynamicLocatorData, 0, 8);
                    if (Cookie != "cxsparse")
                        throw new Exception("invalid vhd");
                    DataOffset = ReadUint64(DynamicLocatorData, 8);
                    // The header's own DataOffset field must be all ones; this is a different
                    // field from the footer's DataOffset that located the header.
                    if (DataOffset != ulong.MaxValue)
                        throw new Exception("invalid vhd");
                    TableOffset = ReadUint64(DynamicLocatorData, 16);
                    HeaderVersion = ReadUint32(DynamicLocatorData, 24);
                    if (HeaderVersion != 1 << 16)
                        throw new Exception("invalid vhd");
                    // MaxTableEntries sets the block table length at 4 bytes per entry, checked
                    // against the disk size below.
                    MaxTableEntries = ReadUint32(DynamicLocatorData, 28);

                    // allocate space for table entries
                    var tableLength = MaxTableEntries * 4;
                    // The block table is marked used at TableOffset; 5120 entries take 20480
                    // bytes.
                    space.Allocate((long)TableOffset, tableLength);

                    BlockSize = ReadUint32(DynamicLocatorData, 32);
                    // Only 512 KiB and 2 MiB blocks are accepted, and the table must hold exactly
                    // ceil(diskLength / BlockSize) entries: a 10 GiB disk with 2 MiB blocks needs
                    // 5120.
                    if (BlockSize != 1 << 19 && BlockSize != 1 << 21)
                        throw new Exception("invalid block size");
                    if (MaxTableEntries != (diskLength + BlockSize - 1) / BlockSize)
                        throw new Exception("invalid max entries field in dynamic header");
                    Checksum = ReadUint32(DynamicLocatorData, 36);

                    // set checksum to 0 and verify checksum is correct
                    DynamicLocatorData[36] = DynamicLocatorData[37] = DynamicLocatorData[38] = DynamicLocatorData[39] = 0;
                    // The checksum is the ones' complement of the byte sum taken with bytes 36 to
                    // 39 set to zero. Those bytes stay zero in DynamicLocatorData afterwards,
                    // which SetParent relies on when it recomputes the checksum.
                    if (~DynamicLocatorData.Sum(x => x) != (int)Checksum)
                        throw new Exception("invalid checksum in dynamic header");

                    // The parent id is built with the .NET Guid(byte[]) byte order;
                    // GetParentLocators prints it and SetParent overwrites these same 16 bytes.
                    ParentUniqueId = new Guid(DynamicLocatorData.Skip(40).Take(16).ToArray());
                    ParentTimestamp = ReadUint32(DynamicLocatorData, 56);
                    // The parent name is 512 bytes of big-endian UTF-16, cut at the first NUL
                    // character.
                    ParentUnicodeName = System.Text.Encoding.BigEndianUnicode.GetString(DynamicLocatorData, 64, 512);
                    var nullindex = ParentUnicodeName.IndexOf('\0');
                    if (nullindex >= 0)
                    {
                        ParentUnicodeName = ParentUnicodeName.Substring(0, nullindex);
                    }

                    // The table is read whole; a short read throws rather than treating missing
                    // entries as unallocated.
                    var tableData = new byte[tableLength];
                    s.Position = (long)TableOffset;
                    if (s.Read(tableData, 0, (int)tableLength) != (long)tableLength)
                    {
                        throw new Exception("could not read enough data");
                    }

                    // Each entry other than all ones is a sector number, and BlockSize + 512 bytes
                    // from that sector are marked used; entry 0x3000 with 2 MiB blocks marks
                    // 0x600000 up to 0x800200.
                    for (var i = 0u; i < MaxTableEntries; ++i)
                    {
                        uint entry;
                        if ((entry = ReadUint32(tableData, (int)i * 4)) != uint.MaxValue)
                        {
                            space.Allocate(entry * 512L, BlockSize + 512);
                        }
                    }

                    // Eight locator slots of 24 bytes start at 576 (24 * 24) and end at 768; every
                    // byte from 768 to 1023 must be zero.
                    ParentLocators = new DynamicParentLocator[8];
                    for (var i = 0; i < 8; ++i)
                    {
                        ParentLocators[i] = new DynamicParentLocator(s, DynamicLocatorData, 24 * i + 24 * 24, space);
                    }
                    if (DynamicLocatorData.Skip(768).Any(x => x != 0))
                    {
                        throw new Exception("invalid vhd");
                    }
                }

                /// <summary>
                /// One 24-byte locator slot. A zero PlatformCode marks an empty slot whose Key and
                /// Value stay null; for a live slot the data area is marked used and read, and Key
                /// and Value are set only for the four codes in the switch, staying null for any
                /// other code.
                /// </summary>
                public struct DynamicParentLocator
                {
                    public readonly uint PlatformCode;
                    public readonly uint PlatformDataSpace;
                    public readonly uint PlatformDataLength;
                    public readonly ulong PlatformDataOffset;

                    public readonly string Key;
                    public readonly object Value;

                    public DynamicParentLocator(Stream s, byte[] dynamicLocatorData, int offset, RegionAllocator space) : this()
                    {
                        PlatformCode = ReadUint32(dynamicLocatorData, offset);
                        PlatformDataSpace = ReadUint32(dynamicLocatorData, offset + 4);
                        PlatformDataLength = ReadUint32(dynamicLocatorData, offset + 8);
                        PlatformDataOffset = ReadUint64(dynamicLocatorData, offset + 16);
                        if (PlatformCode != 0)
                        {
                            // Live slots need a data space that is a multiple of 512 and at least
                            // the data length, and the four reserved bytes at +12 must be zero.
                            if ((PlatformDataSpace & (Sector - 1)) != 0)
                                throw new Exception("platform data space must be sector aligned");
                            if (PlatformDataLength > PlatformDataSpace)
                                throw new Exception("corrupt file");
                            // check reserved field
                            if (dynamicLocatorData[offset + 12] != 0 || dynamicLocatorData[offset + 13] != 0 || dynamicLocatorData[offset + 14] != 0 || dynamicLocatorData[offset + 15] != 0)
                                throw new Exception("reserved region not set to 0");
                            // The whole reserved space is marked used, not just the data length,
                            // so SetParent can reuse it in place when a new path fits.
                            space.Allocate((long)PlatformDataOffset, PlatformDataSpace);

                            var data = new byte[PlatformDataLength];
                            s.Position = (long)PlatformDataOffset;
                            s.Read(data, 0, data.Length);

                            // W2ru and W2ku data is decoded as little-endian UTF-16, MacX as
                            // UTF-8, and Mac  data stays as raw bytes.
                            switch (PlatformCode)
                            {
                                case 0x57327275:
                                    Key = "W2ru";
                                    Value = System.Text.Encoding.Unicode.GetString(data);
                                    break;

                                case 0x57326B75:
                                    Key = "W2ku";
                                    Value = System.Text.Encoding.Unicode.GetString(data);
                                    break;

                                case 0x4D616358:
                                    Key = "MacX";
                                    Value = System.Text.Encoding.UTF8.GetString(data);
                                    break;

                                case 0x4D616320:
                                    Key = "Mac ";
                                    Value = data;
                                    break;
                            }
                        }
                        else
                        {
                            Key = null;
                            Value = null;
                        }
                    }
                }
            }

            /// <summary>
            /// Parsed and validated 512-byte VHD footer. FooterData keeps the raw bytes, including
            /// the checksum, so SetParent can write it back unchanged at both ends of the file.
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
                public readonly byte[] FooterData;

                /// <summary>
                /// Throws on anything that does not look like a footer; callers rely on that to
                /// fall back from the last sector to offset 0.
                /// </summary>
                public VhdFooter(Stream s, long offset) : this()
                {
                    if (s == null)
                        throw new ArgumentNullException("s");
                    if (offset < 0)
                        throw new Exception("invalid vhd");

                    FooterData = new byte[512];
                    s.Position = offset;
                    if (s.Read (FooterData, 0, 512) != 512)
                    {
                        throw new Exception ("could not read footer");
                    }
                    // The cookie is the text conectix in the first 8 bytes.
                    Cookie = Encoding.ASCII.GetString(FooterData, 0, 8);
                    if (Cookie != "conectix")
                        throw new Exception("invalid cookie");

                    Features = ReadUint32(FooterData, 8);
                    // Only bits 0 and 1 of Features may be set, and bit 1 must be: values 2 and 3
                    // pass, while 0, 1 and 4 fail.
                    if (((long)Features & ~3) != 0 || ((Features & 2) == 0))
                        throw new Exception("invalid feature flags set");

                    Version = ReadUint32(FooterData, 12);
                    // Version must be 0x00010000.
                    if (Version != 1 << 16)
                        throw new Exception("invalid vhd version");

                    DataOffset = ReadUint64(FooterData, 16);
                    Timestamp = ReadUint32(FooterData, 24);
                    CreatorApplication = Encoding.ASCII.GetString(FooterData, 28, 4);
                    CreatorVersion = ReadUint32(FooterData, 32);
                    CreatorHostOS = ReadUint32(FooterData, 36);
                    OriginalSize = ReadUint64(FooterData, 40);
                    CurrentSize = ReadUint64(FooterData, 48);
                    // Both sizes are capped at 2040 GiB.
                    if (CurrentSize > (2040UL << 30) || OriginalSize > (2040UL << 30))
                        throw new Exception("vhd size too big");

                    DiskGeometry = ReadUint32(FooterData, 56);

                    DiskType = ReadUint32(FooterData, 60);
                    // Only disk types 2, 3 and 4 are accepted; type 2 must have DataOffset all
                    // ones, the others a 512-aligned DataOffset that DynamicHeader follows.
                    if (DiskType != 2 && DiskType != 3 && DiskType != 4)
                        throw new Exception("invalid disk type");
                    if (DiskType == 2 && (DataOffset != ulong.MaxValue))
                        throw new Exception("invalid DataOffset");
                    if (DiskType != 2 && ((DataOffset & (Sector - 1)) != 0))
                        throw new Exception("invalid DataOffset");

                    // The checksum is verified over the footer with bytes 64 to 67 zeroed and then
                    // written back, unlike DynamicHeader, so FooterData stays identical to the
                    // file.
                    Checksum = ReadUint32(FooterData, 64);
                    FooterData[64] = FooterData[65] = FooterData[66] = FooterData[67] = 0;
                    if (~FooterData.Sum(x => x) != (int)Checksum)
                        throw new Exception("invalid header detected");
                    WriteUint32(FooterData, 64, Checksum);

                    // UniqueId is the 16 bytes at 68; byte 84 is the saved-state flag, and bytes
                    // 85 to 511 must all be zero.
                    UniqueId = new Guid(FooterData.Skip(68).Take(16).ToArray());
                    SavedState = FooterData[84] != 0;

                    if (FooterData.Skip(85).Any(x => x != 0))
                    {
                        throw new Exception("invalid header");
                    }
                }
            }
        }

        /// <summary>
        /// Reads and edits VHDX files with little-endian fields. The first 1 MiB holds the file
        /// identifier at 0, two 4 KiB headers at 64 KiB and 128 KiB and two 64 KiB region tables at
        /// 192 KiB and 256 KiB; the region table in turn locates the block table and the metadata
        /// region.
        /// </summary>
        public static class VhdxParentModifier
        {
            /// <summary>
            /// Lookup table for a reflected CRC-32 with the polynomial given here, built by
            /// shifting each of the 256 byte values right eight times; ComputeChecksum uses it for
            /// headers, region tables and log entries.
            /// </summary>
            private static readonly uint[] crc32Table =
                Enumerable.Range(0, 256).Select
                (
                    x => Enumerable.Repeat(0U, 8).Aggregate((uint)x, (a, _) => (a & 1) == 1 ? (a >> 1) ^ 0x82F63B78U : a >> 1)
                ).ToArray();

            /// <summary>
            /// Region and item identifiers matched against the region table and metadata table;
            /// each is parsed from 32 hex digits without dashes, which new Guid(string) accepts.
            /// </summary>
            private static readonly Guid BAT_REGION_GUID = new Guid ("2DC27766F62342009D64115E9BFD4A08");
            private static readonly Guid DISK_SIZE_GUID = new Guid ("2FA54224CD1B4876B2115DBED83BF4B8");
            private static readonly Guid SECTOR_SIZE_GUID = new Guid ("8141BF1DA96F4709BA47F233A8FAAB5F");
            private static readonly Guid METADATA_REGION_GUID = new Guid ("8B7CA20647904B9AB8FE575F050F886E");
            private static readonly Guid PARENT_LOCATOR_GUID = new Guid ("A8D35F2DB30B454DABF7D3D84834AB0C");
            private static readonly Guid FILE_PARAMETERS_GUID = new Guid ("CAA16737FA364D43B3B633F0AA44E76B");
            private static readonly Guid VHDX_PARENT_LOCATOR_TYPE = new Guid ("B04AEFB7D19E4A81B78925B8E9445913");

            /// <summary>
            /// Reads and validates the VHDX block allocation table and marks every allocated
            /// payload block and sector bitmap block as used in the RegionAllocator. Callers
            /// construct it only for these checks and side effects and drop the instance.
            /// </summary>
            private class BAT
            {
                private readonly Entry[] PayloadBlocks;
                private readonly Entry[] SectorBitmapBlocks;
                private readonly uint blockSize;
                private readonly ulong virtualDiskLength;

                public BAT
                (
                    Stream s,
                    RegionTableEntry region,
                    uint blockSize,
                    bool isFixed,
                    bool isDifferencing,
                    uint logicalSectorSize,
                    ulong virtualDiskLength,
                    RegionAllocator space
                )
                {
                    this.blockSize = blockSize;
                    this.virtualDiskLength = virtualDiskLength;

                    if (virtualDiskLength == 0)
                    {
                        PayloadBlocks = new Entry[0];
                        SectorBitmapBlocks = new Entry[0];
                    }

                    // chunkRatio is the number of payload blocks covered by one sector bitmap
                    // block: 2^23 * sector size / block size, so 512-byte sectors and 32 MiB
                    // blocks give 128. A 10 GiB disk then has 320 payload blocks and 3 bitmap
                    // blocks; its table holds 320 + 319/128 = 322 entries without a parent and 3 *
                    // 129 = 387 as a differencing disk.
                    var chunkRatio = 0x800000UL * logicalSectorSize / blockSize;
                    var dataBlockCount = (virtualDiskLength + blockSize - 1) / blockSize;
                    var sectorBitmapBlockCount = (dataBlockCount + chunkRatio - 1) / chunkRatio;
                    var totalBatEntriesDynamicFixed = dataBlockCount + (dataBlockCount - 1) / chunkRatio;
                    var totalBatEntriesDifferencing = sectorBitmapBlockCount * (chunkRatio + 1);

                    // The entries are read one by one from the start of the BAT region.
                    s.Seek((long)region.FileOffset, SeekOrigin.Begin);
                    var entryData = new byte[8];

                    var totalEntries = isDifferencing
                        ? totalBatEntriesDifferencing
                        : totalBatEntriesDynamicFixed;

                    // The region must hold every entry the layout requires, at 8 bytes each: 387
                    // entries need 3096 bytes.
                    if (region.Length < totalEntries * 8)
                        throw new Exception("BAT region is too small");

                    // For disks without a parent the bitmap slots are only the entries between
                    // full chunks, 322 - 320 = 2 in the example above.
                    SectorBitmapBlocks = new Entry[isDifferencing
                        ? sectorBitmapBlockCount
                        : totalBatEntriesDynamicFixed - dataBlockCount];
                    PayloadBlocks = new Entry[dataBlockCount];

                    // Entries are laid out chunk by chunk: up to chunkRatio payload entries, then
                    // for differencing disks padding entries up to chunkRatio whose state bits
                    // must be zero, then one sector bitmap entry. A disk without a parent has no
                    // bitmap entry after its last chunk, hence the break.
                    for (ulong i = 0, j = 0, leftDataBlockCount = dataBlockCount; leftDataBlockCount > 0; )
                    {
                        var chunkSize = Math.Min(chunkRatio, leftDataBlockCount);
                        for (var _ = chunkSize; _ > 0; --_)
                        {
                            if (s.Read(entryData, 0, 8) != 8)
                            {
                                throw new Exception("could not read BAT entry");
                            }

                            // The 8-byte value converts to Entry implicitly; a payload block with
                            // a non-zero file offset occupies blockSize bytes at that offset.
                            var entry = PayloadBlocks[i++] = (Entry)ReadUlong(entryData, 0);
                            if (entry.FileOffset != 0)
                            {
                                space.Allocate((long)entry.FileOffset, blockSize);
                            }

                            leftDataBlockCount--;
                        }

                        if (isDifferencing)
                        {
                            for (var _ = chunkRatio - chunkSize; _ > 0; --_)
                            {
                                if (s.Read(entryData, 0, 8) != 8)
                                {
                                    throw new Exception("could not read BAT entry");
                                }
                                if ((ReadUlong(entryData, 0) & 7) != 0)
                                {
                                    throw new Exception("invalid BAT entry detected");
                                }
                            }
                        }
                        else if (leftDataBlockCount <= 0)
                        {
                            break;
                        }

                        if (s.Read(entryData, 0, 8) != 8)
                        {
                            throw new Exception("Could not read BAT entry");
                        }

                        // Sector bitmap blocks that are placed in the file take 1 MiB each.
                        var sectorBitmapBlock = SectorBitmapBlocks[j++] = (Entry)ReadUlong(entryData, 0);
                        if (sectorBitmapBlock.FileOffset != 0)
                        {
                            space.Allocate((long)sectorBitmapBlock.FileOffset, 1 << 20);
                        }
                    }

                    // Every state must be a defined enum value, and disks that are not
                    // differencing may contain neither present bitmap blocks nor partially present
                    // payload blocks.
                    if (PayloadBlocks.Any(x => !Enum.IsDefined(typeof(PayloadBlockState), x.State)))
                    {
                        throw new Exception("invalid entries found in payload BAT entries");
                    }
                    if (SectorBitmapBlocks.Any(x => !Enum.IsDefined(typeof(SectorBitmapBlockState), x.State)))
                    {
                        throw new Exception("invalid entries found in sector bitmap BAT entries");
                    }
                    if (isFixed || !isDifferencing)
                    {
                        if (SectorBitmapBlocks.Any(x => x.State == (byte)SectorBitmapBlockState.PRESENT))
                        {
                            throw new Exception("sector bitmap block was present in fixed or dynamic vhdx file");
                        }
                    }
                    if (isFixed || !isDifferencing)
                    {
                        if (PayloadBlocks.Any(x => x.State == (byte)PayloadBlockState.PARTIALLY_PRESENT))
                        {
                            throw new Exception("partially present payload block was present in fixed or dynamic vhdx file");
                        }
                    }
                }

                /// <summary>
                /// One 64-bit BAT entry: the low 3 bits hold the state and bits 20 and up the file
                /// offset, which is therefore always 1 MiB aligned; 0x3200006 is offset 0x3200000
                /// (50 MiB) with state 6.
                /// </summary>
                public struct Entry
                {
                    private readonly ulong entry;
                    public ulong FileOffset { get { return entry &~ 0xFFFFFUL; } }
                    public byte State { get { return (byte)(entry & 0x7UL); } }
                    private Entry(ulong entry)
                    {
                        this.entry = entry;
                    }
                    public static implicit operator Entry(ulong u)
                    {
                        return new Entry(u);
                    }
                }

                /// <summary>
                /// Defined payload states; Enum.IsDefined on these values rejects the remaining
                /// codes 4 and 5.
                /// </summary>
                private enum PayloadBlockState : byte
                {
                    NOT_PRESENT = 0,
                    UNMAPPED = 3,
                    UNDEFINED = 1,
                    ZERO = 2,
                    FULLY_PRESENT = 6,
                    PARTIALLY_PRESENT = 7,
                }

                /// <summary>
                /// Bitmap entries may only hold state 0 or 6.
                /// </summary>
                private enum SectorBitmapBlockState : byte
                {
                    NOT_PRESENT = 0,
                    PRESENT = 6,
                }
            }

            /// <summary>
            /// Parses and validates the whole file, replaying a pending log first, and returns the
            /// locator entries whose keys are among the five known names, ordered by
            /// ParentLocatorType; a disk without the HasParent flag returns null.
            /// </summary>
            public static Tuple<ParentLocatorType, string>[] GetParentLocators(string vhdxPath)
            {
                using (var r = new FileStream
                    (Lannoto.Base.IO.FileOp.Open
                        (
                            vhdxPath, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read, Lannoto.Base.IO.FileOp.FileAttrib.FILE_ATTRIBUTE_NORMAL |
                            Lannoto.Base.IO.FileOp.FileAttrib.FILE_FLAG_OVERLAPPED
                        ), System.IO.FileAccess.Read)
                )
                using (var stream = new DeltaDifferencingStream(r, true))
                {
                    // The loop repeats the whole parse after a log replay so that headers, region
                    // table and metadata are read again with the replayed changes; a pass that
                    // finds no log reaches the return. No CommitChanges call follows in this
                    // method.
                    while (true)
                    {
                        // Each pass starts a new allocator in 1 MiB units with the first MiB,
                        // identifier, headers and region tables, already marked used.
                        using (var space = new RegionAllocator(stream.Length, 1 << 20))
                        {
                            space.Allocate(0, 1 << 20);

                            var bytes = new byte[1 << 20];
                            stream.Position = 0;
                            stream.Read(bytes, 0, bytes.Length);
                            // The file must start with the text vhdxfile, folded in the same
                            // little-endian way as the other signatures.
                            var fti = new FileTypeIdentifier(bytes, 0);
                            if (!fti.ValidSignature)
                            {
                                throw new Exception("vhdx signature mismatch - file is corrupt");
                            }

                            // Headers sit at 64 KiB and 128 KiB. When both are valid the one with
                            // the higher sequence number is current, e.g. 7 at 64 KiB and 8 at 128
                            // KiB select the second and set header1is1; when only one is valid
                            // that one is used; with none the file is refused.
                            var header0 = new Header(bytes, 1 << 16);
                            var header1 = new Header(bytes, 2 << 16);

                            var header1is1 = false;
                            var hasHeader = true;

                            if (header0.SignatureValid && header0.ChecksumValid)
                            {
                                if (header1.ChecksumValid && header1.SignatureValid && header1.SequenceNumber > header0.SequenceNumber)
                                {
                                    header0 = header1;
                                    header1is1 = true;
                                }
                            }
                            else if (header1.SignatureValid && header1.ChecksumValid)
                            {
                                header0 = header1;
                            }
                            else
                            {
                                hasHeader = false;
                            }

                            if (!hasHeader)
                            {
                                throw new Exception("No valid header found - file is corrupt");
                            }
                            if (header0.Version != 1)
                            {
                                throw new Exception("vhd format is not version 2");
                            }

                            // The log area is marked used before ReplayLog runs, so later
                            // allocations keep away from it.
                            space.Allocate((long)header0.LogOffset, header0.LogLength);

                            // try to replay the log
                            // need to do this before reading the rest
                            // since the rest can change after we commit changes
                            if (ReplayLog(stream, header0, header1is1))
                                continue;

                            // The region table at 192 KiB is preferred; the copy at 256 KiB is
                            // used only when the first fails its signature, checksum, size or
                            // entry checks.
                            var region = new RegionTable(bytes, 3 << 16);
                            if (!region.IsValid)
                            {
                                // try the alternate one
                                region = new RegionTable(bytes, 4 << 16);
                            }
                            if (!region.IsValid)
                            {
                                throw new Exception("Could not find a valid region table");
                            }

                            // Marks every region listed in the table, including the BAT and
                            // metadata regions, as used.
                            region.Allocate(space);

                            // The metadata region is read whole and its table and items are parsed
                            // from this buffer, with item offsets relative to its start. A missing
                            // region or item makes the dictionary indexer throw.
                            var metadataRegion = region[METADATA_REGION_GUID];
                            bytes = new byte[(int)metadataRegion.Length];
                            stream.Position = (long)metadataRegion.FileOffset;
                            stream.Read(bytes, 0, bytes.Length);

                            var metadata = new Metadata(bytes, 0, metadataRegion.Length);

                            if (!metadata.IsValid)
                            {
                                throw new Exception("Invalid metadata table detected");
                            }

                            var entry = metadata[FILE_PARAMETERS_GUID];
                            var fileParameters = new FileParameters(entry.EntryData);

                            if (!fileParameters.IsValid)
                            {
                                throw new Exception("invalid file parameters entry");
                            }

                            // The logical sector size must be 512 or 4096, and the virtual size at
                            // most 64 TiB and a whole number of sectors; size & sectorSize - 1
                            // parses as size & (sectorSize - 1) because subtraction binds tighter.
                            entry = metadata[SECTOR_SIZE_GUID];
                            var logicalSectorSize = ReadUint(entry.EntryData, 0);

                            if (logicalSectorSize != 512 && logicalSectorSize != 4096)
                            {
                                throw new Exception("invalid logical sector size read from file");
                            }

                            entry = metadata[DISK_SIZE_GUID];
                            var virtualDiskSize = ReadUlong(entry.EntryData, 0);
                            if (virtualDiskSize > 0x400UL * 0x400 * 0x400 * 0x400 * 64 || (virtualDiskSize & logicalSectorSize - 1) != 0)
                            {
                                throw new Exception("invalid virtual disk size read from file");
                            }

                            // Constructed only to validate the table and mark data blocks in
                            // space; the instance is dropped.
                            new BAT
                            (
                                stream,
                                region[BAT_REGION_GUID],
                                fileParameters.BlockSize,
                                fileParameters.LeaveBlocksAllocated,
                                fileParameters.HasParent,
                                logicalSectorSize,
                                virtualDiskSize,
                                space
                            );

                            if (!fileParameters.HasParent)
                            {
                                return null;
                            }

                            // The parent locator item must exist for a differencing disk; the
                            // indexer throws when it is missing.
                            entry = metadata[PARENT_LOCATOR_GUID];
                            var parentLocatorTable = new ParentLocatorTable(entry.EntryData);
                            if (!parentLocatorTable.IsValid)
                            {
                                throw new Exception("Invalid parent locator");
                            }

                            // Maps the known keys to ParentLocatorType, drops other keys and sorts
                            // by enum value, so parent_linkage, relative_path and
                            // absolute_win32_path come back as ParentLinkage, RelativePath,
                            // AbsoluteWin32Path.
                            return parentLocatorTable.Locators.Select(x => Tuple.Create(x.Key == "absolute_win32_path" ? ParentLocatorType.AbsoluteWin32Path : x.Key == "relative_path" ? ParentLocatorType.RelativePath : x.Key == "volume_path" ? ParentLocatorType.VolumePath : x.Key == "parent_linkage" ? ParentLocatorType.ParentLinkage : x.Key == "parent_linkage2" ? ParentLocatorType.ParentLinkage2 : ParentLocatorType.Unknown, x.Value)).Where(x => x.Item1 != ParentLocatorType.Unknown).OrderBy(x => (int)x.Item1).ToArray();
                        }
                    }
                }
            }

            /// <summary>
            /// Runs the same parse and validation as GetParentLocators and returns the
            /// DataWriteGuid of the current header after any log replay, without committing
            /// anything.
            /// </summary>
            public static Guid GetDataWriteGuid(string vhdxPath)
            {
                using (var r = new FileStream
                    (Lannoto.Base.IO.FileOp.Open
                        (
                            vhdxPath, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read, Lannoto.Base.IO.FileOp.FileAttrib.FILE_ATTRIBUTE_NORMAL |
                            Lannoto.Base.IO.FileOp.FileAttrib.FILE_FLAG_OVERLAPPED
                        ), System.IO.FileAccess.Read)
                )
                using (var stream = new DeltaDifferencingStream(r, true))
                {
                    while (true)
                    {
                        using (var space = new RegionAllocator(stream.Length, 1 << 20))
                        {
                            space.Allocate(0, 1 << 20);

                            var bytes = new byte[1 << 20];
                            stream.Position = 0;
                            // Unlike the other VHDX entry points, a short read of the first MiB is
                            // treated as an error here.
                            if (stream.Read(bytes, 0, bytes.Length) != bytes.Length)
                            {
                                throw new Exception("Unexpected end of file");
                            }
                            var fti = new FileTypeIdentifier(bytes, 0);
                            if (!fti.ValidSignature)
                            {
                                throw new Exception("vhdx signature mismatch - file is corrupt");
                            }

                            var header0 = new Header(bytes, 1 << 16);
                            var header1 = new Header(bytes, 2 << 16);

                            var header1is1 = false;
                            var hasHeader = true;

                            if (header0.SignatureValid && header0.ChecksumValid)
                            {
                                if (header1.ChecksumValid && header1.SignatureValid && header1.SequenceNumber > header0.SequenceNumber)
                                {
                                    header0 = header1;
                                    header1is1 = true;
                                }
                            }
                            else if (header1.SignatureValid && header1.ChecksumValid)
                            {
                                header0 = header1;
                            }
                            else
                            {
                                hasHeader = false;
                            }

                            if (!hasHeader)
                            {
                                throw new Exception("No valid header found - file is corrupt");
                            }
                            if (header0.Version != 1)
                            {
                                throw new Exception("vhdx format is not version 2.00");
                            }

                            space.Allocate((long)header0.LogOffset, header0.LogLength);

                            // try to replay the log
                            // need to do this before reading the rest
                            // since the rest can change after we commit changes
                            if (ReplayLog(stream, header0, header1is1))
                                continue;

                            var region = new RegionTable(bytes, 3 << 16);
                            if (!region.IsValid)
                            {
                                // try the alternate one
                                region = new RegionTable(bytes, 4 << 16);
                            }
                            if (!region.IsValid)
                            {
                                throw new Exception("Could not find a valid region table");
                            }

                            region.Allocate(space);

                            var metadataRegion = region[METADATA_REGION_GUID];
                            bytes = new byte[(int)metadataRegion.Length];
                            stream.Position = (long)metadataRegion.FileOffset;
                            stream.Read(bytes, 0, bytes.Length);

                            var metadata = new Metadata(bytes, 0, metadataRegion.Length);

                            if (!metadata.IsValid)
                            {
                                throw new Exception("Invalid metadata table detected");
                            }

                            var entry = metadata[FILE_PARAMETERS_GUID];
                            var fileParameters = new FileParameters(entry.EntryData);

                            if (!fileParameters.IsValid)
                            {
                                throw new Exception("invalid file parameters entry");
                            }

                            entry = metadata[SECTOR_SIZE_GUID];
                            var logicalSectorSize = ReadUint(entry.EntryData, 0);

                            if (logicalSectorSize != 512 && logicalSectorSize != 4096)
                            {
                                throw new Exception("invalid logical sector size read from file");
                            }

                            entry = metadata[DISK_SIZE_GUID];
                            var virtualDiskSize = ReadUlong(entry.EntryData, 0);
                            if (virtualDiskSize > 0x400UL * 0x400 * 0x400 * 0x400 * 64 || (virtualDiskSize & logicalSectorSize - 1) != 0)
                            {
                                throw new Exception("invalid virtual disk size read from file");
                            }

                            new BAT
                            (
                                stream,
                                region[BAT_REGION_GUID],
                                fileParameters.BlockSize,
                                fileParameters.LeaveBlocksAllocated,
                                fileParameters.HasParent,
                                logicalSectorSize,
                                virtualDiskSize,
                                space
                            );

                            // CreateParentLocator stores this value of a parent as the
                            // parent_linkage of a child's locator.
                            return header0.DataWriteGuid;
                        }
                    }
                }
            }

            /// <summary>
            /// Opens the file read-write, replays a pending log through the same parse loop,
            /// validates the rest of the file and commits through CommitChanges whether or not a
            /// log was found.
            /// </summary>
            public static void ReplayLog(string vhdxPath, string deltaPath)
            {
                using (var stream = new DeltaDifferencingStream(new FileStream
                    (Lannoto.Base.IO.FileOp.Open
                        (
                            vhdxPath, FileMode.Open, System.IO.FileAccess.ReadWrite, FileShare.Read, Lannoto.Base.IO.FileOp.FileAttrib.FILE_ATTRIBUTE_NORMAL |
                            Lannoto.Base.IO.FileOp.FileAttrib.FILE_FLAG_OVERLAPPED
                        ), System.IO.FileAccess.ReadWrite), true)
                )
                {
                    while (true)
                    {
                        using (var space = new RegionAllocator(stream.Length, 1 << 20))
                        {
                            space.Allocate(0, 1 << 20);

                            var bytes = new byte[1 << 20];
                            stream.Position = 0;
                            stream.Read(bytes, 0, bytes.Length);
                            var fti = new FileTypeIdentifier(bytes, 0);
                            if (!fti.ValidSignature)
                            {
                                throw new Exception("vhdx signature mismatch - file is corrupt");
                            }

                            var header0 = new Header(bytes, 1 << 16);
                            var header1 = new Header(bytes, 2 << 16);

                            var header1is1 = false;
                            var hasHeader = true;

                            if (header0.SignatureValid && header0.ChecksumValid)
                            {
                                if (header1.ChecksumValid && header1.SignatureValid && header1.SequenceNumber > header0.SequenceNumber)
                                {
                                    header0 = header1;
                                    header1is1 = true;
                                }
                            }
                            else if (header1.SignatureValid && header1.ChecksumValid)
                            {
                                header0 = header1;
                            }
                            else
                            {
                                hasHeader = false;
                            }

                            if (!hasHeader)
                            {
                                throw new Exception("No valid header found - file is corrupt");
                            }
                            if (header0.Version != 1)
                            {
                                throw new Exception("vhdx format is not version 1.00");
                            }

                            space.Allocate((long)header0.LogOffset, header0.LogLength);

                            // try to replay the log
                            // need to do this before reading the rest
                            // since the rest can change after we commit changes
                            if (ReplayLog(stream, header0, header1is1))
                                continue;

                            var region = new RegionTable(bytes, 3 << 16);
                            if (!region.IsValid)
                            {
                                // try the alternate one
                                region = new RegionTable(bytes, 4 << 16);
                            }
                            if (!region.IsValid)
                            {
                                throw new Exception("Could not find a valid region table");
                            }

                            region.Allocate(space);

                            var metadataRegion = region[METADATA_REGION_GUID];
                            bytes = new byte[(int)metadataRegion.Length];
                            stream.Position = (long)metadataRegion.FileOffset;
                            stream.Read(bytes, 0, bytes.Length);

                            var metadata = new Metadata(bytes, 0, metadataRegion.Length);

                            if (!metadata.IsValid)
                            {
                                throw new Exception("Invalid metadata table detected");
                            }

                            var entry = metadata[FILE_PARAMETERS_GUID];
                            var fileParameters = new FileParameters(entry.EntryData);

                            if (!fileParameters.IsValid)
                            {
                                throw new Exception("invalid file parameters entry");
                            }

                            entry = metadata[SECTOR_SIZE_GUID];
                            var logicalSectorSize = ReadUint(entry.EntryData, 0);

                            if (logicalSectorSize != 512 && logicalSectorSize != 4096)
                            {
                                throw new Exception("invalid logical sector size read from file");
                            }

                            entry = metadata[DISK_SIZE_GUID];
                            var virtualDiskSize = ReadUlong(entry.EntryData, 0);
                            if (virtualDiskSize > 0x400UL * 0x400 * 0x400 * 0x400 * 64 || (virtualDiskSize & logicalSectorSize - 1) != 0)
                            {
                                throw new Exception("invalid virtual disk size read from file");
                            }

                            new BAT
                            (
                                stream,
                                region[BAT_REGION_GUID],
                                fileParameters.BlockSize,
                                fileParameters.LeaveBlocksAllocated,
                                fileParameters.HasParent,
                                logicalSectorSize,
                                virtualDiskSize,
                                space
                            );

                            // Reached only on a pass that found no log, after full validation of
                            // the state as it stands after any replay.
                            stream.CommitChanges(vhdxPath, deltaPath);
                            return;
                        }
                    }
                }
            }

            /// <summary>
            /// Replaces the parent locator item of a differencing VHDX with one built for
            /// parentPath and commits it. The other metadata items are copied unchanged into a
            /// rebuilt metadata region, which moves to new space when it no longer fits.
            /// </summary>
            public static void SetParent(string vhdxPath, string parentPath, string deltaPath)
            {
                // A null parentPath is refused before the file is opened.
                if (parentPath == null)
                {
                    throw new ArgumentNullException("parentPath");
                }

                using (var stream = new DeltaDifferencingStream(new FileStream
                    (Lannoto.Base.IO.FileOp.Open
                        (
                            vhdxPath, FileMode.Open, System.IO.FileAccess.ReadWrite, FileShare.Read, Lannoto.Base.IO.FileOp.FileAttrib.FILE_ATTRIBUTE_NORMAL |
                            Lannoto.Base.IO.FileOp.FileAttrib.FILE_FLAG_OVERLAPPED
                        ), System.IO.FileAccess.ReadWrite), true)
                )
                {
                    while (true)
                    {
                        using (var space = new RegionAllocator(stream.Length, 1 << 20))
                        {
                            space.Allocate(0, 1 << 20);

                            var bytes = new byte[1 << 20];
                            stream.Position = 0;
                            stream.Read(bytes, 0, bytes.Length);
                            var fti = new FileTypeIdentifier(bytes, 0);
                            if (!fti.ValidSignature)
                            {
                                throw new Exception("vhdx signature mismatch - file is corrupt");
                            }

                            var header0 = new Header(bytes, 1 << 16);
                            var header1 = new Header(bytes, 2 << 16);

                            var header1is1 = false;
                            var hasHeader = true;

                            if (header0.SignatureValid && header0.ChecksumValid)
                            {
                                if (header1.ChecksumValid && header1.SignatureValid && header1.SequenceNumber > header0.SequenceNumber)
                                {
                                    header0 = header1;
                                    header1is1 = true;
                                }
                            }
                            else if (header1.SignatureValid && header1.ChecksumValid)
                            {
                                header0 = header1;
                            }
                            else
                            {
                                hasHeader = false;
                            }

                            if (!hasHeader)
                            {
                                throw new Exception("No valid header found - file is corrupt");
                            }
                            if (header0.Version != 1)
                            {
                                throw new Exception("vhdx format is not version 1.00");
                            }

                            space.Allocate((long)header0.LogOffset, header0.LogLength);

                            // try to replay the log
                            // need to do this before reading the rest
                            // since the rest can change after we commit changes
                            if (ReplayLog(stream, header0, header1is1))
                                continue;

                            var region = new RegionTable(bytes, 3 << 16);
                            if (!region.IsValid)
                            {
                                // try the alternate one
                                region = new RegionTable(bytes, 4 << 16);
                            }
                            if (!region.IsValid)
                            {
                                throw new Exception("Could not find a valid region table");
                            }

                            region.Allocate(space);

                            var metadataRegion = region[METADATA_REGION_GUID];
                            bytes = new byte[(int)metadataRegion.Length];
                            stream.Position = (long)metadataRegion.FileOffset;
                            stream.Read(bytes, 0, bytes.Length);

                            var metadata = new Metadata(bytes, 0, metadataRegion.Length);

                            if (!metadata.IsValid)
                            {
                                throw new Exception("Invalid metadata table detected");
                            }

                            var entry = metadata[FILE_PARAMETERS_GUID];
                            var fileParameters = new FileParameters(entry.EntryData);

                            if (!fileParameters.IsValid)
                            {
                                throw new Exception("invalid file parameters entry");
                            }

                            entry = metadata[SECTOR_SIZE_GUID];
                            var logicalSectorSize = ReadUint(entry.EntryData, 0);

                            if (logicalSectorSize != 512 && logicalSectorSize != 4096)
                            {
                                throw new Exception("invalid logical sector size read from file");
                            }

                            entry = metadata[DISK_SIZE_GUID];
                            var virtualDiskSize = ReadUlong(entry.EntryData, 0);
                            if (virtualDiskSize > 0x400UL * 0x400 * 0x400 * 0x400 * 64 || (virtualDiskSize & logicalSectorSize - 1) != 0)
                            {
                                throw new Exception("invalid virtual disk size read from file");
                            }

                            new BAT
                            (
                                stream,
                                region[BAT_REGION_GUID],
                                fileParameters.BlockSize,
                                fileParameters.LeaveBlocksAllocated,
                                fileParameters.HasParent,
                                logicalSectorSize,
                                virtualDiskSize,
                                space
                            );

                            // Validation runs before this check, so a damaged file fails with its
                            // own message even when it has no parent.
                            if (!fileParameters.HasParent)
                            {
                                throw new Exception("file is not a differencing disk");
                            }

                            // buffer is the complete new content of the metadata region, table
                            // plus items; address is where it will be written unless the region
                            // has to move.
                            var buffer = metadata.UpdateParentLocators(vhdxPath, parentPath);
                            var address = (ulong)metadataRegion.FileOffset;

                            // When the rebuilt region outgrows the current one, the metadata
                            // region itself is moved: the region table entries are copied, the old
                            // area released and a new area allocated.
                            if (buffer.Length > (int)metadataRegion.Length)
                            {
                                // we can't relocate the metadata region since it is
                                // mandatory for the parent locators item
                                // hence, relocate the parent locators...

                                // first find the location of the table entry for the metadata region
                                var regionTable = new RegionTableEntry[region.EntryCount];
                                // The metadata entry is always found here, because the earlier
                                // region[METADATA_REGION_GUID] lookup would have thrown otherwise.
                                var metadataRegionTableIndex = -1;

                                {
                                    var i = 0;
                                    foreach (var regionTableEntry in region.Entries)
                                    {
                                        regionTable[i++] = regionTableEntry;
                                        if (regionTableEntry.Guid == METADATA_REGION_GUID)
                                        {
                                            metadataRegionTableIndex = i - 1;
                                        }
                                    }
                                }

                                var oldEntry = regionTable[metadataRegionTableIndex];
                                // The old area is released before allocating so its range is no
                                // longer counted as used.
                                space.Deallocate((long)oldEntry.FileOffset, oldEntry.Length);

                                // and allocate a new one with the expanded length
                                Array.Resize(ref buffer, ((buffer.Length + (1 << 20) - 1) & ~((1 << 20) - 1)));
                                // The buffer is padded to a multiple of 1 MiB before allocation,
                                // so 1,100,000 bytes become 2,097,152, matching the 1 MiB
                                // alignment that RegionTableEntry.IsValid demands.
                                var allocation = space.AutoAllocate(buffer.Length);

                                // now modify the table entry to use the expanded allocation
                                regionTable[metadataRegionTableIndex] = new RegionTableEntry
                                    (
                                        METADATA_REGION_GUID,
                                        (ulong)allocation.Offset,
                                        (uint)allocation.Length,
                                        oldEntry.Required
                                    );
                                // and recompute the table
                                var regionData = RegionTable.CreateNewRegionTable(regionTable);

                                // finally add the changes
                                stream.AddExtent(3 << 16, regionData, 1 << 16);
                                // Both copies, at 192 KiB and 256 KiB, receive the same rebuilt 64
                                // KiB table, so either one passes on the next read.
                                stream.AddExtent(4 << 16, regionData, 1 << 16);

                                address = (ulong)allocation.Offset;
                            }

                            // The new metadata goes to the old or the moved region offset, and all
                            // staged changes are committed together.
                            stream.AddExtent((long)address, buffer, buffer.Length);
                            stream.CommitChanges(vhdxPath, deltaPath);

                            return;
                        }
                    }
                }
            }

            /// <summary>
            /// Returns false when the header has no log GUID. Otherwise finds the active log
            /// sequence, replays its descriptors into the stream, extends the file if needed,
            /// stages a new header with the log cleared and returns true so the caller parses the
            /// file again. headerB picks the slot written: true writes the header at 64 KiB, false
            /// the one at 128 KiB.
            /// </summary>
            private static bool ReplayLog(DeltaDifferencingStream stream, Header header, bool headerB)
            {
                if (!header.SignatureValid)
                {
                    throw new Exception("Cannot replay log - header signature is invalid");
                }
                if (!header.ChecksumValid)
                {
                    throw new Exception("Cannot replay log - header checksum is invalid");
                }
                // An all-zero LogGuid means there is nothing to replay, and no other log field is
                // checked.
                if (header.LogGuid == new Guid())
                {
                    return false;
                }
                if (header.LogVersion != 0)
                {
                    throw new Exception("Cannot replay log - invalid log version in header");
                }
                if (header.Version != 1)
                {
                    throw new Exception("Cannot replay log - vhdx format is not version 1.00");
                }
                // The log must start at or after 1 MiB, and both its offset and its length must be
                // multiples of 1 MiB.
                if (header.LogOffset < 1 << 20)
                {
                    throw new Exception("Cannot replay log - log offset is less than 1MB");
                }
                if ((header.LogOffset & ((1 << 20) - 1U)) != 0)
                {
                    throw new Exception("Cannot replay log - log offset is not a multiple of 1MB");
                }
                if ((header.LogLength & ((1 << 20) - 1U)) != 0)
                {
                    throw new Exception("Cannot replay log - log length is not a multiple of 1MB");
                }

                // loop through the log
                List<LogEntry> activeSequence = new List<LogEntry>();
                // offset is relative to the log start. Each outer pass collects, from offset on, a
                // run of entries with consecutive sequence numbers.
                long start;
                long offset = 0;

                do
                {
                    start = offset;
                    var tempSequence = new List<LogEntry>();

                    while (true)
                    {
                        bool success;
                        // Read reports success false instead of throwing for a bad entry and moves
                        // offset only on success; a gap in sequence numbers also ends the run.
                        var entry = LogEntry.Read(stream, header.LogGuid, (long)header.LogOffset, (int)header.LogLength, ref offset, out success);
                        if (!success || (tempSequence.Count != 0 && entry.LogHeader.SequenceNumber != tempSequence.Last().LogHeader.SequenceNumber + 1))
                        {
                            break;
                        }
                        tempSequence.Add(entry);
                    }

                    if (tempSequence.Count > 0)
                    {
                        var tail = tempSequence.Last().LogHeader.Tail;

                        var last = tempSequence.Last();
                        var first = tempSequence[0];
                        // A run counts only when the tail of its last entry points inside the run.
                        // Without wrapping, e.g. first at 0x2000 and last at 0x5000, the tail must
                        // lie in [0x2000, 0x6000); when the run wraps past the log end, a tail at
                        // or after the first entry or below last + 4096 is accepted.
                        if ((first.LogHeader.Offset <= last.LogHeader.Offset)
                           ? (tail >= (uint)first.LogHeader.Offset && tail < last.LogHeader.Offset + 4096)
                           : (tail >= (uint)first.LogHeader.Offset || tail < last.LogHeader.Offset + 4096)
                        )
                        {
                            // loop is the active sequence now
                            if ((tempSequence.Count > 0 ? (long)tempSequence.Last().LogHeader.SequenceNumber : 0) > (activeSequence.Count > 0 ? (long)activeSequence.Last().LogHeader.SequenceNumber : 0))
                            {
                                // Among qualifying runs the one ending with the highest sequence
                                // number becomes the active sequence.
                                activeSequence = tempSequence;
                            }
                        }
                    }

                    // The next pass starts 4 KiB after the last entry's start, or 4 KiB further on
                    // when nothing was read, modulo the log length; with a 1 MiB log, 0xFF000
                    // wraps to 0, which is not above start, so the scan stops.
                    offset = (tempSequence.Count == 0)
                        ? (offset + 4096) % (long)header.LogLength
                        : (tempSequence.Last().LogHeader.Offset + 4096) % (long)header.LogLength;
                } while (offset > start);

                if (activeSequence.Count == 0)
                {
                    throw new Exception("Cannot replay log - active log sequence not found");
                }
                // A file shorter than the last entry's FlushedFileOffset is refused.
                if (stream.Length < (long)activeSequence.Last().LogHeader.FlushedFileOffset)
                {
                    throw new Exception("vhdx file has been truncated. Cannot open");
                }

                // Descriptors are replayed in sequence order, entry by entry, each as an extent on
                // the stream.
                foreach (var desc in activeSequence.SelectMany(entry => entry.Descriptors))
                {
                    desc.Replay(stream);
                }

                // The file is grown to LastFileOffset by adding a one-byte extent that ends there:
                // 0x4000000 gives a byte at 0x3FFFFFF.
                var fileSize = (long)activeSequence[activeSequence.Count - 1].LogHeader.LastFileOffset;
                if (stream.Length < fileSize)
                {
                    stream.AddExtent(fileSize - 1, null, 1);
                }

                // The replacement header has its sequence number raised by one and its log GUID
                // and log version zeroed, so the caller's next pass finds no log and goes on.
                var newHeaderBytes = header.GetNewHeaderBytesWithoutLogReplay();
                stream.AddExtent(headerB ? 1 << 16 : 2 << 16, newHeaderBytes, newHeaderBytes.Length);
                return true;
            }

            /// <summary>
            /// Reflected CRC over the bytes: starts at all ones, one table step per byte, final
            /// inversion. Callers zero the checksum field in their copy before calling.
            /// </summary>
            private static uint ComputeChecksum(IEnumerable<byte> buffer)
            {
                return buffer.Aggregate(uint.MaxValue, (current, t) => (current >> 8) ^ crc32Table[(current & 0xFF) ^ t]) ^ uint.MaxValue;
            }

            /// <summary>
            /// Copies 16 bytes and builds the Guid with the .NET Guid(byte[]) byte order; throws
            /// ArgumentOutOfRangeException when fewer than 16 bytes remain from offset.
            /// </summary>
            private static Guid ReadGuid(byte[] buffer, int offset)
            {
                if (buffer == null)
                    throw new ArgumentNullException("buffer");

                if (offset < 0 || offset >= buffer.Length || buffer.Length - offset < 16)
                    throw new ArgumentOutOfRangeException("offset");

                var temp = new byte[16];
                Buffer.BlockCopy(buffer, offset, temp, 0, 16);
                return new Guid(temp);
            }

            /// <summary>
            /// Little-endian readers, the byte order of all VHDX fields; each checks that enough
            /// bytes remain from offset and throws ArgumentOutOfRangeException otherwise.
            /// </summary>
            private static ushort ReadUshort(byte[] buffer, int offset)
            {
                if (buffer == null)
                    throw new ArgumentNullException("buffer");

                if (offset < 0 || offset >= buffer.Length || buffer.Length - offset < 2)
                    throw new ArgumentOutOfRangeException("offset");

                return (ushort)(buffer[offset] | (buffer[offset + 1] << 8));
            }

            private static uint ReadUint(byte[] buffer, int offset)
            {
                if (buffer == null)
                    throw new ArgumentNullException("buffer");

                if (offset < 0 || offset >= buffer.Length || buffer.Length - offset < 4)
                    throw new ArgumentOutOfRangeException("offset");

                return buffer[offset] |
                       ((uint)buffer[offset + 1] << 8) |
                       ((uint)buffer[offset + 2] << 16) |
                       ((uint)buffer[offset + 3] << 24);
            }

            private static ulong ReadUlong(byte[] buffer, int offset)
            {
                if (buffer == null)
                    throw new ArgumentNullException("buffer");

                if (offset < 0 || offset >= buffer.Length || buffer.Length - offset < 8)
                    throw new ArgumentOutOfRangeException("offset");

                return buffer[offset] |
                       ((ulong)buffer[offset + 1] << 8) |
                       ((ulong)buffer[offset + 2] << 16) |
                       ((ulong)buffer[offset + 3] << 24) |
                       ((ulong)buffer[offset + 4] << 32) |
                       ((ulong)buffer[offset + 5] << 40) |
                       ((ulong)buffer[offset + 6] << 48) |
                       ((ulong)buffer[offset + 7] << 56);
            }

            /// <summary>
            /// Little-endian writers matching the readers above.
            /// </summary>
            private static void WriteUint(byte[] buffer, int offset, uint value)
            {
                if (buffer == null)
                    throw new ArgumentNullException("buffer");

                if (offset < 0 || offset >= buffer.Length || buffer.Length - offset < 4)
                    throw new ArgumentOutOfRangeException("offset");

                buffer[offset] = (byte)(value & 0xFF);
                buffer[offset + 1] = (byte)((value >> 8) & 0xFF);
                buffer[offset + 2] = (byte)((value >> 16) & 0xFF);
                buffer[offset + 3] = (byte)((value >> 24) & 0xFF);
            }

            private static void WriteUlong(byte[] buffer, int offset, ulong value)
            {
                if (buffer == null)
                    throw new ArgumentNullException("buffer");

                if (offset < 0 || offset >= buffer.Length || buffer.Length - offset < 8)
                    throw new ArgumentOutOfRangeException("offset");

                buffer[offset] = (byte)(value & 0xFF);
                buffer[offset + 1] = (byte)((value >> 8) & 0xFF);
                buffer[offset + 2] = (byte)((value >> 16) & 0xFF);
                buffer[offset + 3] = (byte)((value >> 24) & 0xFF);
                buffer[offset + 4] = (byte)((value >> 32) & 0xFF);
                buffer[offset + 5] = (byte)((value >> 40) & 0xFF);
                buffer[offset + 6] = (byte)((value >> 48) & 0xFF);
                buffer[offset + 7] = (byte)((value >> 56) & 0xFF);
            }

            private static void WriteUShort(byte[] buffer, int offset, ushort value)
            {
                if (buffer == null)
                    throw new ArgumentNullException("buffer");

                if (offset < 0 || offset >= buffer.Length || buffer.Length - offset < 8)
                    throw new ArgumentOutOfRangeException("offset");

                buffer[offset] = (byte)(value & 0xFF);
                buffer[offset + 1] = (byte)((value >> 8) & 0xFF);
            }

            /// <summary>
            /// One parsed log entry: its header and its descriptors, with each data descriptor
            /// already bound to its 4 KiB data sector.
            /// </summary>
            private struct LogEntry
            {
                public readonly LogEntryHeader LogHeader;
                public readonly LogDescriptor[] Descriptors;

                private LogEntry(LogEntryHeader h, LogDescriptor[] d)
                {
                    LogHeader = h;
                    Descriptors = d;
                }

                /// <summary>
                /// Reads the entry at entryOffset, which is relative to logOffset, following it
                /// from the log end back to the log start when it wraps. Any failure inside the try
                /// yields success false, a default LogEntry and an unchanged entryOffset; on
                /// success entryOffset moves past the entry.
                /// </summary>
                public static LogEntry Read(Stream stream, Guid logGuid, long logOffset, int logLength, ref long entryOffset, out bool success)
                {
                    // Entries always start on a 4 KiB boundary within the log.
                    if ((entryOffset & 4095) != 0)
                    {
                        throw new Exception("entry offset is not 4KB aligned");
                    }
                    if (entryOffset < 0 || entryOffset >= logOffset + logLength)
                    {
                        throw new Exception("entry offset lies outside log region");
                    }

                    success = false;
                    try
                    {
                        var bytes = new byte[64];

                        // read the first 64 bytes
                        stream.Position = logOffset + entryOffset;
                        var l = stream.Read(bytes, 0, 64);
                        if (l != 64)
                        {
                            throw new Exception("could not read log entry header");
                        }

                        // verify signature and parse result
                        var lh = new LogEntryHeader(bytes, logGuid, entryOffset);

                        // An entry longer than the whole log cannot be valid and fails the read.
                        if (lh.EntryLength > logLength)
                        {
                            throw new Exception("entry is too big for the replay log");
                        }

                        bytes = new byte[(int)lh.EntryLength];

                        // we read the full length of the entry (if possible)
                        stream.Position = logOffset + entryOffset;
                        var remEntryLength = lh.EntryLength;
                        var newEntryOffset = entryOffset;

                        // Wrap case: with a 1 MiB log, a 0x3000-byte entry at 0xFF000 reads 0x1000
                        // bytes up to the log end and the remaining 0x2000 from the log start,
                        // leaving newEntryOffset at 0x2000.
                        if (stream.Position + remEntryLength > logOffset + logLength)
                        {
                            var x = logOffset + logLength - stream.Position;
                            l = stream.Read(bytes, 0, (int)x);
                            if (l != x)
                            {
                                throw new Exception("could not read log entry");
                            }

                            remEntryLength -= (uint)x;
                            newEntryOffset = 0;
                            stream.Position = logOffset + newEntryOffset;
                            l = stream.Read(bytes, l, (int)remEntryLength);
                            if (l != remEntryLength)
                            {
                                throw new Exception("Could not read log entry");
                            }

                            newEntryOffset += (int)remEntryLength;
                        }
                        else
                        {
                            l = stream.Read(bytes, 0, (int)lh.EntryLength);
                            if (l != lh.EntryLength)
                            {
                                throw new Exception("Could not read log entry");
                            }

                            newEntryOffset += l;
                        }

                        // set checksum in data to 0 and compute checksum
                        bytes[4] = bytes[5] = bytes[6] = bytes[7] = 0;
                        // The checksum covers the whole entry with its field at bytes 4 to 7
                        // zeroed.
                        lh.ComputedChecksum = ComputeChecksum(bytes);

                        if (lh.Checksum != lh.ComputedChecksum)
                        {
                            throw new Exception("Log entry checksum mismatch");
                        }

                        // calculate descriptor lengths
                        var descriptors = new List<LogDescriptor>();

                        int i;
                        // Descriptors are 32 bytes each, after the 64-byte header.
                        for (i = 0; i < (long)lh.DescriptorCount; i++)
                        {
                            descriptors.Add(LogDescriptor.ReadDescriptor(bytes, 64 + 32 * i, lh.SequenceNumber));
                        }

                        // Data sectors start at the next 4 KiB boundary after the descriptors:
                        // three descriptors end at 160, so the first sector is at 4096. Each data
                        // descriptor takes the next 4 KiB sector in order; zero descriptors take
                        // none.
                        i = 64 + 32 * i;
                        if ((i & 4095) != 0)
                        {
                            i = (i & ~4095) + 4096;
                        }

                        foreach (var dataDesc in descriptors.OfType<DataDescriptor>())
                        {
                            if (i >= bytes.Length)
                            {
                                throw new Exception("Not enough data sectors for descriptors");
                            }

                            dataDesc.DataSector = new DataSector(bytes, i, lh.SequenceNumber);

                            // advance
                            i += 4096;
                        }

                        var entry = new LogEntry(lh, descriptors.ToArray());

                        success = true;
                        entryOffset = newEntryOffset;
                        return entry;
                    }
                    catch
                    {
                        // Every exception is turned into a failed read, which ends the current run
                        // in the caller's scan.
                        return new LogEntry();
                    }
                }
            }

            /// <summary>
            /// One 4 KiB log data sector: a 4-byte signature, the high 32 bits of the sequence
            /// number at 4, 4084 data bytes at 8 and the low 32 bits at 4092, which together must
            /// equal the entry's sequence number.
            /// </summary>
            private struct DataSector
            {
                public readonly byte[] Data;

                public DataSector(byte[] bytes, int offset, ulong seq)
                {
                    // Signatures are compared as little-endian integers: reversing the text before
                    // folding puts its first character in the low byte, so the bytes d, a, t, a
                    // read by ReadUint produce the same value.
                    if (ReadUint(bytes, offset) != "data".Reverse().Aggregate (0U, (x, c) => 256 * x + (byte)c))
                    {
                        throw new Exception("data sector signature mismatch");
                    }

                    if ((((ulong)ReadUint(bytes, offset + 4) << 32) | ReadUint(bytes, offset + 4092)) != seq)
                    {
                        throw new Exception("data sector sequence number mismatched with log entry header sequence number");
                    }

                    Data = new byte[4084];
                    Buffer.BlockCopy(bytes, offset + 8, Data, 0, 4084);
                }
            }

            private abstract class LogDescriptor
            {
                /// <summary>
                /// Picks the descriptor type from its signature; any other signature throws, which
                /// makes LogEntry.Read fail for the whole entry.
                /// </summary>
                public static LogDescriptor ReadDescriptor(byte[] bytes, int offset, ulong sequenceNumber)
                {
                    var signature = ReadUint(bytes, offset);
                    if (signature == "desc".Reverse().Aggregate (0U, (x, c) => 256 * x + (byte)c))
                    {
                        return new DataDescriptor(bytes, offset, sequenceNumber);
                    }
                    if (signature == "zero".Reverse().Aggregate (0U, (x, c) => 256 * x + (byte)c))
                    {
                        return new ZeroDescriptor(bytes, offset, sequenceNumber);
                    }
                    throw new Exception("Invalid descriptor signature");
                }

                public abstract void Replay(DeltaDifferencingStream stream);
            }

            /// <summary>
            /// Replays a run of zeros: zeroLength bytes from fileOffset, both multiples of 4 KiB,
            /// with a sequence number equal to the entry's.
            /// </summary>
            private class ZeroDescriptor : LogDescriptor
            {
                private readonly ulong zeroLength;
                private readonly ulong fileOffset;

                public ZeroDescriptor(byte[] b, int offset, ulong seq)
                {
                    zeroLength = ReadUlong(b, offset + 8);
                    if ((zeroLength & 4095) != 0)
                    {
                        throw new Exception("zero descriptor with a zeroLength not a multiple of 4KB");
                    }

                    fileOffset = ReadUlong(b, offset + 16);
                    if ((fileOffset & 4095) != 0)
                    {
                        throw new Exception("zero descriptor with a FileOffset not a multiple of 4KB");
                    }

                    if (ReadUlong(b, offset + 24) != seq)
                    {
                        throw new Exception("descriptor sequence number mismatched header sequence number");
                    }
                }

                public override void Replay(DeltaDifferencingStream stream)
                {
                    var fo = fileOffset;
                    var zl = zeroLength;

                    // Emits the run in pieces of at most 128 MiB, each as an extent without data:
                    // 300 MiB becomes 128, 128 and 44 MiB.
                    while (zl > 0)
                    {
                        var bl = zl;
                        if (bl > (128 << 20))
                        {
                            bl = 128 << 20;
                        }

                        // maintain hole
                        stream.AddExtent((long)fo, null, (int)bl);

                        fo += bl;
                        zl -= bl;
                    }
                }
            }

            /// <summary>
            /// Replays one 4 KiB write at fileOffset. The log sector keeps only the middle 4084
            /// bytes, because its own first 8 and last 4 bytes hold signature and sequence number;
            /// the target block's real first 8 and last 4 bytes are stored here as leadingBytes and
            /// trailingBytes.
            /// </summary>
            private class DataDescriptor : LogDescriptor
            {
                private readonly uint trailingBytes;
                private readonly ulong leadingBytes;
                private readonly ulong fileOffset;
                /// <summary>
                /// Assigned by LogEntry.Read after the descriptor is built; Replay reads it.
                /// </summary>
                public DataSector DataSector;

                public DataDescriptor(byte[] b, int offset, ulong seq)
                {
                    trailingBytes = ReadUint(b, offset + 4);
                    leadingBytes = ReadUlong(b, offset + 8);

                    fileOffset = ReadUlong(b, offset + 16);
                    if ((fileOffset & 4095) != 0)
                    {
                        throw new Exception("File offset not 4KB aligned");
                    }

                    if (ReadUlong(b, offset + 24) != seq)
                    {
                        throw new Exception("sequence number of descriptor mismatched header's");
                    }
                }

                /// <summary>
                /// Rebuilds the block: leadingBytes at 0, the sector data at 8 to 4091,
                /// trailingBytes at 4092.
                /// </summary>
                public override void Replay(DeltaDifferencingStream stream)
                {
                    var buffer = new byte[4096];
                    Buffer.BlockCopy(DataSector.Data, 0, buffer, 8, 4084);
                    WriteUlong(buffer, 0, leadingBytes);
                    WriteUint(buffer, 4092, trailingBytes);

                    stream.AddExtent((long)fileOffset, buffer, 4096);
                }
            }

            /// <summary>
            /// Fields of a log entry's 64-byte header, checked on construction. Offset is where the
            /// entry starts within the log, and ComputedChecksum is filled in later by
            /// LogEntry.Read.
            /// </summary>
            private struct LogEntryHeader
            {
                public uint ComputedChecksum;

                public readonly uint Checksum;
                public readonly uint EntryLength;
                public readonly uint Tail;
                public readonly uint DescriptorCount;
                public readonly ulong SequenceNumber;
                public readonly ulong FlushedFileOffset;
                public readonly ulong LastFileOffset;
                public readonly long Offset;

                public LogEntryHeader(byte[] data, Guid guid, long off)
                {
                    if (ReadUint(data, 0) != "loge".Reverse().Aggregate (0U, (x, c) => 256 * x + (byte)c))
                    {
                        throw new Exception("log entry header signature is invalid");
                    }
                    Checksum = ReadUint(data, 4);
                    EntryLength = ReadUint(data, 8);
                    // Entry length and tail must be multiples of 4 KiB, the sequence number
                    // non-zero, the log GUID equal to the header's, and both file offsets
                    // multiples of 1 MiB.
                    if ((EntryLength & 4095) != 0)
                    {
                        throw new Exception("log entry length is not a multiple of 4KB");
                    }
                    Tail = ReadUint(data, 12);
                    if ((Tail & 4095) != 0)
                    {
                        throw new Exception("log entry length is not a multiple of 4KB");
                    }
                    SequenceNumber = ReadUlong(data, 16);
                    if (SequenceNumber == 0)
                    {
                        throw new Exception("sequence number in log entry was 0");
                    }
                    DescriptorCount = ReadUint(data, 24);
                    if (ReadGuid(data, 32) != guid)
                    {
                        throw new Exception("LogGuid does not match");
                    }
                    FlushedFileOffset = ReadUlong(data, 48);
                    if ((FlushedFileOffset & ((1 << 20) - 1U)) != 0)
                    {
                        throw new Exception("flushed file offset in log entry not a multiple of 1MB");
                    }
                    LastFileOffset = ReadUlong(data, 56);
                    if ((LastFileOffset & ((1 << 20) - 1U)) != 0)
                    {
                        throw new Exception("last file offset in log entry not a multiple of 1MB");
                    }

                    ComputedChecksum = 0;
                    Offset = off;
                }
            }

            private struct ParentLocatorTable
            {
                private readonly Guid locatorType;
                private readonly ushort keyValueCount;

                public readonly Dictionary<string, string> Locators;

                /// <summary>
                /// Valid only when the type GUID matches and every declared entry was kept; any
                /// entry dropped by the loop below makes the table invalid.
                /// </summary>
                public bool IsValid { get { return locatorType == VHDX_PARENT_LOCATOR_TYPE && Locators.Count == keyValueCount; } }

                /// <summary>
                /// Layout: type GUID at 0, entry count at 18, then 12-byte entries from 20 holding
                /// key offset, value offset, key length and value length, with offsets counted from
                /// the start of the item.
                /// </summary>
                public ParentLocatorTable(byte[] buffer)
                {
                    // copy just the first 20 bytes
                    var b = new byte[20];
                    Buffer.BlockCopy(buffer, 0, b, 0, 20);

                    locatorType = ReadGuid(b, 0);
                    keyValueCount = ReadUshort(b, 18);

                    Locators = new Dictionary<string, string>();

                    // Stops at the first entry with a zero key offset or key length, data reaching
                    // past the item, or a duplicate key; an entry whose text fails to decode is
                    // skipped and the loop goes on.
                    for (var i = 0; i < keyValueCount; i++)
                    {
                        var keyOffset = ReadUint(buffer, 20 + i * 12);
                        // this is unspecified, stop processing entries
                        if (keyOffset == 0)
                        {
                            break;
                        }

                        var valueOffset = ReadUint(buffer, 24 + i * 12);
                        var keyLength = ReadUshort(buffer, 28 + i * 12);
                        // this is unspecified, stop processing entries
                        if (keyLength == 0)
                        {
                            break;
                        }

                        var valueLength = ReadUshort(buffer, 30 + i * 12);
                        // data not in metadata area, stop processing entries
                        if (keyOffset + keyLength > buffer.Length || valueOffset + valueLength > buffer.Length)
                        {
                            break;
                        }

                        try
                        {
                            // can have keys that are invalid UTF-16
                            // can have keys that are duplicate
                            // keys and values are unicode strings of UTF-16 Code Units, not codepoints
                            // the counts are limited to 64KB
                            var key = Encoding.Unicode.GetString(buffer, (int)keyOffset, keyLength);
                            if (Locators.ContainsKey(key))
                            {
                                break;
                            }
                            Locators.Add(key, Encoding.Unicode.GetString(buffer, (int)valueOffset, valueLength));
                        }
                        catch { }
                    }
                }

                /// <summary>
                /// Win32 call that returns the volume GUID path for a mount point such as C:\.
                /// </summary>
                [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
                [return: MarshalAs(UnmanagedType.Bool)]
                static extern bool GetVolumeNameForVolumeMountPointW
                    (
                        [In][MarshalAs (UnmanagedType.LPWStr)] string volumeMountPoint,
                        [Out][MarshalAs (UnmanagedType.LPWStr)] StringBuilder volumeName,
                        uint bufferLength
                    );

                /// <summary>
                /// Only drive-letter paths such as C:\vms\p.vhdx are converted: the first three
                /// characters are the mount point, and the rest is appended to the returned volume
                /// name. Returns null for other paths or when the call fails.
                /// </summary>
                static string GetVolumePath(string parentPath)
                {
                    if (!System.Text.RegularExpressions.Regex.IsMatch(parentPath, @"^[a-zA-Z]:" + Regex.Escape(Path.DirectorySeparatorChar.ToString()) + ".*$"))
                        return null;
                    // 50 characters cover a \\?\Volume{...}\ name of 49 characters plus its
                    // terminator.
                    var s = new StringBuilder(50);
                    if (!GetVolumeNameForVolumeMountPointW(parentPath.Substring(0, 3), s, (uint)s.Capacity))
                        return null;
                    return Path.Combine(s.ToString(), parentPath.Substring(3));
                }

                /// <summary>
                /// Builds the parent locator item for parentPath as seen from path. parent_linkage
                /// is the parent's current DataWriteGuid in braces and parent_linkage2 the empty
                /// GUID; relative_path and volume_path are added for non-UNC parents when they can
                /// be worked out, and absolute_win32_path for drive-letter or UNC parents. Fewer
                /// than three entries means no usable path was found and throws.
                /// </summary>
                public static byte[] CreateParentLocator(string path, string parentPath)
                {
                    path = path.Trim().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '\\');
                    parentPath = parentPath.Trim().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '\\');

                    var uncpath = System.Text.RegularExpressions.Regex.IsMatch(parentPath, @"\\\\[^\\].*");
                    // Reading the parent's DataWriteGuid opens and validates the parent file, so
                    // it must exist and parse as VHDX.
                    var parameters = new List<KeyValuePair<string, string>>
                    {
                        new KeyValuePair<string, string>("parent_linkage", GetDataWriteGuid(parentPath).ToString("b")),
                        new KeyValuePair<string, string>("parent_linkage2", Guid.Empty.ToString("b"))
                    };

                    if (!uncpath)
                    {
                        var relative = VirtualDiskParentLocatorTools.VirtualDiskParentLocatorUpdater.RelativePath(path, parentPath);
                        if (relative != null)
                            parameters.Add(new KeyValuePair<string, string>("relative_path", relative));
                        var volume = GetVolumePath(parentPath);
                        if (volume != null)
                            parameters.Add(new KeyValuePair<string, string>("volume_path", volume));
                    }

                    string absolute;
                    if (System.Text.RegularExpressions.Regex.IsMatch(parentPath, @"^[a-zA-Z]:" + Regex.Escape(Path.DirectorySeparatorChar.ToString()) + ".*$"))
                    {
                        // Drive-letter parents are stored with the \\?\ prefix, e.g.
                        // \\?\C:\vms\base.vhdx.
                        absolute = @"\\?\" + parentPath;
                    }
                    else if (uncpath)
                    {
                        // cannot have an UNC name exceed 259 characters (alot more for extended paths)
                        absolute = parentPath;
                    }
                    else
                    {
                        absolute = null;
                    }

                    if (absolute != null)
                        parameters.Add(new KeyValuePair<string, string>("absolute_win32_path", absolute));
                    if (parameters.Count < 3)
                        throw new Exception("could not calculate parent locators");

                    // Items are laid out in a 1 MiB scratch buffer with a byte-granular allocator:
                    // header and entry table first (20 + 12 per entry, 80 bytes for five entries),
                    // then each key and value from free space, and the buffer is finally cut to
                    // keeper.MinSize.
                    var buffer = new byte[1 << 20];
                    using (var keeper = new RegionAllocator(1 << 20, 1))
                    {
                        keeper.Allocate(0, 20 + 12 * parameters.Count);

                        Buffer.BlockCopy(VHDX_PARENT_LOCATOR_TYPE.ToByteArray(), 0, buffer, 0, 16);
                        WriteUShort(buffer, 18, (ushort)parameters.Count);

                        for (int i = 0, offset = 20; i < parameters.Count; i++)
                        {
                            var key = Encoding.Unicode.GetBytes(parameters[i].Key);
                            if (key.Length > 65536)
                            {
                                throw new Exception("parent locator too long");
                            }
                            // Key and value lengths are byte counts of the UTF-16 text, so a
                            // 13-character key takes 26 bytes.
                            WriteUShort(buffer, offset + 8, (ushort)key.Length);

                            var value = Encoding.Unicode.GetBytes(parameters[i].Value);
                            if (value.Length > 65536)
                            {
                                throw new Exception("parent locator too long");
                            }
                            WriteUShort(buffer, offset + 10, (ushort)value.Length);

                            var allocation = keeper.AutoAllocate(key.Length);
                            // An item growing past 1 MiB is refused.
                            if (keeper.Max > (1 << 20))
                            {
                                throw new Exception("parent locator metadata item too big");
                            }
                            WriteUint(buffer, offset, (uint)allocation.Offset);
                            Buffer.BlockCopy(key, 0, buffer, (int)allocation.Offset, key.Length);

                            allocation = keeper.AutoAllocate(value.Length);
                            if (keeper.Max > (1 << 20))
                            {
                                throw new Exception("parent locator metadata item too big");
                            }
                            WriteUint(buffer, offset + 4, (uint)allocation.Offset);
                            Buffer.BlockCopy(value, 0, buffer, (int)allocation.Offset, value.Length);

                            offset += 12;
                        }

                        Array.Resize(ref buffer, (int)keeper.MinSize);
                        return buffer;
                    }
                }
            }

            /// <summary>
            /// Block size and flags from the file parameters item: bit 0 is LeaveBlocksAllocated
            /// and bit 1 HasParent. Valid block sizes are powers of two from 1 MiB to 256 MiB; 32
            /// MiB passes, 3 MiB fails the power-of-two test.
            /// </summary>
            private struct FileParameters
            {
                public readonly uint BlockSize;
                private readonly uint flags;

                public bool LeaveBlocksAllocated { get { return (flags & 0x1) != 0; } }
                public bool HasParent { get { return (flags & 0x2) != 0; } }

                public bool IsValid { get { return BlockSize >= 1 << 20 && BlockSize <= 1 << 28 && (BlockSize & (BlockSize - 1)) == 0; } }

                public FileParameters(byte[] data)
                {
                    BlockSize = ReadUint(data, 0);
                    flags = ReadUint(data, 4);
                }
            }

            /// <summary>
            /// Parsed metadata table: signature at 0, entry count at 10, 32-byte entries from 32,
            /// each pointing at item data elsewhere in the region. Parsing stops at the first bad
            /// entry, which leaves fewer entries than EntryCount and so IsValid false.
            /// </summary>
            private struct Metadata
            {
                private readonly ulong signature;

                private readonly Dictionary<Guid, MetadataTableEntry> entries;

                public readonly ushort EntryCount;
                private readonly long RegionLength;
                public bool IsValid { get { return signature == "metadata".Reverse().Aggregate (0UL, (x, c) => 256 * x + (byte)c) && entries.Count == EntryCount; } }
                public MetadataTableEntry this[Guid g] { get { return entries[g]; } }

                public Metadata(byte[] buffer, int offset, long regionLength)
                {
                    var data = new byte[32];
                    RegionLength = regionLength;
                    Buffer.BlockCopy(buffer, offset, data, 0, 32);
                    signature = ReadUlong(data, 0);

                    EntryCount = ReadUshort(data, 10);

                    entries = new Dictionary<Guid, MetadataTableEntry>();
                    var uuids = new HashSet<Guid>();
                    var builtins = new HashSet<Guid>();

                    // The first 64 KiB of the region is the table itself; each entry's data range
                    // is then marked in the allocator.
                    using (var allocator = new RegionAllocator(regionLength, 1))
                    {
                        allocator.Allocate(0, 64 * 1024);

                        // loop through entries
                        for (var i = 0; i < EntryCount; i++)
                        {
                            var mtbe = new MetadataTableEntry(buffer, offset + 32 + 32 * i);
                            if (!mtbe.IsValid)
                            {
                                return;
                            }
                            // User items are capped at 1024, and within user items, or within
                            // built-in items, an id may not appear twice.
                            if (mtbe.IsUser)
                            {
                                // can have up to 1024 user entries
                                if (uuids.Count >= 1024)
                                {
                                    break;
                                }
                                // cannot have a duplicate id
                                if (uuids.Contains(mtbe.ItemId))
                                {
                                    return;
                                }

                                uuids.Add(mtbe.ItemId);
                            }
                            else
                            {
                                if (builtins.Contains(mtbe.ItemId))
                                {
                                    return;
                                }

                                builtins.Add(mtbe.ItemId);
                            }
                            allocator.Allocate(mtbe.offset, mtbe.length);
                            entries.Add(mtbe.ItemId, mtbe);
                        }
                    }
                }

                /// <summary>
                /// Rebuilds the whole metadata region: the parent locator item is replaced by one
                /// from CreateParentLocator and every other item is copied with its flags. Items
                /// are placed with AutoAllocate after the 64 KiB table, in dictionary order, and
                /// the returned array ends at the end of the last item, so it can be shorter or
                /// longer than the region.
                /// </summary>
                public byte[] UpdateParentLocators(string path, string parentPath)
                {
                    var buffer = new byte[RegionLength];

                    if (!entries.Any (x => x.Key == PARENT_LOCATOR_GUID))
                    {
                        throw new Exception("could not find a parent locator entry");
                    }

                    using (var allocator = new RegionAllocator(RegionLength, 1))
                    {
                        allocator.Allocate(0, 64 * 1024);
                        WriteUlong(buffer, 0, "metadata".Reverse().Aggregate (0UL, (x, c) => 256 * x + (byte)c)); // signature

                        var entryCount = (ushort)entries.Count;
                        WriteUShort(buffer, 10, entryCount);

                        var offset = 32;
                        foreach (var entry in entries)
                        {
                            var data = entry.Key == PARENT_LOCATOR_GUID ? ParentLocatorTable.CreateParentLocator(path, parentPath) : entry.Value.EntryData;

                            Buffer.BlockCopy(entry.Key.ToByteArray(), 0, buffer, offset, 16);

                            WriteUint(buffer, offset + 20, (uint)data.Length);
                            WriteUint(buffer, offset + 24, entry.Value.flags);

                            // buffer is resized to end exactly at this item, growing when the item
                            // reaches past the region length.
                            var location = allocator.AutoAllocate(data.Length);

                            // ensure there's enough space for it
                            Array.Resize(ref buffer, (int)(location.Offset + location.Length));

                            // write location
                            WriteUint(buffer, offset + 16, (uint)location.Offset);

                            // copy data
                            Buffer.BlockCopy(data, 0, buffer, (int)location.Offset, data.Length);

                            // next
                            offset += 32;
                        }
                    }

                    return buffer;
                }
            }

            /// <summary>
            /// One 32-byte metadata table entry: item id, offset and length relative to the region
            /// start, and flags. The item bytes are copied out at construction, and EntryData hands
            /// out a fresh copy on every call.
            /// </summary>
            private struct MetadataTableEntry
            {
                public readonly uint offset;
                public readonly uint length;
                public readonly uint flags;
                private readonly byte[] entryData;
                public readonly Guid ItemId;

                public bool IsUser { get { return ((flags) & (1 << 0)) != 0; } }

                public bool IsVirtualDisk { get { return ((flags) & (1 << 1)) != 0; } }

                public bool IsRequired { get { return ((flags) & (1 << 2)) != 0; } }

                public byte[] EntryData
                {
                    get
                    {
                        return (byte[])entryData.Clone();
                    }
                }

                /// <summary>
                /// Valid items start at or after 64 KiB and end within the first 1 MiB of the
                /// region.
                /// </summary>
                public bool IsValid { get { return offset >= 0x10000 && length < 0x100000 && offset + length <= 0x100000; } }

                public MetadataTableEntry(byte[] buffer, int off)
                {
                    // read table offset and length
                    var data = new byte[32];
                    Buffer.BlockCopy(buffer, off, data, 0, 32);
                    ItemId = ReadGuid(data, 0);
                    offset = ReadUint(data, 16);
                    length = ReadUint(data, 20);
                    flags = ReadUint(data, 24);

                    if (length == 0)
                    {
                        entryData = new byte[0];
                        return;
                    }

                    // populate entry data
                    entryData = new byte[(int)length];
                    Buffer.BlockCopy(buffer, (int)offset, entryData, 0, (int)length);
                }
            }

            // defines the length of the entire region, in bytes, and the file offset of the BAT or metadata region
            // start at 3 << 16, 4 << 16
            private struct RegionTable
            {
                public readonly uint EntryCount;
                private readonly uint signature;
                private readonly uint computedChecksum;
                private readonly uint checksum;
                private readonly Dictionary<Guid, RegionTableEntry> entries;

                /// <summary>
                /// Valid when signature and checksum match, there are fewer than 2048 entries and
                /// every entry passed RegionTableEntry.IsValid.
                /// </summary>
                public bool IsValid
                {
                    get
                    {
                        return signature == "regi".Reverse().Aggregate (0U, (x, c) => 256 * x + (byte)c) && computedChecksum == checksum && EntryCount < 2048 && entries.Count == EntryCount;
                    }
                }

                public RegionTableEntry this[Guid g] { get { return entries[g]; } }

                /// <summary>
                /// Enumerated in dictionary order; SetParent copies them to rebuild the table.
                /// </summary>
                public IEnumerable<RegionTableEntry> Entries { get { foreach (var kvp in entries) yield return kvp.Value; } }

                public void Allocate(RegionAllocator space)
                {
                    foreach (var kvp in entries)
                    {
                        space.Allocate((long)kvp.Value.FileOffset, kvp.Value.Length);
                    }
                }

                /// <summary>
                /// Reads 64 KiB: signature at 0, checksum at 4, count at 8, 32-byte entries from
                /// 16. The checksum is computed with its field zeroed; on a mismatch or too many
                /// entries no entries are read.
                /// </summary>
                public RegionTable(byte[] buffer, int offset)
                {
                    var data = new byte[65536];
                    Buffer.BlockCopy(buffer, offset, data, 0, 65536);
                    signature = ReadUint(data, 0);
                    checksum = ReadUint(data, 4);
                    EntryCount = ReadUint(data, 8);
                    data[4] = data[5] = data[6] = data[7] = 0;

                    computedChecksum = ComputeChecksum(data);

                    entries = new Dictionary<Guid, RegionTableEntry>();
                    if (computedChecksum != checksum)
                    {
                        return;
                    }

                    if (EntryCount >= 2048)
                    {
                        return;
                    }

                    for (var i = 0; i < EntryCount; i++)
                    {
                        var rte = new RegionTableEntry(data, 16 + 32 * i);
                        if (rte.IsValid)
                            entries.Add(rte.Guid, rte);
                    }
                }

                /// <summary>
                /// Writes a fresh table into a zeroed 64 KiB array; the checksum field is still
                /// zero when the CRC is computed and is filled in last.
                /// </summary>
                public static byte[] CreateNewRegionTable(RegionTableEntry[] entries)
                {
                    if (entries == null)
                        throw new ArgumentNullException("entries");

                    if (entries.Length >= 2048)
                        throw new ArgumentOutOfRangeException("entries", "entries.Length must be less than 2048");

                    var data = new byte[65536];

                    WriteUint(data, 0, "regi".Reverse().Aggregate (0U, (x, c) => 256 * x + (byte)c));
                    WriteUint(data, 8, (uint)entries.Length);

                    var offset = 16;
                    foreach (var entry in entries)
                    {
                        Buffer.BlockCopy(entry.Guid.ToByteArray(), 0, data, offset, 16);
                        WriteUlong(data, offset + 16, entry.FileOffset);
                        WriteUint(data, offset + 24, entry.Length);
                        WriteUint(data, offset + 28, entry.Required);

                        offset += 32;
                    }

                    WriteUint(data, 4, ComputeChecksum(data));

                    return data;
                }
            }

            /// <summary>
            /// GUID, file offset, length and required flag of one region.
            /// </summary>
            private struct RegionTableEntry
            {
                public readonly Guid Guid;
                public readonly ulong FileOffset;
                public readonly uint Length;
                public readonly uint Required;

                public RegionTableEntry(Guid guid, ulong fileOffset, uint length, uint required)
                {
                    Guid = guid;
                    FileOffset = fileOffset;
                    Length = length;
                    Required = required;
                }

                /// <summary>
                /// Region offsets must be at least 1 MiB and 1 MiB aligned, and lengths a multiple
                /// of 1 MiB.
                /// </summary>
                public bool IsValid
                {
                    get
                    {
                        return FileOffset >= (1 << 20) && (FileOffset & ((1 << 20) - 1)) == 0 && (Length & ((1 << 20) - 1)) == 0;
                    }
                }

                public RegionTableEntry(byte[] buffer, int offset)
                {
                    var data = new byte[32];
                    Buffer.BlockCopy(buffer, offset, data, 0, 32);
                    Guid = ReadGuid(data, 0);
                    FileOffset = ReadUlong(data, 16);
                    Length = ReadUint(data, 24);
                    Required = ReadUint(data, 28);
                }
            }

            /// <summary>
            /// First 8 bytes of the file, compared with the text vhdxfile folded in little-endian
            /// order.
            /// </summary>
            private struct FileTypeIdentifier
            {
                private readonly ulong Signature;

                public FileTypeIdentifier(byte[] buffer, int offset)
                {
                    Signature = ReadUlong(buffer, offset);
                }

                public bool ValidSignature { get { return Signature == "vhdxfile".Reverse().Aggregate (0UL, (x, c) => 256 * x + (byte)c); } }
            }

            /// <summary>
            /// One 4 KiB VHDX header copy. data keeps its bytes with the checksum field zeroed,
            /// which both the checksum check and GetNewHeaderBytesWithoutLogReplay depend on.
            /// </summary>
            private struct Header
            {
                private readonly byte[] data;

                public readonly uint signature;
                public readonly uint computedChecksum;
                public readonly uint checksum;
                public readonly uint LogLength;
                public readonly ulong SequenceNumber;
                public readonly ulong LogOffset;
                public readonly ushort LogVersion;
                public readonly ushort Version;
                public readonly Guid LogGuid;
                public readonly Guid DataWriteGuid;

                public bool SignatureValid { get { return signature == "head".Reverse().Aggregate (0U, (x, c) => 256 * x + (byte)c); } }

                public bool ChecksumValid { get { return computedChecksum == checksum; } }

                public Header(byte[] buffer, int offset)
                {
                    data = new byte[4096];
                    Buffer.BlockCopy(buffer, offset, data, 0, 4096);
                    // Layout: signature 0, checksum 4, sequence number 8, data write GUID 32, log
                    // GUID 48, log version 64, version 66, log length 68, log offset 72.
                    signature = ReadUint(data, 0);
                    checksum = ReadUint(data, 4);
                    data[4] = data[5] = data[6] = data[7] = 0;

                    SequenceNumber = ReadUlong(data, 8);
                    DataWriteGuid = ReadGuid(data, 32);
                    LogGuid = ReadGuid(data, 48);

                    LogVersion = ReadUshort(data, 64);
                    Version = ReadUshort(data, 66);

                    LogLength = ReadUint(data, 68);
                    LogOffset = ReadUlong(data, 72);

                    computedChecksum = ComputeChecksum(data);
                }

                /// <summary>
                /// Produces the header to write after a replay: sequence number plus one so it
                /// outranks the other copy, bytes 48 to 65 (log GUID and log version) zeroed, and a
                /// new checksum computed while bytes 4 to 7 are still zero from the constructor.
                /// </summary>
                public byte[] GetNewHeaderBytesWithoutLogReplay()
                {
                    var temp = (byte[])data.Clone();
                    WriteUlong(temp, 8, SequenceNumber + 1);
                    for (var i = 48; i < 48 + 18; i++) temp[i] = 0;
                    WriteUint(temp, 4, ComputeChecksum(temp));

                    return temp;
                }
            }
        }
    }
}
