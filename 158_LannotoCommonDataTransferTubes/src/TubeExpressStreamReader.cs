/*
 * Turns a stream of framed blocks into BlockSource objects for the Tube pipeline, one frame per
 * FetchBlock call. Each frame is a 4-byte size header decoded with BitConverter, then an IV, then
 * that many payload bytes. A header of Int32.MaxValue instead starts a 256-byte footer, whose two
 * hashes are kept in the Footer properties, and FetchBlock returns null. CloseSelf closes the
 * stream unless leaveOpen was set.
 */
using System;
using System.IO;
using Lannoto.Common.Core;
using Lannoto.Common.Utils.IO;
using Lannoto.Common.Tracing;

namespace Lannoto.Common.DataTransfer.Tubes
{
    internal class TubeExpressStreamReader : Tube
    {
        private Stream stream;
        private readonly bool leaveOpen;

        public byte[] FooterPlaintextHash { get; private set; }
        public byte[] FooterTreatedHash { get; private set; }

        private readonly byte[] headerBytes = new byte[4];
        /// <summary>
        /// Running total of payload bytes only, used as each block's OffsetInSource; for payloads
        /// of 100 and 50 bytes the second block gets offset 100.
        /// </summary>
        private long streamOffset;

        public TubeExpressStreamReader(Stream stream, string filename, Telemetry telemetry, bool leaveOpen = false)
            : base(filename, telemetry)
        {
            this.stream = stream;
            this.leaveOpen = leaveOpen;
        }

        protected internal override BlockSource FetchBlock()
        {
            var initialPos = stream.Position;
            int read = -1;
            try
            {
                // Only a full 4-byte header or an empty read passes; 1 to 3 bytes raise an error,
                // which is logged with the read position and rethrown.
                read = stream.Read(headerBytes, 0, 4);
                if (read != 4 && read != 0)
                    throw new DataTransferException("ExpressFailedReadHeaderSize");
            }
            catch
            {
                Tracer.Fatal("An error occurred while reading header", this, "FetchBlock");
                Tracer.Fatal("Read position: " + initialPos, this, "FetchBlock");
                Tracer.Fatal("Bytes read: " + read, this, "FetchBlock");
                throw;
            }

            var payloadSize = BitConverter.ToInt32(headerBytes, 0);

            initialPos = stream.Position;
            read = -1;

            if (payloadSize == Int32.MaxValue)
            {
                try
                {
                    // The footer is 256 bytes including the 4 marker bytes already read, so
                    // exactly 252 more are expected from a single Read call.
                    var fb = new byte[256];
                    Buffer.BlockCopy(headerBytes, 0, fb, 0, 4);

                    read = stream.Read(fb, 4, 252);
                    if (read != 252)
                        throw new DataTransferException("ExpressReadFooterError");

                    ChannelExpress.VerifyFooterSanity(fb);
                    FooterPlaintextHash = ChannelExpress.ReadPlaintextHash(fb);
                    FooterTreatedHash = ChannelExpress.ReadTreatedHash(fb);

                    // Null tells the caller there are no more blocks.
                    return null;
                }
                catch
                {
                    Tracer.Fatal("An error occurred while reading footer", this, "FetchBlock");
                    Tracer.Fatal("Read position: " + initialPos, this, "FetchBlock");
                    Tracer.Fatal("Bytes read: " + read, this, "FetchBlock");
                    throw;
                }
            }

            // On seekable streams the size must fit in the bytes left; on non-seekable streams
            // only negative sizes are caught here.
            if (payloadSize < 0 || (stream.CanSeek && payloadSize > stream.Length - stream.Position))
            {
                Tracer.Fatal("Invalid payload size in header: " + payloadSize, this, "FetchBlock");
                Tracer.Fatal("Read position: " + initialPos, this, "FetchBlock");
                throw new DataTransferException("ExpressReadPayloadLengthError");
            }

            var block = new BlockSource
            {
                Payload = new byte[payloadSize],
                OffsetInSource = streamOffset
            };

            try
            {
                // Allocates a fresh IV array with the length BlockSource gives by default.
                block.EncryptionIV = new byte[block.EncryptionIV.Length];

                if (stream.ReadFull(block.EncryptionIV, 0, block.EncryptionIV.Length) != block.EncryptionIV.Length)
                        throw new DataTransferException("ExpressReadEncryptionIvLengthError");

                // A short read means a truncated frame and raises an error.
                block.PlaintextLength = stream.ReadFull(block.Payload, 0, block.Payload.Length);
                if (block.PlaintextLength != block.Payload.Length)
                        throw new DataTransferException("ExpressReadPayloadLengthError");
                streamOffset += block.PlaintextLength;

                return block;
            }
            catch
            {
                Tracer.Fatal("An error occurred while fetching block", block, this, "FetchBlock");
                throw;
            }
        }

        /// <summary>
        /// Does nothing; all reading happens in FetchBlock.
        /// </summary>
        protected override void ProcessBlock(BlockSource block)
        {
        }

        protected override void CloseSelf(Deadline deadline)
        {
            if (!leaveOpen && stream != null)
                stream.Close();
            // The reference is dropped even when the stream is left open.
            stream = null;

            base.CloseSelf(deadline);
        }
    }
}
