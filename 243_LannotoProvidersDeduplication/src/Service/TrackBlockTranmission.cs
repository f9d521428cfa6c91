/*
 * Payload that carries one block to be tracked, plus a rebuild-mode flag. Send rejects any block
 * whose sanity status is neither Sane nor Insane. It then writes the flag, the checksum bytes,
 * length, file id, offset and the status as an Int32. Receive reads the same order, builds a new
 * BlockDedup and applies the same status check. GetCheckSum seeds the hash with the checksum bytes
 * and mixes in the numeric fields.
 */
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using System;
using System.IO;

namespace Lannoto.Providers.Deduplication.Service
{
    public class TrackBlockTranmission : ITransmission
    {
        public Boolean RebuildMode { get; set; }

        public BlockDedup BlockDedup { get; set; }

        public void Send(BinaryWriter writer)
        {
            if (this.BlockDedup.SanityCheckCount != BlockDedup.SanityCheckStatus.Insane && this.BlockDedup.SanityCheckCount != BlockDedup.SanityCheckStatus.Sane)
            {
                throw new InvalidOperationException($"Invalid {nameof(this.BlockDedup.SanityCheckCount)}: {this.BlockDedup.SanityCheckCount}");
            }

            writer.Write(this.RebuildMode);
            // Raw bytes with no length prefix. Receive reads exactly 16, so a checksum of any
            // other length shifts every later field.
            writer.Write(this.BlockDedup.PlaintextChecksum);
            writer.Write(this.BlockDedup.PlaintextLength);
            writer.Write(this.BlockDedup.RawDataFileId);
            writer.Write(this.BlockDedup.RawDataFileOffset);
            writer.Write((Int32)this.BlockDedup.SanityCheckCount);
        }

        public void Receive(BinaryReader reader)
        {
            this.RebuildMode = reader.ReadBoolean();
            Byte[] plaintextChecksum = reader.ReadBytes(16);
            Int32 plaintextLength = reader.ReadInt32();
            Int32 rawDataFileId = reader.ReadInt32();
            Int64 rawDataFileOffset = reader.ReadInt64();
            Int32 sanityCheckCount = reader.ReadInt32();

            this.BlockDedup = new BlockDedup
            {
                PlaintextChecksum = plaintextChecksum,
                PlaintextLength = plaintextLength,
                RawDataFileId = rawDataFileId,
                RawDataFileOffset = rawDataFileOffset,
                SanityCheckCount = (BlockDedup.SanityCheckStatus)sanityCheckCount
            };

            // The Int32 from the stream is cast into the enum without range checks, so this check
            // is what rejects any value other than the two allowed ones.
            if (this.BlockDedup.SanityCheckCount != BlockDedup.SanityCheckStatus.Insane && this.BlockDedup.SanityCheckCount != BlockDedup.SanityCheckStatus.Sane)
            {
                throw new InvalidOperationException($"Invalid {nameof(this.BlockDedup.SanityCheckCount)}: {this.BlockDedup.SanityCheckCount}");
            }
        }

        public UInt16 GetCheckSum()
        {
            // The Int32 fields widen to long in the params array; RebuildMode is not among the
            // hashed values.
            return MessageTransmission.GetHash(this.BlockDedup.PlaintextChecksum, this.BlockDedup.PlaintextLength, this.BlockDedup.RawDataFileId, this.BlockDedup.RawDataFileOffset, (Int32)this.BlockDedup.SanityCheckCount);
        }
    }
}
