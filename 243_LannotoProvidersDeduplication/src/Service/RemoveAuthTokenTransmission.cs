/*
 * Carries a job id and an authentication token as two length-prefixed strings, JobId first.
 * Receive reads them back in the same order. The checksum is built from the UTF-8 bytes of both.
 */
using System.IO;
using System.Text;
using Lannoto.Base.Streams;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;

namespace Lannoto.Providers.Deduplication.Service
{
    public class RemoveAuthTokenTransmission : ITransmission
    {
        public string JobId { get; set; }

        public string AuthToken { get; set; }

        public void Send(BinaryWriter writer)
        {
            writer.Write(JobId);
            writer.Write(AuthToken);
        }

        public void Receive(BinaryReader reader)
        {
            JobId = reader.ReadString();
            AuthToken = reader.ReadString();
        }

        public ushort GetCheckSum()
        {
            // The strings are laid end to end. JobId "j1" with AuthToken "abc" fills five bytes:
            // j,1 at offsets 0–1 and a,b,c at offsets 2–4.
            var combinedBytes = new byte[JobId.Length + AuthToken.Length];
            UTF8Encoding.UTF8.GetBytes(JobId, 0, JobId.Length, combinedBytes, 0);
            UTF8Encoding.UTF8.GetBytes(AuthToken, 0, AuthToken.Length, combinedBytes, JobId.Length);
            return MessageTransmission.GetHash(combinedBytes);
        }
    }
}
