/*
 * Empty payload for a save request. Nothing is written or read, and the checksum is the fixed
 * 65535, so both ends agree.
 */
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using System.IO;

namespace Lannoto.Providers.Deduplication.Service
{
    public class SaveDbTransmission : ITransmission
    {
        public void Send(BinaryWriter writer)
        {
        }

        public void Receive(BinaryReader reader)
        {
        }

        public ushort GetCheckSum()
        {
            return 65535;
        }
    }
}
