/*
 * Carries a plaintext checksum and length: 16 raw checksum bytes with no length prefix, then an
 * Int32, 20 bytes in all. Receive reads exactly 16 checksum bytes, so a different-sized array
 * would misalign the length.
 */
using System.IO;
using Lannoto.Base.Streams;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;

namespace Lannoto.Providers.Deduplication.Service
{
    public class LookupBlockSendTransmission : ITransmission
    {
        public byte[] PlaintextChecksum { get; set; }
        public int PlainTextLength { get; set; }

        public void Send(BinaryWriter writer)
        {
            writer.Write(PlaintextChecksum);
            writer.Write(PlainTextLength);
        }

        public void Receive(BinaryReader reader)
        {
            PlaintextChecksum = reader.ReadBytes(16);
            PlainTextLength = reader.ReadInt32();
        }

        public ushort GetCheckSum()
        {
            return MessageTransmission
                .GetHash(PlaintextChecksum, PlainTextLength);
        }
    }
}
