/*
 * Payload-free message: Send writes nothing and Receive reads nothing. GetCheckSum returns the
 * fixed 65535 (ushort.MaxValue).
 */
using System.IO;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;

namespace Lannoto.Providers.Deduplication.Service
{
    public class UnloadHashDbTransmission : ITransmission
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
