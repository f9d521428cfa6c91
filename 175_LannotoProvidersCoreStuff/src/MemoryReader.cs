/*
 * Reads big- and little-endian integers and Guids from a byte span, taking each value's bytes from
 * Slice and then moving _position forward by that value's width. As a ref struct it can live only
 * on the stack.
 */
using System;
using System.Runtime.InteropServices;

namespace Lannoto.Providers.CoreStuff
{
    public ref partial struct MemoryReader
    {
        public readonly ReadOnlySpan<byte> Buffer;
        private int _position;

        public int Position => _position;

        public MemoryReader(in ReadOnlySpan<byte> buffer, int position = 0)
        {
            Buffer = buffer;
            _position = position;
        }

        public void Advance(int count)
        {
            _position += count;
        }

        public ushort ReadUInt16BE()
        {
            var data = Slice;

            // The bytes 0x12 0x34 give 0x1234 here and 0x3412 from ReadUInt16LE.
            var result = (ushort)(data[1] | (data[0] << 8));

            _position += 2;

            return result;
        }

        public ushort ReadUInt16LE()
        {
            var data = Slice;

            var result = (ushort)(data[1] << 8 | data[0]);

            _position += 2;

            return result;
        }

        public uint ReadUInt32BE()
        {
            var data = Slice;

            // The shifts are done in int, so a first byte of 0x80 or more makes a negative int;
            // the cast to uint keeps the original bits.
            var result = data[3] | (data[2] << 8) | (data[1] << 16) | (data[0] << 24);

            _position += 4;

            return (uint)result;
        }

        public ulong ReadUInt64BE()
        {
            var data = Slice;

            // Each byte is widened to ulong before shifting, because an int shift by 32 or more
            // would wrap.
            var result = data[7] | (ulong)data[6] << 8 | (ulong)data[5] << 16 | (ulong)data[4] << 24 |
                (ulong)data[3] << 32 | (ulong)data[2] << 40 | (ulong)data[1] << 48 |
                (ulong)data[0] << 56;

            _position += 8;

            return result;
        }

        public Guid ReadGuid() =>
            new Guid(ReadMemory(16).ToArray());

        public uint[] ReadUInt32BEArray(int arraySize)
        {
            var uids = new uint[arraySize];

            for (var i = 0; i < uids.Length; i++)
            {
                uids[i] = ReadUInt32BE();
            }
            return uids;
        }
    }
}
