/*
 * Carries restore blocks across a bus, each tagged with a file ID and offset. A block with
 * PlaintextLength above zero also carries checksums, IV, treated length and a payload. Otherwise
 * only the ID, offset and length are sent, and no payload is read back. With a key all header
 * fields go in one 80-byte record encrypted without padding; without one they are separate
 * headers. Errors dispose the bus and rethrow the first recorded failure.
 */
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Data;
using System;
using System.Security.Cryptography;

namespace Lannoto.Providers.Buses
{
    public class BusBlockTransferRestore : Bus
    {
        private readonly SymmetricAlgorithm enc;

        public BusBlockTransferRestore(string name, Bus innerBus, EncryptionKey key, ILogProvider logger = null)
            : base(name, innerBus, logger)
        {
            if (key != null)
            {
                this.enc = key.CreateAlgorithm();
                this.enc.Padding = PaddingMode.None;
            }
        }
        public void PushBlock(BlockTransferRestore block)
        {
            try
            {
                // A missing payload is sent as an empty body.
                TxFrame txFrame = new TxFrame(block.Payload ?? Bus.noBytes);

                if(enc == null)
                {
                    // Checksum fields are sent only for blocks with data. PullBlock reads them
                    // under the same condition, after offset, ID and length, which are added last
                    // here and so are read first.
                    if (block.PlaintextLength > 0)
                    {
                        txFrame.AddHeader(block.PlaintextChecksum);
                        txFrame.AddHeader(block.TreatedChecksum);
                        txFrame.AddHeader(block.CompressedChecksum);
                        txFrame.AddHeader(block.EncryptionIV);
                        txFrame.AddHeader(Compact.GetCompactBytes(block.TreatedLength));
                    }
                    // These three go on every block, including those of zero length.
                    txFrame.AddHeader(Compact.GetCompactBytes(block.PlaintextLength));
                    txFrame.AddHeader(Compact.GetCompactBytes(block.FileId));
                    txFrame.AddHeader(Compact.GetCompactBytes(block.FileOffset));
                }
                else
                {

                    // Layout in five 16-byte blocks: plaintext checksum 0–15, treated checksum
                    // 16–31, IV 32–35, plaintext length 36–39, treated length 40–43, file ID
                    // 44–47, file offset 48–55, compressed checksum 56–71, and bytes 72–79 zero.
                    // For a block with PlaintextLength 0, only bytes 36–55 carry data and the rest
                    // stays zero.
                    var headerBytes = new byte[80];
                    Buffer.BlockCopy(BitConverter.GetBytes(block.PlaintextLength), 0, headerBytes, 36, 4);
                    Buffer.BlockCopy(BitConverter.GetBytes(block.FileId), 0, headerBytes, 44, 4);
                    Buffer.BlockCopy(BitConverter.GetBytes(block.FileOffset), 0, headerBytes, 48, 8);

                    if (block.PlaintextLength > 0)
                    {
                        //for 16 block size aligned encoding
                        Buffer.BlockCopy(block.PlaintextChecksum, 0, headerBytes, 0, 16);

                        //for 16 block size aligned encoding
                        Buffer.BlockCopy(block.TreatedChecksum, 0, headerBytes, 16, 16);

                        //for 16 block size aligned encoding
                        Buffer.BlockCopy(block.EncryptionIV, 0, headerBytes, 32, 4);
                        Buffer.BlockCopy(BitConverter.GetBytes(block.TreatedLength), 0, headerBytes, 40, 4);
                        Buffer.BlockCopy(block.CompressedChecksum, 0, headerBytes, 56, 16);
                    }

                    using (var ict = enc.CreateEncryptor())
                    {
                        txFrame.AddHeader(ict.TransformFinalBlock(headerBytes, 0, headerBytes.Length));
                    }
                }
                Push(txFrame);
            }
            catch (Exception ex)
            {
                this.Dispose(ex);
                throw this.ExposedException;
            }
        }

        public BlockTransferRestore PullBlock()
        {
            try
            {
                // Once this bus is disposed, the caller gets null rather than an exception.
                if (IsDisposed) return null;
                var rx = Pull();
                BlockTransferRestore block = new BlockTransferRestore();

                if(enc == null)
                {
                    block.FileOffset = Compact.ReadInt64(rx.Stream);
                    block.FileId = Compact.ReadInt32(rx.Stream);
                    block.PlaintextLength = Compact.ReadInt32(rx.Stream);

                    // Must test the same condition as PushBlock, or the reader would take payload
                    // bytes as checksums.
                    if (block.PlaintextLength > 0)
                    {
                        block.TreatedLength = Compact.ReadInt32(rx.Stream);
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
                }
                else
                {
                    var headerBytes = new byte[80];
                    // The encrypted header is the first 80 bytes of the frame.
                    rx.Stream.Read(headerBytes, 0, headerBytes.Length);
                    byte[] headerBytesDecrypted;

                    using (var ict = enc.CreateDecryptor())
                    {
                        headerBytesDecrypted = ict.TransformFinalBlock(headerBytes, 0, headerBytes.Length);
                    }

                    block.FileId = BitConverter.ToInt32(headerBytesDecrypted, 44);
                    block.FileOffset = BitConverter.ToInt64(headerBytesDecrypted, 48);
                    // The length is decoded before deciding whether the remaining fields hold
                    // data.
                    block.PlaintextLength = BitConverter.ToInt32(headerBytesDecrypted, 36);

                    if (block.PlaintextLength > 0)
                    {
                        block.PlaintextChecksum = new byte[16];
                        Buffer.BlockCopy(headerBytesDecrypted, 0, block.PlaintextChecksum, 0, 16);

                        block.TreatedChecksum = new byte[16];
                        Buffer.BlockCopy(headerBytesDecrypted, 16, block.TreatedChecksum, 0, 16);

                        block.EncryptionIV = new byte[4];
                        Buffer.BlockCopy(headerBytesDecrypted, 32, block.EncryptionIV, 0, 4);

                        block.TreatedLength = BitConverter.ToInt32(headerBytesDecrypted, 40);

                        block.CompressedChecksum = new byte[16];
                        Buffer.BlockCopy(headerBytesDecrypted, 56, block.CompressedChecksum, 0, 16);
                    }
                }

                // Only data blocks have their trailing bytes read as payload; otherwise Payload
                // keeps the value the new object was created with.
                if (block.PlaintextLength > 0)
                {
                    block.Payload = new byte[rx.FrameData.Length - rx.Stream.Position];
                    rx.Stream.Read(block.Payload, 0, block.Payload.Length);
                }

                return block;
            }
            catch (Exception ex)
            {
                this.Dispose(ex);
                throw this.ExposedException;
            }
        }

        /// <summary>
        /// Releases the algorithm's resources while holding the lock the base disposal uses.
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
