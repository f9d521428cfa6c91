/*
 * Sends a BlockTransferBackupEventArgs, made of a source file id and an offset, as a frame with an
 * empty payload. Without a key, the two values travel as separate compact headers. With a key,
 * they are packed into one buffer that is encrypted as a single unpadded header. Sender and
 * receiver must agree on whether a key is used.
 */
using System;
using System.Security.Cryptography;
using Lannoto.Common.Encryption;
using Lannoto.Store.Operation.Essential.Contracts.Backup;

namespace Lannoto.Store.Buses
{
    public class BusBlockTransferEvent : Bus
    {
        /// <summary>
        /// Null when no key is supplied, which selects the plain two-header layout.
        /// </summary>
        private readonly SymmetricAlgorithm enc;
        public readonly int MaxPayloadLength;

        public BusBlockTransferEvent(string name, Bus innerBus, EncryptionKey encryptionKey, int maxPayloadLength)
            : base(name, innerBus)
        {
            if (encryptionKey != null)
            {
                enc = encryptionKey.CreateAlgorithm();
                enc.Padding = PaddingMode.None;
            }
            MaxPayloadLength = maxPayloadLength;
        }

        public void PushEvent(BlockTransferBackupEventArgs args)
        {
            try
            {
                // There is no payload; everything travels in headers.
                var frame = new TxFrame(NoBytes, MaxPayloadLength);
                if (enc == null)
                {
                    // The id is added first and is therefore read last, so PullEvent reads the
                    // offset before the id.
                    frame.AddHeader(Compact.GetBytes(args.SourceFileId));
                    frame.AddHeader(Compact.GetBytes(args.SourceFileOffset));
                }
                else
                {
                    using (var sigenc = enc.CreateEncryptor())
                    {
                        // Both ends size this buffer from enc.BlockSize, so the reader takes
                        // exactly the bytes written. Bytes 0–7 hold the 64-bit offset, bytes 8–11
                        // hold the 32-bit id, and the rest stay zero.
                        byte[] ivEncHeader = new byte[enc.BlockSize];
                        Buffer.BlockCopy(BitConverter.GetBytes(args.SourceFileOffset), 0, ivEncHeader, 0, sizeof(Int64));
                        Buffer.BlockCopy(BitConverter.GetBytes(args.SourceFileId), 0, ivEncHeader, sizeof(Int64), sizeof(Int32));
                        frame.AddHeader(sigenc.TransformFinalBlock(ivEncHeader, 0, ivEncHeader.Length));
                    }
                }
                this.Push(frame);
            }
            catch (Exception exc)
            {
                this.DisposeAndRethrow(exc);
            }
        }

        public BlockTransferBackupEventArgs PullEvent()
        {
            try
            {
                var frame = Pull();
                BlockTransferBackupEventArgs args;
                if (enc == null)
                {
                    // The offset comes first because it was the last header added.
                    var SourceFileOffset = Compact.ReadInt64(frame.Stream);
                    args = new BlockTransferBackupEventArgs(Compact.ReadInt32(frame.Stream), SourceFileOffset);
                }
                else
                {
                    byte[] ivEncHeader = new byte[enc.BlockSize];
                    frame.Stream.Read(ivEncHeader, 0, ivEncHeader.Length);
                    using (var sigenc = enc.CreateDecryptor())
                    {
                        byte[] ivhdr = sigenc.TransformFinalBlock(ivEncHeader, 0, ivEncHeader.Length);
                        // Offsets 8 and 0 mirror the layout written in PushEvent.
                        args = new BlockTransferBackupEventArgs(BitConverter.ToInt32(ivhdr, 8), BitConverter.ToInt64(ivhdr, 0));
                    }
                }
                return args;
            }
            catch (Exception exc)
            {
                DisposeAndRethrow(exc);
                throw;  // to please compiler
            }
        }

        /// <summary>
        /// Releases the cipher before disposing the inner chain.
        /// </summary>
        protected override void DisposeCore()
        {
            enc?.Clear();
            base.DisposeCore();
        }
    }
}
