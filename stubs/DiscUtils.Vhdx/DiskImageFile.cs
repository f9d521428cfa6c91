// Stands in for DiscUtils.Vhdx.dll: one VHDX file, read through its region table, metadata
// region and block allocation table. The log is not replayed: callers open files whose log has
// already been applied.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DiscUtils.Streams;

namespace DiscUtils.Vhdx
{
    public sealed class DiskImageFile : VirtualDiskLayer
    {
        private const long RegionTableOffset = 192 * 1024;
        private const long Megabyte = 1024 * 1024;
        private static readonly Guid BatRegion = new Guid("2DC27766-F623-4200-9D64-115E9BFD4A08");
        private static readonly Guid MetadataRegion = new Guid("8B7CA206-4790-4B9A-B8FE-575F050F886E");
        private static readonly Guid FileParametersItem = new Guid("CAA16737-FA36-4D43-B3B6-33F0AA44E76B");
        private static readonly Guid VirtualDiskSizeItem = new Guid("2FA54224-CD1B-4876-B211-5DBED83BF4B8");
        private static readonly Guid LogicalSectorSizeItem = new Guid("8141BF1D-A96F-4709-BA47-F233A8FAAB5F");
        private static readonly Guid ParentLocatorItem = new Guid("A8D35F2D-B30B-454D-ABF7-D3D84834AB0C");

        private const int PayloadFullyPresent = 6;
        private const int PayloadPartiallyPresent = 7;

        private readonly Stream stream;
        private readonly Ownership ownership;
        private readonly long capacity;
        private readonly uint blockSize;
        private readonly uint logicalSectorSize = 512;
        private readonly bool hasParent;
        private readonly bool leaveBlocksAllocated;
        private readonly long chunkRatio;
        private readonly ulong[] blockAllocationTable;
        private readonly Dictionary<string, string> parentLocator = new Dictionary<string, string>();

        public DiskImageFile(Stream stream, Ownership ownsStream)
        {
            this.stream = stream;
            ownership = ownsStream;

            if (Encoding.ASCII.GetString(ReadAt(0, 8)) != "vhdxfile")
                throw new IOException("Not a VHDX file: file identifier missing");

            byte[] regions = ReadAt(RegionTableOffset, 64 * 1024);
            if (Encoding.ASCII.GetString(regions, 0, 4) != "regi")
                throw new IOException("Not a VHDX file: region table missing");

            long batOffset = -1, metadataOffset = -1;
            int batLength = 0, metadataLength = 0;
            uint entryCount = BitConverter.ToUInt32(regions, 8);
            for (int i = 0; i < entryCount; i++)
            {
                int entry = 16 + i * 32;
                var id = new Guid(Slice(regions, entry, 16));
                long offset = BitConverter.ToInt64(regions, entry + 16);
                int length = BitConverter.ToInt32(regions, entry + 24);
                if (id == BatRegion) { batOffset = offset; batLength = length; }
                else if (id == MetadataRegion) { metadataOffset = offset; metadataLength = length; }
            }

            {
                if (metadataOffset < 0)
                    throw new IOException("VHDX metadata region missing");
                byte[] metadata = ReadAt(metadataOffset, metadataLength);
                if (Encoding.ASCII.GetString(metadata, 0, 8) != "metadata")
                    throw new IOException("VHDX metadata region header missing");

                int items = BitConverter.ToUInt16(metadata, 10);
                for (int i = 0; i < items; i++)
                {
                    int entry = 32 + i * 32;
                    var id = new Guid(Slice(metadata, entry, 16));
                    int offset = BitConverter.ToInt32(metadata, entry + 16);
                    if (id == FileParametersItem)
                    {
                        blockSize = BitConverter.ToUInt32(metadata, offset);
                        uint flags = BitConverter.ToUInt32(metadata, offset + 4);
                        leaveBlocksAllocated = (flags & 1) != 0;
                        hasParent = (flags & 2) != 0;
                    }
                    else if (id == VirtualDiskSizeItem)
                    {
                        capacity = BitConverter.ToInt64(metadata, offset);
                    }
                    else if (id == LogicalSectorSizeItem)
                    {
                        logicalSectorSize = BitConverter.ToUInt32(metadata, offset);
                    }
                    else if (id == ParentLocatorItem)
                    {
                        int pairs = BitConverter.ToUInt16(metadata, offset + 18);
                        for (int p = 0; p < pairs; p++)
                        {
                            int pair = offset + 20 + p * 12;
                            int keyOffset = BitConverter.ToInt32(metadata, pair);
                            int valueOffset = BitConverter.ToInt32(metadata, pair + 4);
                            int keyLength = BitConverter.ToUInt16(metadata, pair + 8);
                            int valueLength = BitConverter.ToUInt16(metadata, pair + 10);
                            string key = Encoding.Unicode.GetString(metadata, offset + keyOffset, keyLength);
                            parentLocator[key] = Encoding.Unicode.GetString(metadata, offset + valueOffset, valueLength);
                        }
                    }
                }

                if (blockSize == 0 || capacity == 0)
                    throw new IOException("VHDX file parameters or disk size missing");
            }

            chunkRatio = (1L << 23) * logicalSectorSize / blockSize;
            byte[] bat = ReadAt(batOffset, batLength);
            blockAllocationTable = new ulong[batLength / 8];
            for (int i = 0; i < blockAllocationTable.Length; i++)
                blockAllocationTable[i] = BitConverter.ToUInt64(bat, i * 8);
        }

