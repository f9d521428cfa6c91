/*
 * Carries a BlockTransferRestore as one frame. The file id, file offset and plaintext length are
 * always sent; the checksums, IV, treated length and payload are sent only when the plaintext
 * length is above zero. Without a key the fields are compact headers; with a key they go into a
 * fixed 80-byte record encrypted as one unpadded header. PullBlock uses the decoded plaintext
 * length to decide whether the optional fields and payload follow, so a zero or negative length
 * yields a block with only the id, offset and length set.
 */
using System;
using System.Security.Cryptography;
using Lannoto.Common.Encryption;
using Lannoto.Store.Contracts;

namespace Lannoto.Store.Buses
{
    public class BusBlockTransferRestore : Bus
    {
        private readonly SymmetricAlgorithm enc;
        public readonly int MaxPayloadLength;

        public BusBlockTransferRestore(string name, Bus innerBus, EncryptionKey key, int maxPayloadLength) : base(name, innerBus)
        {
            if (key != null)
            {
                enc = key.CreateAlgorithm();
                enc.Padding = PaddingMode.None;
            }
            MaxPayloadLength = maxPayloadLength;
        }

        public void PushBlock(BlockTransferRestore block)
        {
            try
            {
                // A null payload is sent as empty, so a block without data can still be pushed.
                var frame = new TxFrame(block.Payload ?? NoBytes, MaxPayloadLength);
                if (enc == null)
                {
                    // build the header from tail forward. seems strange, but that's how it has to be
                    if (block.PlaintextLength > 0)
                    {
                        // The optional fields are added first so that they are read last, because
                        // the reader must decode PlaintextLength before it knows whether they are
                        // present.
                        frame.AddHeader(block.PlaintextChecksum);
                        frame.AddHeader(block.TreatedChecksum);
                        frame.AddHeader(block.CompressedChecksum);
                        frame.AddHeader(block.EncryptionIV);
                        frame.AddHeader(Compact.GetBytes(block.TreatedLength));
                    }
                    // These three are added last and so are read first: FileOffset, then FileId,
                    // then PlaintextLength.
                    frame.AddHeader(Compact.GetBytes(block.PlaintextLength));
                    frame.AddHeader(Compact.GetBytes(block.FileId));
                    frame.AddHeader(Compact.GetBytes(block.FileOffset));
                }
                else
                {
                    // Record layout: 0–15 plaintext checksum, 16–31 treated checksum, 32–35 IV,
                    // 36–39 plaintext length, 40–43 treated length, 44–47 file id, 48–55 file
                    // offset, 56–71 compressed checksum; 72–79 stay zero. When the block has no
                    // data, the checksum, IV and treated-length slots also stay zero.
                    byte[] ivEncHeader = new byte[80];
                    // The always-present fields are written at fixed offsets whatever
                    // PlaintextLength is.
                    Buffer.BlockCopy(BitConverter.GetBytes(block.PlaintextLength), 0, ivEncHeader, 16 + 16 + 4, sizeof(int));
                    Buffer.BlockCopy(BitConverter.GetBytes(block.FileId), 0, ivEncHeader, 16 + 16 + 4 + 4 + 4, sizeof(int));
                    Buffer.BlockCopy(BitConverter.GetBytes(block.FileOffset), 0, ivEncHeader, 16 + 16 + 4 + 4 + 4 + 4, sizeof(long));
                    if (block.PlaintextLength > 0)
                    {
                        //encryption key is already the estimated desdendant, no need to do it again. Only the IV is random
                        Buffer.BlockCopy(block.PlaintextChecksum, 0, ivEncHeader, 0, 16);
                        Buffer.BlockCopy(block.TreatedChecksum, 0, ivEncHeader, 16, 16);
                        Buffer.BlockCopy(block.EncryptionIV, 0, ivEncHeader, 32, 4);
                        Buffer.BlockCopy(BitConverter.GetBytes(block.TreatedLength), 0, ivEncHeader, 40, sizeof(int));
                        Buffer.BlockCopy(block.CompressedChecksum, 0, ivEncHeader, 56, 16);
                    }
                    // The whole 80-byte record is encrypted in one final transform with a fresh
                    // encryptor.
                    using (var sigenc = enc.CreateEncryptor())
                        frame.AddHeader(sigenc.TransformFinalBlock(ivEncHeader, 0, ivEncHeader.Length));
                }
                Push(frame);
            }
            catch (Exception exc)
            {
                DisposeAndRethrow(exc);
            }
        }

