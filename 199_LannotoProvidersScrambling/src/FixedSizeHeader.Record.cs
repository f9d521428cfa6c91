using System;
using Lannoto.Providers.CoreStuff;

namespace Lannoto.Providers.Scrambling
{
    public abstract partial class FixedSizeHeader
    {
        /// <summary>
        /// Reads the common prefix: the magic, the header type and the format version. A wrong
        /// magic or type throws FormatException before any later field is read.
        /// </summary>
        public override void ReadFrom(ref MemoryReader reader)
        {
            if (!reader.ReadMemory(MagicSize).SequenceEqual(Magic.Span))
                throw new FormatException("Header magic mismatch");
            if (!reader.ReadMemory(HeaderTypeSize).SequenceEqual(HeaderType.Span))
                throw new FormatException("Header type mismatch");
            _formatVersion = reader.ReadUInt16BE();
        }

        public override void WriteTo(ref MemoryWriter writer)
        {
            writer.Write(Magic.Span);
            writer.Write(HeaderType.Span);
            writer.WriteUInt16BE(_formatVersion);
        }
    }
}