        public DiskImageFileInfo Information => new DiskImageFileInfo { ParentLocatorEntries = parentLocator };

        public override long Capacity => capacity;

        public override Geometry Geometry => Geometry.FromCapacity(capacity, (int)logicalSectorSize);

        public override bool IsSparse => !leaveBlocksAllocated;

        public override bool NeedsParent => hasParent;

        public override FileLocator RelativeFileLocator => null;

        public override string[] GetParentLocations()
        {
            var locations = new List<string>();
            foreach (string key in new[] { "relative_path", "volume_path", "absolute_win32_path" })
            {
                if (parentLocator.TryGetValue(key, out string value) && !string.IsNullOrEmpty(value))
                    locations.Add(value);
            }

            return locations.ToArray();
        }

        public override SparseStream OpenContent(SparseStream parent, Ownership ownsParent)
        {
            return new DiskChainStream(new List<DiskImageFile> { this }, Ownership.None);
        }

        /// <summary>
        /// Reads count bytes of virtual disk content at position from this file alone; bytes this
        /// file does not hold are marked false in present (for a differencing disk they come from
        /// the parent, otherwise they read as zero).
        /// </summary>
        internal void ReadContent(long position, byte[] buffer, int offset, int count, bool[] present)
        {
            int done = 0;
            while (done < count)
            {
                long pos = position + done;
                long block = pos / blockSize;
                long inBlock = pos % blockSize;
                int chunk = (int)Math.Min(count - done, logicalSectorSize - inBlock % logicalSectorSize);
                long index = block + block / chunkRatio;
                ulong entry = index < blockAllocationTable.Length ? blockAllocationTable[index] : 0;
                int state = (int)(entry & 7);
                long fileOffset = (long)(entry >> 20) * Megabyte;
                bool here = state == PayloadFullyPresent;
                if (state == PayloadPartiallyPresent)
                {
                    long sector = pos / logicalSectorSize;
                    long bitmapIndex = (block / chunkRatio) * (chunkRatio + 1) + chunkRatio;
                    ulong bitmapEntry = bitmapIndex < blockAllocationTable.Length ? blockAllocationTable[bitmapIndex] : 0;
                    if ((bitmapEntry & 7) == 6)
                    {
                        long sectorInChunk = sector % (1L << 23);
                        byte bits = ReadAt((long)(bitmapEntry >> 20) * Megabyte + sectorInChunk / 8, 1)[0];
                        here = (bits & (1 << (int)(sectorInChunk % 8))) != 0;
                    }
                }

                if (here)
                {
                    byte[] data = ReadAt(fileOffset + inBlock, chunk);
                    Array.Copy(data, 0, buffer, offset + done, chunk);
                    for (int i = 0; i < chunk; i++) present[done + i] = true;
                }
                else if (!hasParent)
                {
                    // A disk without a parent holds every byte: blocks not present read as zero.
                    Array.Clear(buffer, offset + done, chunk);
                    for (int i = 0; i < chunk; i++) present[done + i] = true;
                }

                done += chunk;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && ownership == Ownership.Dispose)
                stream.Dispose();
            base.Dispose(disposing);
        }

        private byte[] ReadAt(long offset, int length)
        {
            var data = new byte[length];
            stream.Position = offset;
            int read = 0;
            while (read < length)
            {
                int n = stream.Read(data, read, length - read);
                if (n <= 0) break;
                read += n;
            }

            return data;
        }

        private static byte[] Slice(byte[] b, int offset, int length)
        {
            var result = new byte[length];
            Array.Copy(b, offset, result, 0, length);
            return result;
        }
    }
}
