/*
 * Sends and receives block-transfer backup events, each a source file ID and offset carried in a
 * frame with an empty body. Without a key the two values go as compact headers. With a key they
 * are packed into a single buffer sized from the algorithm's block size and encrypted without
 * padding. Failures dispose the bus and rethrow its first recorded failure.
 */
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Data;
using System;
using System.Security.Cryptography;

namespace Lannoto.Providers.Buses
{
    public class BusBlockTransferEvent : Bus
    {
        private readonly SymmetricAlgorithm enc;
        public BusBlockTransferEvent(string name, Bus innerBus, EncryptionKey encryptionKey, ILogProvider logger = null)
            : base(name, innerBus, logger)
        {
            if (encryptionKey != null)
            {
                enc = encryptionKey.CreateAlgorithm();
                enc.Padding = PaddingMode.None;
            }
        }

        public void PushEvent(BlockTransferBackupEventArgs args)
        {
            try
            {
                // The event carries no payload; everything travels in headers.
                TxFrame txFrame = new TxFrame(noBytes);

                if(enc == null)
                { 
                    // PullEvent reads these in reverse, the offset first and then the ID.
                    txFrame.AddHeader(Compact.GetCompactBytes(args.SourceFileId));
                    txFrame.AddHeader(Compact.GetCompactBytes(args.SourceFileOffset));
                }
                else
                {
                    using (var ict = enc.CreateEncryptor())
                    {                        
                        // BlockSize is measured in bits, so with a 128-bit block this buffer is
                        // 128 bytes, a whole number of 16-byte blocks as the unpadded transform
                        // needs. The offset fills bytes 0–7, the ID bytes 8–11, and the rest stays
                        // zero.
                        var txb = new byte[enc.BlockSize];
                        Buffer.BlockCopy(BitConverter.GetBytes(args.SourceFileOffset), 0, txb, 0, 8);
                        Buffer.BlockCopy(BitConverter.GetBytes(args.SourceFileId), 0, txb, 8, 4);
                        txFrame.AddHeader(ict.TransformFinalBlock(txb, 0, txb.Length));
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

        public BlockTransferBackupEventArgs PullEvent()
        {
            try
            {
                var rx = Pull();
                BlockTransferBackupEventArgs event_;

                if(enc == null)
                { 
                    long sourceFileOffset = Compact.ReadInt64(rx.Stream);
                    event_ = new BlockTransferBackupEventArgs(Compact.ReadInt32(rx.Stream), sourceFileOffset);
                }
                else
                {
                    // Reads a buffer of the same bit-count size, so both ends must use the same
                    // algorithm.
                    var headerBytes = new byte[enc.BlockSize];
                    rx.Stream.Read(headerBytes, 0, headerBytes.Length);
                    byte[] headerBytesDecrypted;
                    using (var ict = enc.CreateDecryptor())
                    {                        
                        headerBytesDecrypted = ict.TransformFinalBlock(headerBytes, 0, headerBytes.Length);
                        // The ID is read from bytes 8–11 and the offset from 0–7, mirroring
                        // PushEvent.
                        event_ = new BlockTransferBackupEventArgs(BitConverter.ToInt32(headerBytesDecrypted, 8), BitConverter.ToInt64(headerBytesDecrypted, 0));
                    }
                }
                
                return event_;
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
