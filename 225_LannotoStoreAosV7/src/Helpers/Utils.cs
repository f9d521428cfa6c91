/*
 * Serializes block records to and from a binary layout: an offset long, stored complemented for
 * blank blocks, followed either by a type byte (plus length for zero blocks) or by a 16-byte
 * checksum. The public ReadFromSecondary expects the caller to have already read that long; it
 * decodes the blank flag and hands the real offset to the internal overload.
 */
using Lannoto.Common.Core;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Error;
using Lannoto.Common.ThinDB;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Services.Contracts;
using System.IO;
using System.Net.Sockets;

namespace Lannoto.Store.AosV7.Helpers
{   
    public class Utils
    {
        public static void WriteBlockToAosFormat(BlockInfo block, BinaryWriter writer)
        {
            if (block.IsBlank)
            {
                // Complementing sets the sign bit for any non-negative offset, which marks the
                // entry as blank; for example, 4096 is stored as -4097.
                writer.Write(~block.OffsetInSource);
                if (block.IsZero)
                {
                    writer.Write((byte)0);
                    writer.Write(block.PlaintextLength);
                }
                else
                {
                    writer.Write((byte)0xFF);
                }
            }
            else
            {
                writer.Write(block.OffsetInSource);
                writer.Write(block.SharedBlock.PlaintextChecksum);
            }
        }

        internal static void ReadFromSecondary(BlockFileInfo block, BinaryReader reader, long sourceOffset, bool isBlockBlank)
        {
            block.OffsetInSource = sourceOffset;
            if (isBlockBlank)
            {
                var type = reader.ReadByte();
                // Any type byte other than 0 yields a null payload, and no length follows it.
                block.Payload = (type == 0) ? BlockInfo.ZeroBlockPayload : null;
                block.SharedBlock.PlaintextChecksum = null;

                if (type == 0)
                {
                    block.PlaintextLength = reader.ReadInt32();
                }
            }
            else
            {
                // Reads 16 raw bytes, matching the checksum array that WriteBlockToAosFormat
                // writes without a length prefix.
                block.SharedBlock.PlaintextChecksum = new byte[16];
                reader.Read(block.SharedBlock.PlaintextChecksum, 0, 16);
            }
        }

        public static void ReadFromSecondary(BlockFileInfo block, BinaryReader reader, long sourceOffset)
        {
            bool isBlank;
            var src = BlankOffsetInsource(sourceOffset, out isBlank);
            ReadFromSecondary(block, reader, src, isBlank);
        }

        internal static long BlankOffsetInsource(long sourceOffset, out bool isBlank)
        {
            // Tests the sign bit; complementing again restores the stored offset.
            isBlank = (sourceOffset & long.MinValue) != 0;
            return isBlank ? ~sourceOffset : sourceOffset;
        }

    }
}
