/*
 * Ping message with an empty payload: neither Send nor Receive touches the stream. GetCheckSum
 * returns the fixed value 65535 (ushort.MaxValue).
 */
using System.IO;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;

namespace Lannoto.Providers.Deduplication.Service
{
    public class PingTransmission : ITransmission
    {
        public void Send(BinaryWriter writer)
        {
        }

        public void Receive(BinaryReader reader)
        {
        }

        public ushort GetCheckSum()
        {
            return ushort.MaxValue;
        }
    }
}
