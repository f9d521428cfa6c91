/*
 * Carries a single RdfId, written by BinaryWriter as a four-byte little-endian Int32.
 */
using System.IO;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;

namespace Lannoto.Providers.Deduplication.Service
{
    public class ClearRealmDataTransmission : ITransmission
    {
        public int RdfId { get; set; }

        public void Send(BinaryWriter writer)
        {
            writer.Write(RdfId);
        }

        public void Receive(BinaryReader reader)
        {
            RdfId = reader.ReadInt32();
        }

        public ushort GetCheckSum()
        {
            // Passes no byte array to GetHash, only RdfId as the numeric argument.
            return MessageTransmission.GetHash(null, RdfId);
        }
    }
}
