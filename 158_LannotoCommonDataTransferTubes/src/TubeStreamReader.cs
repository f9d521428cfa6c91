using Lannoto.Common.Core;
using System;
using System.IO;

namespace Lannoto.Common.DataTransfer.Tubes
{
    /// <summary>
    /// A tube that reads from a stream
    /// </summary>
    internal class TubeStreamReader : Tube
    {
        private System.IO.Stream stream;
        private readonly bool leaveOpen;

        public readonly int BlockSize;
        private long streamOffset;

        /// <summary>
        /// Create a stream reader
        /// </summary>
        /// <param name="stream">The stream to read from. Must be readable. Must already be open.</param>
        /// <param name="blockSize">Block size to read</param>
        /// <param name="leaveOpen">True for leaving the stream open at the end of the tube</param>
        public TubeStreamReader(System.IO.Stream stream, string filename, Telemetry telemetry, int blockSize, bool leaveOpen = false)
            : base(filename, telemetry)
        {
            this.stream = stream;
            this.leaveOpen = leaveOpen;
            this.BlockSize = blockSize;
        }

        protected internal override BlockSource FetchBlock()
        {
            // A fresh buffer is allocated for every block, so blocks never share an array.
            byte[] data = new byte[BlockSize];
            BlockSource block = new BlockSource();
            try
            {
                // The offset is recorded before reading, so it is the position of the block's
                // first byte.
                block.OffsetInSource = streamOffset;
                // Read may return fewer bytes than BlockSize before the end of the stream. A short
                // block is still passed on, and only 0 means end of stream, which is reported as
                // null.
                block.PlaintextLength = stream.Read(data, 0, BlockSize);
                if (block.PlaintextLength == 0) return null;

                // The payload is trimmed to the bytes actually read. For example, with a BlockSize
                // of 65536 and 1000 bytes read, the payload is 1000 bytes.
                if (block.PlaintextLength != BlockSize) Array.Resize(ref data, block.PlaintextLength);

                block.Payload = data;

                this.streamOffset += block.PlaintextLength;
                return block;
            }
            catch (Exception roe)
            {
                Tracing.Tracer.Fatal("Error fetching block", block, roe, this);
                throw;
            }
        }

        protected override void ProcessBlock(BlockSource block)
        {
            // Nothing to do
        }

        protected override void CloseSelf(Deadline deadline)
        {
            // With leaveOpen the caller still owns the stream. Either way the reference is
            // dropped, so closing again does nothing.
            if (!leaveOpen && stream != null) stream.Close();
            stream = null;

            base.CloseSelf(deadline);
        }
    }
}
