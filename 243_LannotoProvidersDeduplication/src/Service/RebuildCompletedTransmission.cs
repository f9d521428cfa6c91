/*
 * Message with no body: nothing is written or read. The checksum is always ushort.MaxValue, which
 * is 65535.
 */
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using System.IO;

namespace Lannoto.Providers.Deduplication.Service
{
    public class RebuildCompletedTransmission : ITransmission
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
