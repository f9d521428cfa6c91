using System;

namespace Lannoto.Providers.CoreStuff
{
    public ref partial struct MemoryWriter
    {
        /// <summary>
        /// The unwritten rest of the buffer, from the current position.
        /// </summary>
        private Span<byte> Slice => Buffer.Slice(_position);

        /// <summary>
        /// Writes count copies of value; throws if fewer bytes are left.
        /// </summary>
        public void Fill(int count, byte value)
        {
            Buffer.Slice(_position, count).Fill(value);
            _position += count;
        }
    }
}