        public BlockTransferRestore PullBlock()
        {
            try
            {
                RxFrame frame = Pull();
                var block = new BlockTransferRestore();
                if (enc == null)
                {
                    // unwrap headers in reverse order
                    block.FileOffset = Compact.ReadInt64(frame.Stream);
                    block.FileId = Compact.ReadInt32(frame.Stream);
                    block.PlaintextLength = Compact.ReadInt32(frame.Stream);
                    // Only a positive length means the optional headers were written.
                    if (block.PlaintextLength > 0)
                    {
                        block.TreatedLength = Compact.ReadInt32(frame.Stream);
                        frame.Stream.Read(block.EncryptionIV = new byte[4], 0, 4);
                        frame.Stream.Read(block.CompressedChecksum = new byte[16], 0, 16);
                        frame.Stream.Read(block.TreatedChecksum = new byte[16], 0, 16);
                        frame.Stream.Read(block.PlaintextChecksum = new byte[16], 0, 16);
                    }
                }
                else
                {
                    // Decrypts the 80-byte record. The offsets below mirror PushBlock's layout,
                    // and the always-present fields are decoded first.
                    byte[] ivEncHeader = new byte[80];
                    frame.Stream.Read(ivEncHeader, 0, ivEncHeader.Length);
                    using (var sigenc = enc.CreateDecryptor())
                        ivEncHeader = sigenc.TransformFinalBlock(ivEncHeader, 0, ivEncHeader.Length);
                    block.FileId = BitConverter.ToInt32(ivEncHeader, 16 + 16 + 4 + 4 + 4);
                    block.FileOffset = BitConverter.ToInt64(ivEncHeader, 16 + 16 + 4 + 4 + 4 + 4);
                    block.PlaintextLength = BitConverter.ToInt32(ivEncHeader, 16 + 16 + 4);
                    if (block.PlaintextLength > 0)
                    {
                        block.PlaintextChecksum = new byte[16];
                        Buffer.BlockCopy(ivEncHeader, 0, block.PlaintextChecksum, 0, 16);
                        block.TreatedChecksum = new byte[16];
                        Buffer.BlockCopy(ivEncHeader, 16, block.TreatedChecksum, 0, 16);
                        block.EncryptionIV = new byte[4];
                        Buffer.BlockCopy(ivEncHeader, 32, block.EncryptionIV, 0, 4);
                        block.TreatedLength = BitConverter.ToInt32(ivEncHeader, 40);
                        block.CompressedChecksum = new byte[16];
                        Buffer.BlockCopy(ivEncHeader, 56, block.CompressedChecksum, 0, 16);
                    }
                }
                // The payload is read only for a positive length; otherwise Payload is not
                // assigned here.
                if (block.PlaintextLength > 0)
                {
                    // The bytes remaining after the headers form the payload.
                    block.Payload = new byte[frame.FrameData.Length - frame.Stream.Position];
                    frame.Stream.Read(block.Payload, 0, block.Payload.Length);
                }
                return block;
            }
            catch (Exception exc)
            {
                DisposeAndRethrow(exc);
                throw;  // to please compiler
            }
        }

        /// <summary>
        /// Releases the cipher before passing disposal down the chain.
        /// </summary>
        protected override void DisposeCore()
        {
            enc?.Clear();
            base.DisposeCore();
        }
    }
}
