/*
 * Holds a realm's three chunk sizes and converts them to and from slash-separated text and a
 * 12-byte form, each Decode undoing the matching encoding property. Equality, hashing and the
 * operators all compare the three sizes by value, so two instances decoded from the same text are
 * equal. DefaultSizes and Decode of empty text hand out fresh instances, which a caller may change
 * without affecting any other.
 */
using System;
using System.Globalization;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations
{
    /// <summary>
    /// Block sizes that content-defined chunking uses in a realm. StringEncoding ("min/mean/max")
    /// goes into realm partitions; ByteEncoding (three little-endian Int32 in the same order) is
    /// what a realm stores on disk.
    /// </summary>
    public class BlockSizeParameters : ICloneable, IEquatable<BlockSizeParameters>
    {
        public int MinBlockSize { get; set; }

        public int MeanBlockSize { get; set; }

        public int MaxBlockSize { get; set; }

        /// <summary>
        /// The sizes a realm has when its partition names none: a new instance on every read.
        /// </summary>
        public static BlockSizeParameters DefaultSizes
        {
            // Min and mean are both 524288 and max is 1048576, so StringEncoding gives
            // "524288/524288/1048576".
            get { return new BlockSizeParameters { MinBlockSize = 512 * 1024, MeanBlockSize = 512 * 1024, MaxBlockSize = 1024 * 1024 }; }
        }

        public string StringEncoding
        {
            get { return string.Format(CultureInfo.InvariantCulture, "{0}/{1}/{2}", MinBlockSize, MeanBlockSize, MaxBlockSize); }
        }

        public byte[] ByteEncoding
        {
            get
            {
                // Four bytes per size at offsets 0, 4 and 8; Decode(byte[]) reads back the same
                // layout.
                var bytes = new byte[12];
                Write(bytes, 0, MinBlockSize);
                Write(bytes, 4, MeanBlockSize);
                Write(bytes, 8, MaxBlockSize);
                return bytes;
            }
        }

        /// <summary>
        /// Null or empty text gives the defaults; anything else must be three integers split by '/'.
        /// </summary>
        public static BlockSizeParameters Decode(string encoded)
        {
            if (string.IsNullOrEmpty(encoded))
            {
                return DefaultSizes;
            }
            // Split keeps empty parts, so "1//3" passes the count check and then fails in
            // int.Parse; a number beyond Int32 range throws OverflowException instead of
            // FormatException.
            var parts = encoded.Split('/');
            if (parts.Length != 3)
            {
                throw new FormatException("Invalid block sizes: " + encoded);
            }
            return new BlockSizeParameters
            {
                MinBlockSize = int.Parse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture),
                MeanBlockSize = int.Parse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture),
                MaxBlockSize = int.Parse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture)
            };
        }

        public static BlockSizeParameters Decode(byte[] encoded)
        {
            // Any other length, including an empty array, is rejected before reading, since Read
            // indexes up to offset plus 3.
            if (encoded == null || encoded.Length != 12)
            {
                throw new FormatException("Block sizes must be 12 bytes");
            }
            return new BlockSizeParameters { MinBlockSize = Read(encoded, 0), MeanBlockSize = Read(encoded, 4), MaxBlockSize = Read(encoded, 8) };
        }

        public object Clone()
        {
            // A shallow copy is a full copy here, as the three sizes are plain ints.
            return MemberwiseClone();
        }

        public bool Equals(BlockSizeParameters other)
        {
            return !ReferenceEquals(other, null) && MinBlockSize == other.MinBlockSize && MeanBlockSize == other.MeanBlockSize && MaxBlockSize == other.MaxBlockSize;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as BlockSizeParameters);
        }

        public override int GetHashCode()
        {
            // Mixes the sizes in order, so equal instances always hash alike while swapped sizes
            // usually differ.
            return (MinBlockSize * 397 ^ MeanBlockSize) * 397 ^ MaxBlockSize;
        }

        public static bool operator ==(BlockSizeParameters a, BlockSizeParameters b)
        {
            // A null left side equals only null; otherwise Equals handles a null right side.
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(BlockSizeParameters a, BlockSizeParameters b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            return StringEncoding;
        }

        private static void Write(byte[] bytes, int offset, int value)
        {
            for (int i = 0; i < 4; i++)
            {
                // Lowest byte first: 524288 (0x00080000) is written as 00 00 08 00.
                bytes[offset + i] = (byte)(value >> (8 * i));
            }
        }

        private static int Read(byte[] bytes, int offset)
        {
            // The top byte shifted by 24 lands in the sign bit, so a negative size written by
            // Write reads back unchanged.
            return bytes[offset] | bytes[offset + 1] << 8 | bytes[offset + 2] << 16 | bytes[offset + 3] << 24;
        }
    }
}
