using System;

namespace Lannoto.Providers.CoreStuff
{
    public ref partial struct MemoryReader
    {
        /// <summary>
        /// The unread rest of the buffer, from the current position.
        /// </summary>
        private ReadOnlySpan<byte> Slice => Buffer.Slice(_position);

        /// <summary>
        /// The next count bytes, without copying; throws if fewer are left.
        /// </summary>
        public ReadOnlySpan<byte> ReadMemory(int count)
        {
            var result = Buffer.Slice(_position, count);
            _position += count;
            return result;
        }

        public byte ReadUInt8()
        {
            var result = Buffer[_position];
            _position += 1;
            return result;
        }
    }
}
