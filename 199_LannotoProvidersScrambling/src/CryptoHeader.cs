/*
 * Reads a fixed-length header straight from a stream and passes the bytes to Parse. The constants
 * describe its fields: a 12-byte magic, a 12-byte file type, a format version, a 32-byte encrypted
 * key and a 32-byte IV.
 */
using System;
using System.IO;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.Utils.IO;

namespace Lannoto.Providers.Scrambling
{
    public abstract partial class CryptoHeader
    {
        public int HeaderSize { get; }

        public const int MagicSize = 12;
        public static readonly ReadOnlyMemory<byte> Magic = new ReadOnlyMemory<byte>(new byte[] { 0x41, 0x6c, 0x74, 0x61, 0x72, 0x6f, 0x1f, 0x43, 0x2d, 0x4f, 0x2d, 0x4d });
        public const int FileTypeSize = 12;
        public ReadOnlyMemory<byte> FileType { get; }

        public ushort FormatVersion;
        public const ushort FormatVersion0 = 0;
        public const int EncryptedKeySize = 32;
        public byte[] EncryptedKey;
        public const int IVSize = 32;
        public byte[] IV;
        

        public CryptoHeader(Stream stream)
        {
            // Read header directly from the stream because the content is unencrypted (which it's not for an encrypted
            // stream)
            byte[] header = new byte[HeaderSize];
            // A read shorter than HeaderSize, including an empty stream, throws
            // EndOfStreamException, so Parse only sees a complete buffer.
            if (stream.ReadFull(header) != HeaderSize)
                throw new EndOfStreamException();

            Parse(header);
        }
    }
}
