/*
 * Carries one error message for a save-database reply, sent and read as a single length-prefixed
 * string.
 */
using System.IO;
using System.Text;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;

namespace Lannoto.Providers.Deduplication.Service
{
    public class SaveDbResponse : ITransmission
    {
        public string ErrorMessage = "";

        public void Send(BinaryWriter writer)
        {
            writer.Write(ErrorMessage);
        }

        public void Receive(BinaryReader reader)
        {
            ErrorMessage = reader.ReadString();
        }

        public ushort GetCheckSum()
        {
            // Only the UTF-8 text is hashed, not the length prefix.
            var bytes = UTF8Encoding.UTF8.GetBytes(ErrorMessage);
            return MessageTransmission.GetHash(bytes);
        }
    }
}
