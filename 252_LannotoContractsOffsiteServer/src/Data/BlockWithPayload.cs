/*
 * Holds a block's payload together with its plaintext, treated and compressed checksums, two
 * lengths and an encryption IV, as event data.
 */
using System;

namespace Lannoto.Contracts.OffsiteServer.Data
{
    public class BlockWithPayload : EventArgs
    {
        public byte[] PlaintextChecksum;
        public byte[] TreatedChecksum;
        public byte[] CompressedChecksum;
        public int PlaintextLength;
        public int TreatedLength;
        public byte[] EncryptionIV;
        public byte[] Payload;
    }
}
