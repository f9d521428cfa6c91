/*
 * Writes raw bytes and 16-bit values into a caller-supplied span from offset zero, moving Position
 * forward by each write's length, with Slice as the target.
 */
using System;

namespace Lannoto.Providers.CoreStuff
{
    public ref partial struct MemoryWriter
    {
        public readonly Span<byte> Buffer;
        private int _position;

        public int Position => _position;

        public MemoryWriter(in Span<byte> buffer)
        {
            Buffer = buffer;
            _position = 0;
        }

        public void Write(in ReadOnlySpan<byte> data)
        {
            data.CopyTo(Slice);
            _position += data.Length;
        }

        public void WriteUInt16BE(ushort data)
        {
            // 0x1234 is stored as 12 34 here and as 34 12 by WriteUInt16LE.
            Slice[1] = (byte)data;
            Slice[0] = (byte)(data >> 8);
            _position += 2;
        }

        public void WriteUInt16LE(ushort data)
        {
            Slice[1] = (byte)(data >> 8);
            Slice[0] = (byte)data;
            _position += 2;
        }
    }
}
