/*
 * Request payload for deleting and moving a batch of kill blocks, from a start index with a batch
 * size and sequence number. Send and Receive use the same three-Int64 order.
 */
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using System;
using System.IO;

namespace Lannoto.Providers.Deduplication.Service.KillList
{
    public class DeleteAndMoveKillBlocksTransmission : ITransmission
    {
        public long StartIndex;
        public long BatchSize;
        public long SequenceNo;

        public void Send(BinaryWriter writer)
        {
            writer.Write(this.StartIndex);
            writer.Write(this.BatchSize);
	        writer.Write(this.SequenceNo);
        }

        public void Receive(BinaryReader reader)
        {
            this.StartIndex = reader.ReadInt64();
            this.BatchSize = reader.ReadInt64();
	        this.SequenceNo = reader.ReadInt64();
        }

        public UInt16 GetCheckSum()
        {
            // A null byte array leaves the hash starting from its fixed 5381 seed.
            return MessageTransmission.GetHash(null, this.StartIndex, this.BatchSize, this.SequenceNo);
        }
    }
}
