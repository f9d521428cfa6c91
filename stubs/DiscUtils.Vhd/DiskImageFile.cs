// Stands in for DiscUtils.Vhd.dll: one VHD file (fixed, dynamic or differencing).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DiscUtils.Streams;

namespace DiscUtils.Vhd
{
    public sealed class DiskImageFile : VirtualDiskLayer
    {
        private const int SectorSize = 512;
        private const uint TypeFixed = 2;
        private const uint TypeDynamic = 3;
        private const uint TypeDifferencing = 4;
        private const uint PlatformW2ru = 0x57327275;
        private const uint PlatformW2ku = 0x57326B75;

        private readonly Stream stream;
        private readonly Ownership ownership;
        private readonly uint diskType;
        private readonly long capacity;
        private readonly uint blockSize;
        private readonly uint[] blockAllocationTable;
        private readonly List<string> parentLocators = new List<string>();

        /// <summary>
        /// The stream stays open when the file is disposed.
        /// </summary>
        public DiskImageFile(Stream stream)
            : this(stream, Ownership.None)
        {
        }

        public DiskImageFile(Stream stream, Ownership ownsStream)
        {
            this.stream = stream;
            ownership = ownsStream;

            byte[] footer = ReadAt(stream.Length - SectorSize, SectorSize);
            if (Encoding.ASCII.GetString(footer, 0, 8) != "conectix")
            {
                // Dynamic disks keep a copy of the footer at the start as well.
                footer = ReadAt(0, SectorSize);
                if (Encoding.ASCII.GetString(footer, 0, 8) != "conectix")
                    throw new IOException("Not a VHD file: footer cookie missing");
            }

            capacity = (long)BigEndian64(footer, 48);
            diskType = BigEndian32(footer, 60);
            if (diskType == TypeFixed)
                return;
            if (diskType != TypeDynamic && diskType != TypeDifferencing)
                throw new IOException("Unsupported VHD disk type " + diskType);

            long headerOffset = (long)BigEndian64(footer, 16);
            byte[] header = ReadAt(headerOffset, 1024);
            if (Encoding.ASCII.GetString(header, 0, 8) != "cxsparse")
                throw new IOException("Not a VHD file: dynamic header cookie missing");

            long tableOffset = (long)BigEndian64(header, 16);
            uint maxTableEntries = BigEndian32(header, 28);
            blockSize = BigEndian32(header, 32);
            byte[] table = ReadAt(tableOffset, (int)maxTableEntries * 4);
            blockAllocationTable = new uint[maxTableEntries];
            for (int i = 0; i < maxTableEntries; i++)
                blockAllocationTable[i] = BigEndian32(table, i * 4);

            if (diskType == TypeDifferencing)
            {
                for (int i = 0; i < 8; i++)
                {
                    int entry = 576 + i * 24;
                    uint platformCode = BigEndian32(header, entry);
                    int dataLength = (int)BigEndian32(header, entry + 8);
                    long dataOffset = (long)BigEndian64(header, entry + 16);
                    if ((platformCode == PlatformW2ru || platformCode == PlatformW2ku) && dataLength > 0)
                        parentLocators.Add(Encoding.Unicode.GetString(ReadAt(dataOffset, dataLength)).TrimEnd('\0'));
                }
            }
        }

        public DiskImageFileInfo Information => new DiskImageFileInfo { DynamicParentLocators = parentLocators.AsReadOnly() };

        public override long Capacity => capacity;

        public override Geometry Geometry => Geometry.FromCapacity(capacity);

        public override bool IsSparse => diskType != TypeFixed;

        public override bool NeedsParent => diskType == TypeDifferencing;

        public override FileLocator RelativeFileLocator => null;

        public override string[] GetParentLocations() => parentLocators.ToArray();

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
            if (diskType == TypeFixed)
            {
                byte[] data = ReadAt(position, count);
                Array.Copy(data, 0, buffer, offset, count);
                for (int i = 0; i < count; i++) present[i] = true;
                return;
            }

            int done = 0;
            while (done < count)
            {
                long pos = position + done;
                long block = pos / blockSize;
                int inBlock = (int)(pos % blockSize);
                int chunk = Math.Min(count - done, SectorSize - inBlock % SectorSize);
                uint sectorOfBlock = block < blockAllocationTable.Length ? blockAllocationTable[block] : 0xFFFFFFFF;
                if (sectorOfBlock != 0xFFFFFFFF)
                {
                    int sectorInBlock = inBlock / SectorSize;
                    int bitmapBytes = (int)((blockSize / SectorSize + 7) / 8);
                    int bitmapSize = (bitmapBytes + SectorSize - 1) / SectorSize * SectorSize;
                    long blockStart = (long)sectorOfBlock * SectorSize;
                    byte bitmap = ReadAt(blockStart + sectorInBlock / 8, 1)[0];
                    if ((bitmap & (0x80 >> (sectorInBlock % 8))) != 0)
                    {
                        byte[] data = ReadAt(blockStart + bitmapSize + inBlock, chunk);
                        Array.Copy(data, 0, buffer, offset + done, chunk);
                        for (int i = 0; i < chunk; i++) present[done + i] = true;
                    }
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

        private static uint BigEndian32(byte[] b, int offset)
        {
            return (uint)(b[offset] << 24 | b[offset + 1] << 16 | b[offset + 2] << 8 | b[offset + 3]);
        }

        private static ulong BigEndian64(byte[] b, int offset)
        {
            return (ulong)BigEndian32(b, offset) << 32 | BigEndian32(b, offset + 4);
        }
    }
}
