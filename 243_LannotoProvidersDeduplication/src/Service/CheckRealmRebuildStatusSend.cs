/*
 * Pairs a request identifier string with the CanPerformRebuild flag. They are written as a
 * length-prefixed string and then a one-byte boolean.
 */
using System.IO;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using System;
using System.Text;

namespace Lannoto.Providers.Deduplication.Service
{
    public class CheckRealmRebuildStatusSend : ITransmission
    {
        public string RequestCheckGuid { get; set; }

        public bool CanPerformRebuild { get; set; }

        public void Send(BinaryWriter writer)
        {
            writer.Write(RequestCheckGuid);
            writer.Write(CanPerformRebuild);
        }

        public void Receive(BinaryReader reader)
        {
            RequestCheckGuid = reader.ReadString();
            CanPerformRebuild = reader.ReadBoolean();
        }

        public ushort GetCheckSum()
        {
            // One extra byte after the identifier holds the flag as 1 for true or 0 for false. An
            // identifier "abc" with true hashes the bytes a,b,c,1.
            var bytes = new byte[RequestCheckGuid.Length + 1];
            UTF8Encoding.UTF8.GetBytes(RequestCheckGuid, 0, RequestCheckGuid.Length, bytes, 0);
            bytes[bytes.Length - 1] = Convert.ToByte(CanPerformRebuild);
            return MessageTransmission.GetHash(bytes);
        }
    }
}
