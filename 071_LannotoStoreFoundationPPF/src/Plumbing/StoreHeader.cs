using System;
using System.Buffers.Binary;
using Lannoto.Store.Foundation.PPF.Exceptions;

namespace Lannoto.Store.Foundation.PPF.Plumbing
{
    /// <summary>
    /// The first 4096 bytes of a PPF: a signature, the format version, the PPF id and the frame
    /// size. A copy of the same bytes is kept in the PPF's header file.
    /// </summary>
    internal sealed class StoreHeader
    {
        private const uint Signature = 0x46505041; // "APPF" read as little endian
        private const int FormatVersion = 1;

        public readonly int Id;
        public readonly int FrameSize;

        public StoreHeader(int id, int frameSize)
        {
            Id = id;
            FrameSize = frameSize;
        }

        public void WriteTo(byte[] buffer)
        {
            Array.Clear(buffer, 0, 16);
            BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(0), Signature);
            BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(4), FormatVersion);
            BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(8), Id);
            BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(12), FrameSize);
        }

        /// <summary>
        /// Reads a header written by WriteTo; with validate, a wrong signature, version or frame
        /// size is reported as header corruption.
        /// </summary>
        public static StoreHeader ReadFrom(byte[] buffer, bool validate)
        {
            var header = new StoreHeader(
                BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(8)),
                BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(12)));
            if (validate)
            {
                var signature = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(0));
                var version = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(4));
                if (signature != Signature || version != FormatVersion || header.FrameSize < 4096 || (header.FrameSize & (header.FrameSize - 1)) != 0)
                {
                    throw new PPFFormatException(PPFFormatErrorReason.PPFHeaderCorruption,
                        $"Invalid PPF header: signature {signature:X8}, version {version}, frame size {header.FrameSize}");
                }
            }

            return header;
        }

        public override string ToString() => $"PPF {Id}, frame size {FrameSize}";
    }
}
