/*
 * Reads little-endian unsigned and signed integers and raw byte ranges from a read-only span. Each
 * width has a static form that reads from the start of a given span and reports the bytes used. It
 * also has an instance form that reads from Slice and advances Position by that size, so
 * successive calls walk the buffer in order. Reading past the end throws from the span indexer.
 */
using System;
using System.Runtime.CompilerServices;


namespace Lannoto.Store.Kernel {
#pragma warning disable CA1062 // Validate arguments of public methods (No Null Checks)

    public ref partial struct MemReader {
        public readonly ReadOnlySpan<byte> Buffer;
        private int _position;
        public int Position =>
            this._position;

        /// <summary>
        /// Reading starts at offset 0 of buffer.
        /// </summary>
        public MemReader(in ReadOnlySpan<byte> buffer) {
            this.Buffer = buffer;
            this._position = 0;
        }

        public static byte ReadUInt8(in ReadOnlySpan<byte> buffer, out int size) {
            size = 1;
            return buffer[0];
        }
        public byte ReadUInt8() {
            var res = ReadUInt8(this.Slice, out var size);
            this._position += size;
            return res;
        }

        /// <summary>
        /// Low byte first: bytes {0x34, 0x12} give 0x1234.
        /// </summary>
        public static ushort ReadUInt16(in ReadOnlySpan<byte> buffer, out int size) {
            size = 2;
            return (ushort) (
                (buffer[1] << 8) +
                 buffer[0]
            );
        }
        public ushort ReadUInt16() {
            var res = ReadUInt16(this.Slice, out var size);
            this._position += size;
            return res;
        }

        /// <summary>
        /// Three bytes give values from 0 to 0xFFFFFF; e.g. {0x01, 0x02, 0x03} gives 0x030201.
        /// </summary>
        public static uint ReadUInt24(in ReadOnlySpan<byte> buffer, out int size) {
            size = 3;
            return (uint)(
                (buffer[2] << 16) +
                (buffer[1] <<  8) +
                 buffer[0]
            );
        }
        public uint ReadUInt24() {
            var res = ReadUInt24(this.Slice, out var size);
            this._position += size;
            return res;
        }

        /// <summary>
        /// Each byte is widened to uint before shifting, so the top byte lands in bits 24 to 31
        /// without passing through a signed int.
        /// </summary>
        public static uint ReadUInt32(in ReadOnlySpan<byte> buffer, out int size) {
            size = 4;
            return
                ((uint) buffer[3] << 24) +
                ((uint) buffer[2] << 16) +
                ((uint) buffer[1] <<  8) +
                 (uint) buffer[0];
        }
        public uint ReadUInt32() {
            var res = ReadUInt32(this.Slice, out var size);
            this._position += size;
            return res;
        }

        /// <summary>
        /// Widening to ulong is needed because shifts on a 32-bit value use only the low five bits
        /// of the count, so a shift of 56 would act as 24.
        /// </summary>
        public static ulong ReadUInt64(in ReadOnlySpan<byte> buffer, out int size) {
            size = 8;
            return
                ((ulong) buffer[7] << 56) +
                ((ulong) buffer[6] << 48) +
                ((ulong) buffer[5] << 40) +
                ((ulong) buffer[4] << 32) +
                ((ulong) buffer[3] << 24) +
                ((ulong) buffer[2] << 16) +
                ((ulong) buffer[1] <<  8) +
                 (ulong) buffer[0];
        }
        public ulong ReadUInt64() {
            var res = ReadUInt64(this.Slice, out var size);
            this._position += size;
            return res;
        }

        /// <summary>
        /// Computed in int, so the top byte sets the sign: {0xFF, 0xFF, 0xFF, 0xFF} gives -1.
        /// </summary>
        public static int ReadInt32(in ReadOnlySpan<byte> buffer, out int size) {
            size = 4;
            return (
                (buffer[3] << 24) +
                (buffer[2] << 16) +
                (buffer[1] <<  8) +
                 buffer[0]
            );
        }
        public int ReadInt32() {
            var res = ReadInt32(this.Slice, out var size);
            this._position += size;
            return res;
        }

        /// <summary>
        /// Returns a view over the first size bytes without copying, so it stays tied to the
        /// underlying buffer.
        /// </summary>
        public static ReadOnlySpan<byte> ReadMemory(in ReadOnlySpan<byte> buffer, int size) {
            return buffer.Slice(0, size);
        }
        /// <summary>
        /// Advances Position by length, so the next read starts right after the returned range.
        /// </summary>
        public ReadOnlySpan<byte> ReadMemory(int length) {
            var res = ReadMemory(this.Slice, length);
            this._position += length;
            return res;
        }
    }

#pragma warning restore CA1062 // Validate arguments of public methods
}
