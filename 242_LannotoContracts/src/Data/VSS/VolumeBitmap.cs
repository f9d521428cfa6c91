/*
 * Describes a volume's block bitmap: each bit stands for BytesPerBit bytes of the volume, with a
 * compression setting, a format, a hash and an expected byte size. The constructor stores the
 * fields and then derives SizeInBytes from the array when it can. IsValid checks Bits against that
 * size, and LogTo writes every field except the raw bits. Bits has no DataMember attribute, so it
 * is not part of the data contract.
 */
using System.Runtime.Serialization;
using System.Text;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Contracts.Data.VSS
{
    [DataContract]
    public class VolumeBitmap : ILoggable
    {
        [DataContract]
        public enum CompressionAlgorithm
        {
            [EnumMember]
            None,
            [EnumMember]
            QuickLZ,
            [EnumMember]
            Gzip
        }
            
        [DataContract]
        public enum BitmapFormat
        {
            [EnumMember]
            System,
            // The raw (system) format's name in the snapshot provider (276).
            Raw = System,
            [EnumMember]
            HyperV
        }
            
        /// <summary>
        /// Not serialized, so a deserialized instance has null Bits, which IsValid accepts.
        /// </summary>
        public byte[] Bits;
        [DataMember]public ulong BytesPerBit;
        [DataMember]public ulong BitmapHash;
        [DataMember]public CompressionAlgorithm CompressionAlgo;
        [DataMember]public BitmapFormat Format;
        [DataMember] public int SizeInBytes = -1;
        
        public VolumeBitmap(BitmapFormat format, byte[] bits, ulong bytesPerBit, CompressionAlgorithm compressionAlgo = CompressionAlgorithm.None, ulong bitmapHash = 0, int sizeInBytes = -1)
        {
            Bits = bits;
            BytesPerBit = bytesPerBit;
            Format = format;
            CompressionAlgo = compressionAlgo;
            BitmapHash = bitmapHash;
            SizeInBytes = sizeInBytes;
            // Runs after Format and CompressionAlgo are set because it reads both.
            TrySetSizeInBytes();
        }

        /// <summary>
        /// The copy refers to the same Bits array. SizeInBytes is passed, so a compressed copy
        /// keeps the original's size.
        /// </summary>
        public VolumeBitmap(VolumeBitmap otherBitmap)
            : this(otherBitmap.Format,otherBitmap.Bits,otherBitmap.BytesPerBit,otherBitmap.CompressionAlgo, otherBitmap.BitmapHash, otherBitmap.SizeInBytes) { }

        public bool IsValid
        {
            get
            {
                // Only uncompressed data with bits present is checked. For example, an
                // uncompressed HyperV bitmap of 4096 bytes left at the default size of -1 is
                // invalid.
                return Bits == null ||
                       CompressionAlgo != CompressionAlgorithm.None ||
                       Bits.Length == SizeInBytes;
            }
        }

        public bool TrySetSizeInBytes()
        {
            // Only uncompressed System bitmaps take their size from the array, replacing any size
            // passed in. Other bitmaps keep the given value and get false.
            if (CompressionAlgo == CompressionAlgorithm.None && Format == BitmapFormat.System)
            {
                SizeInBytes = Bits?.Length ?? -1;
                return true;
            }

            return false;
        }

        #region ILoggable methods

        public void LogTo(StringBuilder builder)
        {
            builder.AppendFormat("\tCompressionAlgo:    {0}\r\n", CompressionAlgo);
            builder.AppendFormat("\tFormat:             {0}\r\n", Format);
            builder.AppendFormat("\tBytesPerBit:        {0}\r\n", BytesPerBit);
            builder.AppendFormat("\tSizeInBytes:        {0}\r\n", SizeInBytes);
            // The array length is logged next to SizeInBytes so a mismatch shows up, with -1
            // meaning null.
            builder.AppendFormat("\tBitsArraySize:      {0}\r\n", Bits?.Length ?? -1);
            builder.AppendFormat("\tBitmapHash:         {0}\r\n", BitmapHash);
        }

        #endregion
    }
}
