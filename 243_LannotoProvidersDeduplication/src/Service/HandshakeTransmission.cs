/*
 * Moves three handshake strings and a realm Guid over a binary stream and checksums them. Send
 * writes each string length-prefixed, then the Guid's 16 raw bytes, and Receive reads them back in
 * that same order. Both cache the Guid bytes that GetCheckSum hashes, so the realm counts toward
 * the checksum only after one of them has run.
 */
using System;
using System.IO;
using Lannoto.Base.Streams;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;

namespace Lannoto.Providers.Deduplication.Service
{
    public class HandshakeTransmission : ITransmission
    {
        public string DedupServiceId { get; set; }

        public string JobId { get; set; }

        public string AuthenticationToken { get; set; }

        public Guid RealmId { get; set; }

        /// <summary>
        /// Set only by Send or Receive, so a RealmId changed later is not checksummed until the
        /// next Send.
        /// </summary>
        private byte[] RealmIdBytes { get; set; }

        public void Send(BinaryWriter binaryWriter)
        {
            // Writing a null string would throw, so null is sent as empty; receivers get empty
            // text, never null.
            binaryWriter.Write(!string.IsNullOrEmpty(DedupServiceId) ? DedupServiceId : string.Empty);
            binaryWriter.Write(!string.IsNullOrEmpty(JobId) ? JobId : string.Empty);
            binaryWriter.Write(!string.IsNullOrEmpty(AuthenticationToken) ? AuthenticationToken : string.Empty);
            RealmIdBytes = RealmId.ToByteArray();
            // Written raw with no length prefix, so Receive relies on the fixed 16-byte size.
            binaryWriter.Write(RealmIdBytes, 0, 16);
        }

        public void Receive(BinaryReader binaryReader)
        {
            DedupServiceId = binaryReader.ReadString();
            JobId = binaryReader.ReadString();
            AuthenticationToken = binaryReader.ReadString();
            RealmIdBytes = new byte[16];
            int numBytesRead = binaryReader.ReadFull(RealmIdBytes, 0, 16);
            // A short read means the stream ended before the whole Guid arrived.
            if (numBytesRead < 16)
            {
                throw new EndOfStreamException();
            }

            RealmId = new Guid(RealmIdBytes);
        }

        public ushort GetCheckSum()
        {
            var dedupServiceId = DedupServiceId ?? string.Empty;
            var jobId = JobId ?? string.Empty;
            var authenticationToken = AuthenticationToken ?? string.Empty;
            // The strings go back to back, then the Guid bytes; for example "ab", "c", "" and
            // cached Guid bytes give 2+1+0+16 = 19 bytes, with the Guid at offset 3.
            var bytes = new byte[dedupServiceId.Length + jobId.Length + authenticationToken.Length +
                                 ((RealmIdBytes == null) ? 0 : RealmIdBytes.Length)];
            System.Text.UTF8Encoding.UTF8.GetBytes(dedupServiceId, 0, dedupServiceId.Length, bytes, 0);
            System.Text.UTF8Encoding.UTF8.GetBytes(jobId, 0, jobId.Length, bytes, dedupServiceId.Length);
            System.Text.UTF8Encoding.UTF8.GetBytes(authenticationToken, 0, authenticationToken.Length,
                bytes, dedupServiceId.Length + jobId.Length);
            if (RealmIdBytes != null)
            {
                var offSetValue = dedupServiceId.Length + jobId.Length + authenticationToken.Length;
                Buffer.BlockCopy(RealmIdBytes, 0, bytes,
                    offSetValue, RealmIdBytes.Length);
            }

            return MessageTransmission.GetHash(bytes);
        }
    }
}
