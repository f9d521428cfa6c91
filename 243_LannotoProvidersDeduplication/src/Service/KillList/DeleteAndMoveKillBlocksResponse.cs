/*
 * Carries the result of a delete-and-move kill-block request over the binary message stream. Send
 * and Receive handle the same four fields in the same order: next start index, error message,
 * moved block count and calculated sequence number. GetCheckSum hashes those fields so
 * MessageTransmission can check the payload after reading it.
 */
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using System;
using System.IO;
using System.Text;

namespace Lannoto.Providers.Deduplication.Service.KillList
{
    public class DeleteAndMoveKillBlocksResponse : ITransmission
    {
        public string ErrorMessage = "";
        public long NextStartIndex;
        public long MovedBlocks;
        public long CalculatedSequenceNumber;

        public void Send(BinaryWriter writer)
        {
            writer.Write(this.NextStartIndex);
            writer.Write(this.ErrorMessage);
            writer.Write(this.MovedBlocks);
            writer.Write(this.CalculatedSequenceNumber);
        }

        public void Receive(BinaryReader reader)
        {
            this.NextStartIndex = reader.ReadInt64();
            this.ErrorMessage = reader.ReadString();
            this.MovedBlocks = reader.ReadInt64();
            this.CalculatedSequenceNumber = reader.ReadInt64();
        }

        public UInt16 GetCheckSum()
        {
            // The error text enters the hash as UTF-8 bytes that seed it, and the three longs are
            // mixed in after that.
            return MessageTransmission.GetHash(Encoding.UTF8.GetBytes(this.ErrorMessage), this.NextStartIndex, this.MovedBlocks, this.CalculatedSequenceNumber);
        }
    }
}
