/*
 * Returns a BlockDedup lookup result in a fixed 37-byte layout. The fields are a state byte, 16
 * raw checksum bytes, an Int32 length, an Int32 file id, an Int64 offset and an Int32 sanity-check
 * value. Both directions accept only the two SanityCheckStatus values tested here and throw
 * InvalidOperationException for any other.
 */
using System;
using System.IO;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;

namespace Lannoto.Providers.Deduplication.Service
{
    public class LookupBlockReceiveTransmission : ITransmission
    {
        public BlockDedup BlockDedup { get; set; }

        public void Send(BinaryWriter writer)
        {
            // The check runs before any write, so an invalid value leaves nothing partly written
            // on the stream.
            var sanityCheckIsDefined = BlockDedup.SanityCheckCount ==
                                       BlockDedup.SanityCheckStatus.SanityCheckResultNotAvailable ||
                                       BlockDedup.SanityCheckCount == BlockDedup.SanityCheckStatus.BackupSanityCheckSucceeded;
            if (!sanityCheckIsDefined)
            {
                throw new InvalidOperationException("Invalid " + nameof(BlockDedup.SanityCheckCount) + ": " +
                                                    BlockDedup.SanityCheckCount);
            }

            writer.Write((byte) BlockDedup.State);
            // Written with no length prefix. Receive reads back exactly 16 bytes, so this array
            // must be 16 bytes long to keep the later fields aligned.
            writer.Write(BlockDedup.PlaintextChecksum);
            writer.Write(BlockDedup.PlaintextLength);
            writer.Write(BlockDedup.RawDataFileId);
            writer.Write(BlockDedup.RawDataFileOffset);
            writer.Write((int) BlockDedup.SanityCheckCount);
        }

        public void Receive(BinaryReader reader)
        {
            var blockDedup = new BlockDedup
            {
                State = (BlockDedup.Status) reader.ReadByte(),
                PlaintextChecksum = reader.ReadBytes(16),
                PlaintextLength = reader.ReadInt32(),
                RawDataFileId = reader.ReadInt32(),
                RawDataFileOffset = reader.ReadInt64(),
                SanityCheckCount = (BlockDedup.SanityCheckStatus) reader.ReadInt32()
            };

            // Assigned before validation, so after a throw the property still holds the rejected
            // block.
            BlockDedup = blockDedup;

            var sanityCheckIsDefined = BlockDedup.SanityCheckCount ==
                                  BlockDedup.SanityCheckStatus.SanityCheckResultNotAvailable ||
                                  BlockDedup.SanityCheckCount == BlockDedup.SanityCheckStatus.BackupSanityCheckSucceeded;
            if (!sanityCheckIsDefined)
            {
                throw new InvalidOperationException("Invalid " + nameof(BlockDedup.SanityCheckCount) + ": " +
                                                    BlockDedup.SanityCheckCount);
            }
        }

        public ushort GetCheckSum()
        {
            // State is left out of the checksum. Only the checksum bytes and the four numeric
            // fields are passed to GetHash.
            return MessageTransmission
                .GetHash(BlockDedup.PlaintextChecksum, BlockDedup.PlaintextLength,
                    BlockDedup.RawDataFileId, BlockDedup.RawDataFileOffset, (int) BlockDedup.SanityCheckCount);
        }
    }
}
