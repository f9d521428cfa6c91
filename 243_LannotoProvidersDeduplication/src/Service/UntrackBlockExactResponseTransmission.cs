/*
 * Carries the error message of an untrack-block-exact reply; Send and Receive move it as one
 * length-prefixed string and GetCheckSum hashes its UTF-8 bytes.
 */
using System.IO;
using System.Text;
using Lannoto.Base.Streams;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;

namespace Lannoto.Providers.Deduplication.Service
{
    public class UntrackBlockExactResponseTransmission : ITransmission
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
            // Only the text bytes are hashed, so the checksum does not depend on the length prefix
            // Send writes.
            var bytes = new byte[UTF8Encoding.UTF8.GetByteCount(ErrorMessage)];
            UTF8Encoding.UTF8.GetBytes(ErrorMessage, 0, ErrorMessage.Length, bytes, 0);
            return MessageTransmission.GetHash(bytes);
        }
    }
}
