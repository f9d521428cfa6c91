/*
 * Holds the space accounting for one numbered data file (total size, bytes in use, wasted space)
 * and derives the usable free space from them. The constructor checks that the figures fit
 * together. EncodeAsBinary writes a versioned 32-byte record, and DecodeFrom reads either that
 * record or an older 16-byte layout with no header. The id is never stored in the record, so the
 * caller must supply it again when decoding.
 */
namespace Lannoto.Store.Databases
{
    using System.IO;
    using Lannoto.Common.Utils.IO;
    using System;
    using Common.Core;

    public class FreeSpaceMetaData
    {
        public readonly int Id;
        public readonly long FileSize;
        public readonly long DataInUse;
        public readonly long UsableFreeSpace;
        public readonly long WastedFreeSpace; // also called "Omega" in the most backwards places of the source code

        /// <summary>
        /// Rejects negative values and parts larger than the file. The final check catches parts
        /// that fit alone but not together. For example, size 1000 with 600 used and 500 wasted
        /// passes every earlier check but leaves -100.
        /// </summary>
        public FreeSpaceMetaData(int id, long fileSize, long dataInUse, long wastedFreeSpace)
        {
            if (fileSize < 0)
            {
                throw new ArgumentOutOfRangeException("fileSize");
            }

            if (dataInUse < 0)
            {
                throw new ArgumentOutOfRangeException("dataInUse");
            }

            if (wastedFreeSpace < 0)
            {
                throw new ArgumentOutOfRangeException("wastedFreeSpace");
            }

            if (dataInUse > fileSize)
            {
                throw new ArgumentOutOfRangeException("dataInUse > fileSize");
            }

            if (wastedFreeSpace > fileSize)
            {
                throw new ArgumentOutOfRangeException("wastedFreeSpace > fileSize");
            }

            this.Id = id;
            this.FileSize = fileSize;
            this.DataInUse = dataInUse;
            this.WastedFreeSpace = wastedFreeSpace;

            // Both subtracted values are at most FileSize and not negative, so this cannot
            // overflow. For example, 1000 - 600 - 300 gives 100.
            this.UsableFreeSpace = this.FileSize - this.DataInUse - wastedFreeSpace;

            if (this.UsableFreeSpace < 0)
            {
                throw new ArgumentOutOfRangeException("UsableFreeSpace < 0");
            }
        }

        public override string ToString()
        {
            // Id 7 gives "RDF007". Raw byte counts are right-aligned to 12 columns and the
            // readable forms to 8.
            return string.Format("RDF{0:D3}", this.Id)
                + string.Format(" Size={0,12} ({1,8})", this.FileSize, StringUtilities.FormatBytesAsHumanReadable(this.FileSize))
                + string.Format(" Used={0,12} ({1,8})", this.DataInUse, StringUtilities.FormatBytesAsHumanReadable(this.DataInUse))
                + string.Format(" Free={0,12} ({1,8})", this.UsableFreeSpace, StringUtilities.FormatBytesAsHumanReadable(this.UsableFreeSpace))
                + string.Format(" Omega={0,12} ({1,8})", this.WastedFreeSpace, StringUtilities.FormatBytesAsHumanReadable(this.WastedFreeSpace));
        }

        public ArraySegment<byte> EncodeAsBinary()
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8))
                {
                    // A byte array is written raw, with no length prefix, so the record is 8
                    // header bytes plus three 8-byte longs.
                    writer.Write(FreeSpaceMetaData.HeaderV1);
                    writer.Write(this.FileSize);
                    writer.Write(this.DataInUse);
                    writer.Write(this.WastedFreeSpace);
                    // GetBuffer can return an array longer than the data written, so the segment
                    // is limited to stream.Length.
                    return new ArraySegment<byte>(stream.GetBuffer(), 0, (int)stream.Length);
                }
            }
        }

        /// <summary>
        /// Throws the corrupted-file error, naming the path or "-", when fewer than 8 bytes can be
        /// read.
        /// </summary>
        private static long ReadLong(Stream stream, string path)
        {
            byte[] b = new byte[8];
            int read = stream.ReadFull(b, 0, -1);
            if (read != b.Length)
            {
                throw new StoreDatabaseException("FileIsCorrupted", new string[] { path ?? "-" });
            }

            return BitConverter.ToInt64(b, 0);
        }

        public static FreeSpaceMetaData DecodeFrom(int id, Stream stream, string path)
        {
            byte[] hdr = new byte[8];
            int read = stream.ReadFull(hdr, 0, -1);
            if (read != 8)
            {
                throw new StoreDatabaseException("FileIsCorrupted", new string[] { path ?? "-" });
            }

            // Records without the header are taken as the older layout, where these first 8 bytes
            // are already the file size.
            if (Lannoto.Common.Core.Collections.ByteArray.EqualityComparer.Equals(hdr, FreeSpaceMetaData.HeaderV1))
            {
                long fileSize = ReadLong(stream, path);
                long dataInUse = ReadLong(stream, path);
                long wastedSize = ReadLong(stream, path);
                return new FreeSpaceMetaData(id, fileSize, dataInUse, wastedSize);
            }
            else
            {
                long fileSize = BitConverter.ToInt64(hdr, 0);
                long dataInUse = ReadLong(stream, path);

                // previous version - no wasted free space available
                return new FreeSpaceMetaData(id, fileSize, dataInUse, 0L);
            }
        }

        /// <summary>
        /// Counts growth room up to the threshold on top of the current free space. With size 800,
        /// 100 free and a threshold of 1000, the result is 300. At or above the threshold, only the
        /// 100 is returned.
        /// </summary>
        public long GetUsableFreeSpaceUntilCapping(long rdfSizeThreshold)
        {
            long k = this.UsableFreeSpace;
            if (this.FileSize < rdfSizeThreshold)
            {
                k += (rdfSizeThreshold - this.FileSize);
            }

            return k;
        }

        private static readonly byte[] HeaderV1 = new byte[]
        {
            0x46, 0x72, 0x45, 0x65, // ASCII "FrEe"
            0x01, 0x00, 0x00, 0x00, // container format version - 1
        };
    }
}
