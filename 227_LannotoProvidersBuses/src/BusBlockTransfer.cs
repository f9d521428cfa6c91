/*
 * Moves deduplicated data blocks over a bus as frames: PushBlock packs a block's checksums, IV and
 * lengths into headers ahead of the payload, and PullBlock rebuilds a BlockWithPayload from a
 * pulled frame. With an EncryptionKey, those fields are packed into one fixed 64-byte header and
 * encrypted; without one, each field travels as its own plain header. Both ends must be built with
 * the same key choice, since the two layouts differ. Any failure disposes the bus and rethrows its
 * ExposedException.
 */
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Data;
using System;
using System.Security.Cryptography;

namespace Lannoto.Providers.Buses
{
    public class BusBlockTransfer : Bus
    {
        /// <summary>
        /// Cipher used for the header only; null means no key was supplied and headers go
        /// unencrypted. The payload is never passed through it here.
        /// </summary>
        private readonly SymmetricAlgorithm enc;

        public BusBlockTransfer(string name, Bus innerBus, EncryptionKey key, ILogProvider logger = null)
            : base(name, innerBus, logger)
        {
            if (key != null)
            {
                this.enc = key.CreateAlgorithm();
                // Padding is off so the 64-byte header encrypts to exactly 64 bytes, which
                // PullBlock reads back as a fixed block; this needs the cipher's block size to
                // divide 64, e.g. 16-byte blocks give four.
                this.enc.Padding = PaddingMode.None;
            }
        }
        public void PushBlock(BlockWithPayload block)
        {
            try
            {
                // Halts an attached debugger when the compressed checksum is missing; without a
                // debugger execution simply continues.
                if(block.CompressedChecksum == null && System.Diagnostics.Debugger.IsAttached)
                { 
                    System.Diagnostics.Debugger.Break();
                }
                
                TxFrame txFrame = new TxFrame(block.Payload);
                
                if(enc == null)
                { 
                    // Plain layout: one header per field, lengths last.
                    txFrame.AddHeader(block.PlaintextChecksum);
                    txFrame.AddHeader(block.TreatedChecksum);
                    txFrame.AddHeader(block.CompressedChecksum);
                    txFrame.AddHeader(block.EncryptionIV);
                    txFrame.AddHeader(Compact.GetCompactBytes(block.PlaintextLength));
                    txFrame.AddHeader(Compact.GetCompactBytes(block.TreatedLength));
                }
                else
                {
                    // Fixed encrypted layout: plaintext checksum 0-15, treated checksum 16-31, IV
                    // 32-35, plaintext length 36-39, treated length 40-43, compressed checksum
                    // 44-59, bytes 60-63 left zero. PullBlock slices the decrypted header at the
                    // same offsets, so both must change together.
                    var headerBytes = new byte[64];
                    
                    //for 16 block size aligned encoding
                    Buffer.BlockCopy(block.PlaintextChecksum, 0, headerBytes, 0, 16);

                    //for 16 block size aligned encoding
                    Buffer.BlockCopy(block.TreatedChecksum, 0, headerBytes, 16, 16);

                    //for 16 block size aligned encoding
                    Buffer.BlockCopy(block.EncryptionIV, 0, headerBytes, 32, 4);
                    
                    // Lengths are written with BitConverter in machine byte order and read back
                    // with BitConverter.ToInt32.
                    Buffer.BlockCopy(BitConverter.GetBytes(block.PlaintextLength), 0, headerBytes, 36, 4);
                    Buffer.BlockCopy(BitConverter.GetBytes(block.TreatedLength), 0, headerBytes, 40, 4);
                    Buffer.BlockCopy(block.CompressedChecksum, 0, headerBytes, 44, 16);

                    // A fresh encryptor per block, disposed afterwards; the 64 bytes form one
                    // final block with nothing added.
                    using (var ict = enc.CreateEncryptor())
                    {                        
                        txFrame.AddHeader(ict.TransformFinalBlock(headerBytes, 0, headerBytes.Length));
                    }
                }
                
                Push(txFrame);
            }
            catch (Exception ex)
            {
                // Any failure, including a null field in the copies above, disposes the whole bus,
                // not just this call.
                this.Dispose(ex);
                throw this.ExposedException;
            }
        }

        public BlockWithPayload PullBlock()
        {
            try
            {                
                var rx = Pull();
                BlockWithPayload block = new BlockWithPayload();

                if(enc == null)
                { 
                    // Plain headers are read in the reverse of the order PushBlock adds them:
                    // treated length first, plaintext checksum last.
                    block.TreatedLength = Compact.ReadInt32(rx.Stream);
                    block.PlaintextLength = Compact.ReadInt32(rx.Stream);
                    byte[] EncryptionIV = new byte[4];
                    rx.Stream.Read(EncryptionIV, 0, 4);
                    block.EncryptionIV = EncryptionIV;

                    byte[] CompressedChecksum = new byte[16];
                    rx.Stream.Read(CompressedChecksum, 0, 16);
                    block.CompressedChecksum = CompressedChecksum;
                
                    byte[] TreatedChecksum = new byte[16];
                    rx.Stream.Read(TreatedChecksum, 0, 16);
                    block.TreatedChecksum = TreatedChecksum;
                                    
                    byte[] PlainChecksum = new byte[16];
                    rx.Stream.Read(PlainChecksum, 0, 16);
                    block.PlaintextChecksum = PlainChecksum;
                }
                else
                {
                    var headerBytes = new byte[64];
                    // Exactly 64 bytes are read, matching the unpadded ciphertext PushBlock
                    // produced.
                    rx.Stream.Read(headerBytes, 0, headerBytes.Length);

                    byte[] headerBytesDecrypted;

                    using (var ict = enc.CreateDecryptor())
                    {
                        headerBytesDecrypted = ict.TransformFinalBlock(headerBytes, 0, headerBytes.Length);
                    }

                    block.PlaintextChecksum = new byte[16];
                    Buffer.BlockCopy(headerBytesDecrypted, 0, block.PlaintextChecksum, 0, 16);
                    
                    block.TreatedChecksum = new byte[16];
                    Buffer.BlockCopy(headerBytesDecrypted, 16, block.TreatedChecksum, 0, 16);
                    
                    block.EncryptionIV = new byte[4];
                    Buffer.BlockCopy(headerBytesDecrypted, 32, block.EncryptionIV, 0, 4);
                    
                    block.PlaintextLength = BitConverter.ToInt32(headerBytesDecrypted, 36);
                    block.TreatedLength = BitConverter.ToInt32(headerBytesDecrypted, 40);

                    block.CompressedChecksum = new byte[16];
                    Buffer.BlockCopy(headerBytesDecrypted, 44, block.CompressedChecksum, 0, 16);
                }
                
                // The payload is whatever remains after the headers: a 1064-byte frame with the
                // stream at 64 after the encrypted header yields a 1000-byte payload.
                block.Payload = new byte[rx.FrameData.Length - rx.Stream.Position];
                rx.Stream.Read(block.Payload, 0, block.Payload.Length);
                return block;
            }
            catch (Exception ex)
            {
                this.Dispose(ex);
                throw this.ExposedException;
            }
        }

        /// <summary>
        /// The cipher is cleared after the base disposal, under the same disposeLock, so another
        /// Dispose call cannot run alongside it.
        /// </summary>
        public override void Dispose(Exception ex)
        {
            lock (base.disposeLock)
            {
                base.Dispose(ex);
                if(enc != null) enc.Clear();
            }
        }
    }
}
