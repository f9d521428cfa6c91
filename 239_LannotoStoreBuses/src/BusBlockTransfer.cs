/*
 * Carries data blocks over the inner bus by packing each block's checksums, IV and lengths into
 * headers in front of the payload, then rebuilding the block on the receiving side. PushBlock and
 * PullBlock must agree on the layout. With no key, each field is its own header. With a key, all
 * of them are packed into one 64-byte record that is encrypted as a whole. Any failure in either
 * method goes to DisposeAndRethrow, so one bad block ends the bus.
 */
using System;
using System.Security.Cryptography;
using Lannoto.Common.Encryption;
using Lannoto.Store.Contracts;

namespace Lannoto.Store.Buses
{
    public class BusBlockTransfer : Bus
    {
        /// <summary>
        /// Null when no key was given; this field alone decides between the plain and the encrypted
        /// header layout in both directions.
        /// </summary>
        private readonly SymmetricAlgorithm enc;
        public readonly int MaxPayloadLength;

        public BusBlockTransfer(string name, Bus innerBus, EncryptionKey key, int maxPayloadLength)
            : base(name, innerBus)
        {
            if (key != null)
            {
                enc = key.CreateAlgorithm();
                // Padding is off, so every buffer handed to the transforms must be a whole number
                // of cipher blocks; the fixed 64-byte header meets this for 8- and 16-byte block
                // sizes.
                enc.Padding = PaddingMode.None;
            }
            MaxPayloadLength = maxPayloadLength;
        }

        public void PushBlock(BlockWithPayload block)
        {
            try
            {
                // Stops an attached debugger on a block that has no compressed checksum; the
                // encrypted branch below copies 16 bytes from it.
                if (block.CompressedChecksum == null && System.Diagnostics.Debugger.IsAttached)
                    System.Diagnostics.Debugger.Break();
                var frame = new TxFrame(block.Payload, MaxPayloadLength);
                if (enc == null)
                {
                    frame.AddHeader(block.PlaintextChecksum);
                    frame.AddHeader(block.TreatedChecksum);
                    frame.AddHeader(block.CompressedChecksum);
                    frame.AddHeader(block.EncryptionIV);
                    frame.AddHeader(Compact.GetBytes(block.PlaintextLength));
                    frame.AddHeader(Compact.GetBytes(block.TreatedLength));
                }
                else
                {
                    //encryption key is already the estimated desdendant, no need to do it again. Only the IV is random
                    var ivEncHeader = new byte[64];
                    // Fixed layout: plaintext checksum at 0, treated checksum at 16, 4 IV bytes at
                    // 32, plaintext length at 36, treated length at 40, compressed checksum at 44.
                    // That fills 60 bytes, and the last 4 stay zero. PullBlock reads the same
                    // offsets.
                    Buffer.BlockCopy(block.PlaintextChecksum, 0, ivEncHeader, 0, 16);
                    Buffer.BlockCopy(block.TreatedChecksum, 0, ivEncHeader, 16, 16);
                    Buffer.BlockCopy(block.EncryptionIV, 0, ivEncHeader, 16 + 16, 4);
                    Buffer.BlockCopy(BitConverter.GetBytes(block.PlaintextLength), 0, ivEncHeader, 16 + 16 + 4, sizeof(int));
                    Buffer.BlockCopy(BitConverter.GetBytes(block.TreatedLength), 0, ivEncHeader, 16 + 16 + 4 + sizeof(int), sizeof(int));
                    Buffer.BlockCopy(block.CompressedChecksum, 0, ivEncHeader, 16 + 16 + 4 + sizeof(int) + sizeof(int), 16);

                    // A fresh encryptor is created for each block and disposed straight after; its
                    // 64-byte output becomes the frame's single header.
                    using (var sigenc = enc.CreateEncryptor())
                        frame.AddHeader(sigenc.TransformFinalBlock(ivEncHeader, 0, ivEncHeader.Length));
                }
                this.Push(frame);
            }
            catch (Exception exc)
            {
                this.DisposeAndRethrow(exc);
            }
        }

        /// <summary>
        /// Both ends must be set up alike, keyed or not, because the header layout read here
        /// follows this instance's key setting, not anything in the frame.
        /// </summary>
        public BlockWithPayload PullBlock()
        {
            try
            {
                var frame = Pull();
                var block = new BlockWithPayload();
                if (enc == null)
                {
                    // reverse order of adding headers
                    block.TreatedLength = Compact.ReadInt32(frame.Stream);
                    block.PlaintextLength = Compact.ReadInt32(frame.Stream);
                    frame.Stream.Read(block.EncryptionIV = new byte[4], 0, 4);
                    frame.Stream.Read(block.CompressedChecksum = new byte[16], 0, 16);
                    frame.Stream.Read(block.TreatedChecksum = new byte[16], 0, 16);
                    frame.Stream.Read(block.PlaintextChecksum = new byte[16], 0, 16);
                }
                else
                {
                    var ivEncHeader = new byte[64];
                    // Reads exactly the 64 bytes the sender encrypted, then splits the decrypted
                    // buffer at the offsets used in PushBlock.
                    frame.Stream.Read(ivEncHeader, 0, ivEncHeader.Length);
                    using (var sigenc = enc.CreateDecryptor())
                        ivEncHeader = sigenc.TransformFinalBlock(ivEncHeader, 0, ivEncHeader.Length);
                    block.PlaintextChecksum = new byte[16];
                    Buffer.BlockCopy(ivEncHeader, 0, block.PlaintextChecksum, 0, 16);
                    block.TreatedChecksum = new byte[16];
                    Buffer.BlockCopy(ivEncHeader, 16, block.TreatedChecksum, 0, 16);
                    block.EncryptionIV = new byte[4];
                    Buffer.BlockCopy(ivEncHeader, 32, block.EncryptionIV, 0, 4);
                    block.PlaintextLength = BitConverter.ToInt32(ivEncHeader, 36);
                    block.TreatedLength = BitConverter.ToInt32(ivEncHeader, 40);
                    block.CompressedChecksum = new byte[16];
                    Buffer.BlockCopy(ivEncHeader, 44, block.CompressedChecksum, 0, 16);
                }
                // Everything after the headers is payload: FrameData of 1,064 bytes with the
                // stream at 64 after the encrypted header gives a 1,000-byte payload.
                block.Payload = new byte[frame.FrameData.Length - frame.Stream.Position];
                frame.Stream.Read(block.Payload, 0, block.Payload.Length);
                return block;
            }
            catch (Exception exc)
            {
                DisposeAndRethrow(exc);
                throw;  // to please compiler
            }
        }

        protected override void DisposeCore()
        {
            // Clears the algorithm's key material before the base disposal; enc is null when no
            // key was given.
            enc?.Clear();
            base.DisposeCore();
        }
    }
}
