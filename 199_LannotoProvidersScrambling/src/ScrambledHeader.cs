/*
 * Header of a scrambled stream. An inner header holds the RSA-encrypted symmetric key, the IV, the
 * recipient public key, the data flags and reserved space. It is wrapped in a hashed record with
 * the default SHA-256, so a 32-byte digest follows. The inner part is 18 + 512 + 16 + 520 + 2 +
 * 948 = 2016 bytes, making 2048 on disk. The public properties read through to the inner header.
 */
using System;
using System.Security.Cryptography;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.Utils.IO;
using Lannoto.Providers.CoreStuff;

namespace Lannoto.Providers.Scrambling
{
    public sealed class ScrambledHeader : FixedSizeHashedRecord
    {
        /// <summary>
        /// Equals the SHA-256 digest length, so FixedSizeHashedRecord can use it for the default
        /// factory.
        /// </summary>
        public const int ScrambledHeaderHashSize = 32;
        private sealed class InnerHeader : FixedSizeHeader
        {
            /// <summary>
            /// A newly built header advertises deflated data.
            /// </summary>
            public ushort DataFlags = DataFlags_CompressedDeflate;
            public byte[] EncryptedKey;
            public byte[] IV;
            public RSAPublicKey4096Record PublicKey;

            /// <summary>
            /// The format version stays at its default of 0.
            /// </summary>
            public InnerHeader() : base(HeaderSize, ScrambledHeaderType)
            {
            }

            public InnerHeader(byte[] encryptedKey, byte[] iv, RSAPublicKey4096Record publicKey) : this()
            {
                EncryptedKey = encryptedKey;
                IV = iv;
                PublicKey = publicKey;
            }

            public override void Validate()
            {
                base.Validate();
                ValidateNonNullBuffer(EncryptedKey, EncryptedKeySize, nameof(EncryptedKey));
                ValidateNonNullBuffer(IV, IVSize, nameof(IV));
                if (PublicKey == null)
                    throw new FormatException($"{nameof(PublicKey)} is null");
            }

            public override void ReadFrom(ref MemoryReader reader)
            {
                base.ReadFrom(ref reader);
                // Only version 0 is accepted; any other throws before further fields are read.
                if (_formatVersion != FormatVersion0)
                    throw new FormatException($"Format version {_formatVersion} is not supported");
                EncryptedKey = reader.ReadMemory(EncryptedKeySize).ToArray();
                IV = reader.ReadMemory(IVSize).ToArray();
                // A fresh public record is created for each read.
                PublicKey = new RSAPublicKey4096Record();
                PublicKey.ReadFrom(ref reader);
                // Flags are big-endian. The reserved bytes are skipped unread on input and written
                // as zeros on output.
                DataFlags = reader.ReadUInt16BE();
                reader.Advance(ReservedSize);
            }

            public override void WriteTo(ref MemoryWriter writer)
            {
                base.WriteTo(ref writer);
                writer.Write(EncryptedKey);
                writer.Write(IV);
                PublicKey.WriteTo(ref writer);
                writer.WriteUInt16BE(DataFlags);
                writer.Fill(ReservedSize, 0);
            }
        }

        /// <summary>
        /// Uses FixedSizeHashedRecord's single-argument constructor, so the hash is SHA-256.
        /// </summary>
        public ScrambledHeader(byte[] encryptedKey, byte[] iv, RSAPublicKey4096Record publicKey) :
            base(new InnerHeader(encryptedKey, iv, publicKey))
        {
        }

        public ScrambledHeader() : base(new InnerHeader())
        {
        }

        /// <summary>
        /// The cast holds because both constructors pass an InnerHeader.
        /// </summary>
        private InnerHeader Header => (InnerHeader) InnerRecord;

        public byte[] EncryptedKey => Header.EncryptedKey;
        public byte[] IV => Header.IV;
        public RSAPublicKey4096Record PublicKey => Header.PublicKey;
        public ushort DataFlags => Header.DataFlags;

        public const int HeaderSize = FixedSizeHeader.FixedSizeHeaderSize +
                                      EncryptedKeySize + IVSize + RSAPublicKey4096Record.PublicKeyRecordSize +
                                      DataFlagsSize + ReservedSize;

        /// <summary>
        /// Matches the ciphertext length of a 4096-bit RSA key.
        /// </summary>
        public const int EncryptedKeySize = Defines.RSAKeySizeBytes;
        /// <summary>
        /// One AES block.
        /// </summary>
        public const int IVSize = 16;

        public static readonly ReadOnlyMemory<byte> ScrambledHeaderType = new ReadOnlyMemory<byte>(new byte[] { 0x53, 0x63, 0x72, 0x6d });

        public const int DataFlagsSize = sizeof(ushort);
        public const int ReservedSize = 948;

        public const ushort DataFlags_CompressedDeflate = 0x0001;
    }
}
