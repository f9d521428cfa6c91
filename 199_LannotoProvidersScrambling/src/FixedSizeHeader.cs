/*
 * Defines the common part of a header: a 12-byte magic, a 4-byte header type and a 2-byte format
 * version, 18 bytes in all. Subclasses add their own fields and pass their full record size up.
 */
using System;
using Lannoto.Common.Utils.IO;
using Lannoto.Providers.CoreStuff;

namespace Lannoto.Providers.Scrambling
{
    public abstract partial class FixedSizeHeader : FixedSizeRecord
    {
        public const int MagicSize = 12;

        public static readonly ReadOnlyMemory<byte> Magic = new ReadOnlyMemory<byte>(new byte[] { 0x41, 0x6c, 0x74, 0x61, 0x72, 0x6f, 0xf0, 0x43, 0x2d, 0x4f, 0x2d, 0x4d });
        public const int HeaderTypeSize = 4;
        public readonly ReadOnlyMemory<byte> HeaderType;
        
        public ushort FormatVersion => _formatVersion;

        public const ushort FormatVersion0 = 0;

        public const int FixedSizeHeaderSize = MagicSize + HeaderTypeSize + 2;
        /// <summary>
        /// Protected so a subclass can check the version after reading; other code sees it only
        /// through FormatVersion.
        /// </summary>
        protected ushort _formatVersion;

        protected FixedSizeHeader(int recordSize, ReadOnlyMemory<byte> headerType) : 
            base(recordSize)
        {
            // A wrong-length type fails here with ArgumentException, before any read or write.
            if (headerType.Length != HeaderTypeSize)
                throw new ArgumentException($"Header type must be {HeaderTypeSize} bytes");
            HeaderType = headerType;
        }

        public override void Validate()
        {
            base.Validate();
            ValidateMemory(HeaderType, HeaderTypeSize, nameof(HeaderType));
        }
    }
}
