/*
 * Empty-payload message: Send and Receive move no bytes. The checksum is the constant
 * ushort.MaxValue, which is 65535.
 */
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using System.IO;

namespace Lannoto.Providers.Deduplication.Service
{
    public class PongTransmission : ITransmission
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
