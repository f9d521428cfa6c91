/*
 * Writes integers in little-endian order and copies byte ranges into a span, using the same layout
 * MemReader reads, so values written here read back unchanged. Static forms write at the start of
 * a given span and return the byte count. Instance forms write at Slice and add that count to
 * Position, so successive writes append. Writing past the end throws from the span indexer.
 */
using System;
using System.Runtime.CompilerServices;


namespace Lannoto.Store.Kernel {
#pragma warning disable CA1062 // Validate arguments of public methods (No Null Checks)

    public ref partial struct MemWriter {
        public readonly Span<byte> Buffer;
        private int _position;
        public int Position =>
            this._position;

        /// <summary>
        /// Writing starts at offset 0 of buffer.
        /// </summary>
        public MemWriter(in Span<byte> buffer) {
            this.Buffer = buffer;
            this._position = 0;
        }

        /// <summary>
        /// Sets every byte of buffer to val, zero by default, and leaves Position alone.
        /// </summary>
        public static void Fill(in Span<byte> buffer, byte val = 0) {
            buffer.Fill(val);
        }

        public static int Write(in Span<byte> buffer, in byte data) {
            buffer[0] = data;
            return 1;
        }
        public int Write(byte data) {
            var res = Write(this.Slice, data);
            this._position += res;
            return res;
        }

        /// <summary>
        /// Low byte first: 0x1234 becomes {0x34, 0x12}.
        /// </summary>
        public static int Write(in Span<byte> buffer, ushort data) {
            buffer[1] = (byte) (data >> 8);
            buffer[0] = (byte) (data     );
            return 2;
        }
        public int Write(ushort data) {
            var res = Write(this.Slice, data);
            this._position += res;
            return res;
        }

        /// <summary>
        /// Values above 0xFFFFFF are rejected before the buffer is touched, since their top byte
        /// would be dropped; e.g. 0x01020304 throws.
        /// </summary>
        public static int WriteUInt24(in Span<byte> buffer, uint data) {
            if (data > 0xFFFFFF) {
                throw new ArgumentOutOfRangeException($"Number cannot be larger than {0x00FFFFFFu}");
            }

            buffer[2] = (byte) (data >> 16);
            buffer[1] = (byte) (data >>  8);
            buffer[0] = (byte) (data      );
            return 3;
        }
        public int WriteUInt24(uint data) {
            var res = WriteUInt24(this.Slice, data);
            this._position += res;
            return res;
        }

        /// <summary>
        /// Only the low eight bits of each shift are kept, so -1 becomes {0xFF, 0xFF, 0xFF, 0xFF},
        /// the same bytes ReadInt32 reads back as -1.
        /// </summary>
        public static int Write(in Span<byte> buffer, int data) {
            buffer[3] = (byte) (data >> 24);
            buffer[2] = (byte) (data >> 16);
            buffer[1] = (byte) (data >>  8);
            buffer[0] = (byte) (data      );
            return 4;
        }
        public int Write(int data) {
            var res = Write(this.Slice, data);
            this._position += res;
            return res;
        }

        public static int Write(in Span<byte> buffer, uint data) {
            buffer[3] = (byte) (data >> 24);
            buffer[2] = (byte) (data >> 16);
            buffer[1] = (byte) (data >>  8);
            buffer[0] = (byte) (data      );
            return 4;
        }
        public int Write(uint data) {
            var res = Write(this.Slice, data);
            this._position += res;
            return res;
        }

        /// <summary>
        /// Eight bytes, lowest first, matching ReadUInt64.
        /// </summary>
        public static int Write(in Span<byte> buffer, ulong data) {
            buffer[7] = (byte) (data >> 56);
            buffer[6] = (byte) (data >> 48);
            buffer[5] = (byte) (data >> 40);
            buffer[4] = (byte) (data >> 32);
            buffer[3] = (byte) (data >> 24);
            buffer[2] = (byte) (data >> 16);
            buffer[1] = (byte) (data >>  8);
            buffer[0] = (byte) (data      );
            return 8;
        }
        public int Write(ulong data) {
            var res = Write(this.Slice, data);
            this._position += res;
            return res;
        }

        /// <summary>
        /// Copies all of data and returns its length; CopyTo throws if buffer is shorter than data.
        /// </summary>
        public static int Write(in Span<byte> buffer, in ReadOnlySpan<byte> data) {
            data.CopyTo(buffer);
            return data.Length;
        }
        /// <summary>
        /// Position moves by the full length copied.
        /// </summary>
        public int Write(ReadOnlySpan<byte> data) {
            var res = Write(this.Slice, data);
            this._position += res;
            return res;
        }
    }

#pragma warning restore CA1062 // Validate arguments of public methods
}
