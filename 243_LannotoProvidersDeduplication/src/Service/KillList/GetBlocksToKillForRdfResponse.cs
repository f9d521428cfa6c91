/*
 * Response payload that returns one page of kill blocks, the index where the next page starts and
 * an error message. On the wire it is the Int64 index, then the string, an Int32 block count, and
 * for each block the checksum bytes, an Int32 file id and an Int64 offset. Receive reads these
 * back in the same order.
 */
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace Lannoto.Providers.Deduplication.Service.KillList
{
    public class GetBlocksToKillForRdfResponse : ITransmission
    {
        public string ErrorMessage = "";
        public long NextStartIndex;
        public IList<KillBlock> Blocks { get; set; } = new List<KillBlock>();
        public void Send(BinaryWriter writer)
        {
            writer.Write(this.NextStartIndex);
            writer.Write(this.ErrorMessage);
            int blockCount = this.Blocks.Count;

            writer.Write(blockCount);
            foreach (var block in Blocks)
            {
                // Raw bytes with no length prefix, so Receive's fixed 16-byte read only lines up
                // when every checksum is exactly 16 bytes long.
                writer.Write(block.PlaintextChecksum);
                writer.Write(block.RawDataFileId);
                writer.Write(block.RawDataFileOffset);
            }
        }

        public void Receive(BinaryReader reader)
        {
            this.NextStartIndex = reader.ReadInt64();
            this.ErrorMessage = reader.ReadString();
            int blockCount = reader.ReadInt32();

            for (int i = 0; i < blockCount; i++)
            {
                var plaintextChecksum = reader.ReadBytes(16);
                int rawDataFileId = reader.ReadInt32();
                long rawDataFileOffset = reader.ReadInt64();

                // Blocks are appended to the existing list rather than replacing it, so reading
                // into a reused instance adds to it.
                Blocks.Add(new KillBlock(rawDataFileId, rawDataFileOffset, plaintextChecksum));
            }
        }

        public UInt16 GetCheckSum()
        {
            // All block checksums are joined into one byte array that seeds the hash, and then
            // each file id is mixed in as a long.
            long blockChecksum = MessageTransmission.GetHashAsLong(this.Blocks.SelectMany(block => block.PlaintextChecksum).ToArray(),
                 this.Blocks.Select(block => (long)block.RawDataFileId).ToArray());

            // Offsets are hashed on their own from the 5381 seed, and the result goes in as one
            // more long.
            long blockOffsets = MessageTransmission.GetHashAsLong(null, this.Blocks.Select(block => block.RawDataFileOffset).ToArray());

            return MessageTransmission.GetHash(Encoding.UTF8.GetBytes(this.ErrorMessage), this.NextStartIndex, blockChecksum, blockOffsets);
        }
    }
}
