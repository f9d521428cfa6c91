/*
 * Pairs a request identifier string with a RebuildState. On the wire they go as a length-prefixed
 * string followed by a single byte for the state.
 */
using System.IO;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using System;
using System.Text;

namespace Lannoto.Providers.Deduplication.Service
{
    public class CheckRealmRebuildStatusReceive : ITransmission
    {
        public string RequestCheckGuid { get; set; }

        public RebuildState RebuildState { get; set; }

        public void Send(BinaryWriter writer)
        {
            writer.Write(RequestCheckGuid);
            writer.Write((byte) RebuildState);
        }

        public void Receive(BinaryReader reader)
        {
            RequestCheckGuid = reader.ReadString();
            RebuildState = (RebuildState) reader.ReadByte();
        }

        public ushort GetCheckSum()
        {
            // The checksum widens the state to a four-byte int, while the wire carries only one
            // byte. A 36-character identifier therefore gives a 40-byte buffer, with the state
            // bytes starting at offset 36.
            var bytes = new byte[RequestCheckGuid.Length + 4];
            UTF8Encoding.UTF8.GetBytes(RequestCheckGuid, 0, RequestCheckGuid.Length, bytes, 0);
            var rebuildStateBytes = BitConverter.GetBytes((int) RebuildState);
            Buffer.BlockCopy(rebuildStateBytes, 0, bytes, RequestCheckGuid.Length, rebuildStateBytes.Length);
            return MessageTransmission.GetHash(bytes);
        }
    }
}
