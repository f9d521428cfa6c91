/*
 * Extension methods that switch a VolumeBitmap between raw and QuickLZ-compressed bits, compute
 * and verify a CRC32 over the raw bits, and write or read the bitmap as a binary record. Hashing
 * needs uncompressed raw bits, so the hash is computed before Compress and checked after
 * Decompress. StoreTo and ReadFrom share one layout, so changing either side breaks the other.
 */
namespace Lannoto.Providers.Snapshot.Operations
{
    using System;
    using System.IO;
    using Lannoto.Base.Utilities.Hashes;
    using Lannoto.Common.Compression.QuickLz;
    using Lannoto.Common.Utils.IO;
    using Lannoto.Contracts.Data.VSS;
    using Lannoto.Contracts.Helpers;

    public static class VolumeBitmapOperations
    {
        public static void Compress(this VolumeBitmap bitmap, VolumeBitmap.CompressionAlgorithm algorithm = VolumeBitmap.CompressionAlgorithm.QuickLZ)
        {
            // Returns before any validation when the bitmap is already in the requested form, so
            // compressing twice does nothing even if Bits is null.
            if (bitmap.CompressionAlgo == algorithm)
            {
                return;
            }

            if (bitmap.Bits == null || !bitmap.IsValid)
            {
                throw new ArgumentException("Bitmap is null or invalid", "bitmap");
            }

            // Only the None-to-QuickLZ direction compresses here, and the algorithm is updated
            // together with the bits so later calls see the new state.
            if (bitmap.CompressionAlgo == VolumeBitmap.CompressionAlgorithm.None
                && algorithm == VolumeBitmap.CompressionAlgorithm.QuickLZ)
            {
                bitmap.Bits = QuickLz.Compress(bitmap.Bits, 1);
                bitmap.CompressionAlgo = VolumeBitmap.CompressionAlgorithm.QuickLZ;
                return;
            }

            // Asking for None on a QuickLZ bitmap delegates to Decompress; any other pair of
            // algorithms reaches the throw below.
            if (algorithm == VolumeBitmap.CompressionAlgorithm.None)
            {
                Decompress(bitmap);
                return;
            }

            throw new InvalidOperationException(string.Format("Cannot compress from {0} to {1}", bitmap.CompressionAlgo, algorithm));
        }

        /// <summary>
        /// Unlike Compress, this is not idempotent: calling it on a bitmap already marked None
        /// throws, so callers must know the bitmap is compressed.
        /// </summary>
        public static void Decompress(this VolumeBitmap bitmap)
        {
            if (bitmap.Bits == null || !bitmap.IsValid)
            {
                throw new ArgumentException("Bitmap is null or invalid", "bitmap");
            }

            if (bitmap.CompressionAlgo == VolumeBitmap.CompressionAlgorithm.QuickLZ)
            {
                bitmap.Bits = QuickLz.Decompress(bitmap.Bits);
                bitmap.CompressionAlgo = VolumeBitmap.CompressionAlgorithm.None;
                return;
            }

            throw new InvalidOperationException(string.Format("Cannot decompress from {0}", bitmap.CompressionAlgo));
        }

        public static ulong ComputeHash(this VolumeBitmap bitmap, bool storeInBitmap = true)
        {
            if (bitmap.Bits == null || !bitmap.IsValid)
            {
                throw new ArgumentException("Bitmap is null or invalid", "bitmap");
            }

            // The hash is defined over uncompressed raw bits only, which is why CbtProvider hashes
            // before compressing and checks after decompressing.
            if (bitmap.CompressionAlgo != VolumeBitmap.CompressionAlgorithm.None)
            {
                throw new ArgumentException(string.Format("Bitmap is compressed ({0})", bitmap.CompressionAlgo));
            }

            if (bitmap.Format != VolumeBitmap.BitmapFormat.Raw)
            {
                throw new ArgumentException(string.Format("Bitmap is not in raw (system) format ({0})", bitmap.Format));
            }

            // CRC32 over the first SizeInBytes bytes of Bits, seeded with UInt32.MaxValue; stored
            // and checked hashes agree only if both use this seed.
            uint hash = CRC32Builder.ComputeChecksum(bitmap.Bits, 0, bitmap.SizeInBytes, UInt32.MaxValue);
            if (storeInBitmap)
            {
                bitmap.BitmapHash = hash;
            }
            return hash;
        }

        public static bool CheckHash(this VolumeBitmap bitmap)
        {
            return bitmap.ComputeHash(false) == bitmap.BitmapHash;
        }

        private static void WriteInt(Stream outStream, int value)
        {
            var buf = BitConverter.GetBytes(value);
            outStream.Write(buf, 0, buf.Length);
        }

        private static T ReadEnum<T>(Stream inStream) where T : struct
        {
            // ReadByte returns -1 at end of stream, and the IsDefined check then rejects it unless
            // the enum defines -1.
            int value = inStream.ReadByte();
            if (Enum.IsDefined(typeof(T), value))
            {
                return (T)Enum.ToObject(typeof(T), value);
            }
            throw new InvalidOperationException(string.Format("Value {0} is not defined in enum {1}", value, typeof(T).FullName));
        }

        private static int ReadInt(Stream inStream)
        {
            var buf = new byte[4];
            inStream.ReadFull(buf, 0);
            return BitConverter.ToInt32(buf, 0);
        }

        /// <summary>
        /// Writes the bitmap in the layout ReadFrom reads: version 0, algorithm, format, bytes per
        /// bit, size, bit count (-1 when Bits is null), then the bits.
        /// </summary>
        public static void StoreTo(this VolumeBitmap bitmap, Stream outStream)
        {
            outStream.WriteByte(0);
            outStream.WriteByte((byte)bitmap.CompressionAlgo);
            outStream.WriteByte((byte)bitmap.Format);
            // The checked cast throws OverflowException when BytesPerBit exceeds int.MaxValue,
            // instead of writing a truncated value.
            WriteInt(outStream, checked((int)bitmap.BytesPerBit));
            WriteInt(outStream, bitmap.SizeInBytes);
            // Writing -1 for null Bits lets ReadFrom restore null; otherwise the 15-byte header is
            // followed by exactly this many data bytes.
            WriteInt(outStream, bitmap.Bits?.Length ?? -1);
            if (bitmap.Bits != null)
            {
                outStream.Write(bitmap.Bits, 0, bitmap.Bits.Length);
            }
        }

        public static void ReadFrom(this VolumeBitmap bitmap, Stream inStream)
        {
            int version = inStream.ReadByte();
            if (version != 0)
            {
                throw new InvalidOperationException(string.Format("Cannot read bitmap version {0}", version));
            }
            bitmap.CompressionAlgo = ReadEnum<VolumeBitmap.CompressionAlgorithm>(inStream);
            bitmap.Format = ReadEnum<VolumeBitmap.BitmapFormat>(inStream);
            bitmap.BytesPerBit = checked((ulong)ReadInt(inStream));
            bitmap.SizeInBytes = ReadInt(inStream);
            int size = ReadInt(inStream);
            // A count of zero gives an empty array, and any negative count gives null, mirroring
            // the -1 that StoreTo writes for null Bits.
            if (size >= 0)
            {
                var buf = new byte[size];
                inStream.ReadFull(buf, 0);
                bitmap.Bits = buf;
            }
            else
            {
                bitmap.Bits = null;
            }
        }
    }
}
