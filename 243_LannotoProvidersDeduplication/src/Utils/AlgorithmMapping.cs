using System;
using CommonCompression = Lannoto.Common.Compression.CompressionAlgorithm;
using CommonEncryption = Lannoto.Common.Encryption.EncryptionAlgorithm;
using DedupCompression = Lannoto.Contracts.Data.DataTransfer.Dedup.CompressionAlgorithm;
using DedupEncryption = Lannoto.Contracts.Data.DataTransfer.Dedup.EncryptionAlgorithm;
using CommonKey = Lannoto.Common.Encryption.EncryptionKey;
using DedupKey = Lannoto.Contracts.Data.DataTransfer.Dedup.Operations.EncryptionKey;

namespace Lannoto.Providers.Deduplication.Utils
{
    /// <summary>
    /// The configuration names its compression and encryption with the Lannoto.Common types, while
    /// realms, selectors and ChannelExpress use the dedup types of Lannoto.Contracts. The values
    /// of the two differ, so they are mapped by name; an algorithm the other side has no name for
    /// cannot be used there.
    /// </summary>
    public static class AlgorithmMapping
    {
        public static DedupCompression ToDedup(this CommonCompression compression)
        {
            switch (compression)
            {
                case CommonCompression.None: return DedupCompression.None;
                case CommonCompression.QuickLZLevel1: return DedupCompression.QuickLZ;
                // GZip is the SharpZipLib compressor.
                case CommonCompression.GZip: return DedupCompression.SharpZipLib;
                default: throw new NotSupportedException($"Compression {compression} is not supported by dedup realms");
            }
        }

        public static CommonCompression ToCommon(this DedupCompression compression)
        {
            switch (compression)
            {
                case DedupCompression.None: return CommonCompression.None;
                case DedupCompression.QuickLZ: return CommonCompression.QuickLZLevel1;
                case DedupCompression.SharpZipLib: return CommonCompression.GZip;
                default: throw new NotSupportedException($"Compression {compression} has no counterpart in Lannoto.Common.Compression");
            }
        }

        public static DedupEncryption ToDedup(this CommonEncryption encryption)
        {
            switch (encryption)
            {
                case CommonEncryption.None: return DedupEncryption.None;
                case CommonEncryption.Aes256: return DedupEncryption.Aes256;
                default: throw new NotSupportedException($"Encryption {encryption} is not supported by dedup realms");
            }
        }

        public static CommonEncryption ToCommon(this DedupEncryption encryption)
        {
            switch (encryption)
            {
                case DedupEncryption.None: return CommonEncryption.None;
                case DedupEncryption.Aes256: return CommonEncryption.Aes256;
                default: throw new NotSupportedException($"Encryption {encryption} has no counterpart in Lannoto.Common.Encryption");
            }
        }
   
        /// <summary>
        /// The same key material and IV under the Lannoto.Common key type; null stays null.
        /// </summary>
        public static CommonKey ToCommon(this DedupKey key)
        {
            return key == null ? null : CommonKey.Create(key.AlgorithmId.ToCommon(), key.Key, key.IV);
        }

        /// <summary>
        /// The same key material and IV under the dedup key type of Lannoto.Contracts; null stays
        /// null.
        /// </summary>
        public static DedupKey ToDedup(this CommonKey key)
        {
            return key == null ? null : DedupKey.Create(key.AlgorithmId.ToDedup(), key.Key, key.IV);
        }
    }
}
