/*
 * Returns a handshake result as two one-byte booleans, Success then InsufficientMemory. Receive
 * reads them back in the same order.
 */
using System.IO;
using Lannoto.Base.Streams;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using System;

namespace Lannoto.Providers.Deduplication.Service
{
    public class HandshakeReceiveTransmission : ITransmission
    {
        public bool Success { get; set; }
        public bool InsufficientMemory { get; set; }

        public void Send(BinaryWriter writer)
        {
            writer.Write(Success);
            writer.Write(InsufficientMemory);
        }

        public void Receive(BinaryReader reader)
        {
            Success = reader.ReadBoolean();
            InsufficientMemory = reader.ReadBoolean();
        }

        public ushort GetCheckSum()
        {
            // Each flag becomes 1 or 0 in a two-byte array. Success true with InsufficientMemory
            // false hashes {1, 0}.
            var bytes = new byte[]
            {
                Convert.ToByte(Success),
                Convert.ToByte(InsufficientMemory)
            };
            return MessageTransmission.GetHash(bytes);
        }
    }
}
