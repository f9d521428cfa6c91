using System;
using System.IO;
using Lannoto.Common.Core;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.IO;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Store.Contracts;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
    /// <summary>
    /// A tube to calculate signatures.
    /// </summary>
    internal class TubeStreamSplitter : Tube
    {
        /// <summary>
        ///  Since the first 32 chunks does not make sense because less possblities to split (except from EOF ofc),
        /// the first WindowSize chunks will be treated as one large chunk.
        /// </summary>
        public const int WindowSize = 32;  // 0x0020

        public const uint Prime = 153191; // 0x00025607
        private readonly ByteArraySplitter splitter;

        private Stream stream;
        private readonly bool leaveOpen;

        /// <summary>
        /// Should probably be renamed for ToSourceLength or something similar. 
        /// Represents maximum block size.
        /// </summary>
        private readonly byte[] chunkBuffer;

        private int chunkBufferLength;
        private long offsetInSource;

        private int MinBlockSize => this.splitter.MinBlockSize;

        private int MaxBlockSize => this.splitter.MaxBlockSize;

        protected long OffsetInSource
        {
            get
            {
                return this.offsetInSource;
            }
            set
            {
                if (this.offsetInSource == value)
                {
                    return;
                }

                this.chunkBufferLength = 0; // enough to make sure we start from a good place again
                this.offsetInSource = value;
                this.stream.Seek(this.offsetInSource, SeekOrigin.Begin);
            }
        }

        public TubeStreamSplitter(Stream stream, string filename, Telemetry telemetry, BlockSizeParameters blockSizeParameters, bool leaveOpen = false) : base(filename, telemetry)
        {
            this.stream = stream;
            this.leaveOpen = leaveOpen;

			if (blockSizeParameters == null)
            {
                throw new ArgumentNullException(nameof(blockSizeParameters));
            }

            var minimumBlockSize = blockSizeParameters.MinBlockSize;
            var maximumBlockSize = blockSizeParameters.MaxBlockSize;

            var unsignedWindowSize = WindowSize;
            if ((unsignedWindowSize & (unsignedWindowSize - 1)) != 0)
            {
                throw new ArgumentOutOfRangeException("windowSize", "window capacity must be a power of 2");
            }
            if (minimumBlockSize < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(minimumBlockSize));
            }
            if (minimumBlockSize < WindowSize)
            {
                throw new ArgumentOutOfRangeException(nameof(minimumBlockSize), "minimum block capacity cannot be smaller than the window capacity");
            }
            if (maximumBlockSize <= minimumBlockSize)
            {
                throw new ArgumentOutOfRangeException(nameof(maximumBlockSize), "maximum block capacity must be larger than the minimum block capacity");
            }

            this.splitter = new ByteArraySplitter(minimumBlockSize, maximumBlockSize, Prime, WindowSize);

            this.chunkBuffer = new byte[maximumBlockSize];
        }

        /// <summary>
        /// Fetches a block of data from the stream and splits it up into blocks according to the <see cref="ByteArraySplitter"/>.
        /// <para>
        /// Makes sure that no more than <see cref="ByteArraySplitter.MaxBlockSize"/> is read from the <see cref="Stream"/> using
        /// <see cref="StreamExtensions.ReadFull"/>
        /// </para>
        /// </summary>
        protected internal override BlockInfo FetchBlock()
        {
            var originalOffset = this.offsetInSource;
            try
            {
                var bytesRead = this.stream.ReadFull(this.chunkBuffer, this.chunkBufferLength, this.MaxBlockSize - this.chunkBufferLength);

                this.chunkBufferLength += bytesRead;
                if (this.chunkBufferLength == 0)
                {
                    // reached EOF on source and last block has been processed
                    return null;
                }

                if (this.chunkBufferLength < this.MaxBlockSize)
                {
                    // deregister EOF
                    var result = new BlockInfo
                    {
                        Payload = new byte[this.chunkBufferLength],
                        OffsetInSource = this.offsetInSource,
                        PlaintextLength = this.chunkBufferLength
                    };
                    Buffer.BlockCopy(this.chunkBuffer, 0, result.Payload, 0, this.chunkBufferLength);

                    // same path as for growth when block is found, to simplify main logic
                    this.offsetInSource += this.chunkBufferLength;
                    this.chunkBufferLength = 0;

                    return result;
                }

                // full buffer - available_size == 0
                var bufferStartIdx = this.splitter.FindSplitPoint(this.chunkBuffer, this.MaxBlockSize);

                var outarr = new byte[bufferStartIdx];
                Buffer.BlockCopy(this.chunkBuffer, 0, outarr, 0, bufferStartIdx);

                this.chunkBufferLength = this.MaxBlockSize - bufferStartIdx;

                if (this.chunkBufferLength > 0)
                {
                    Buffer.BlockCopy(this.chunkBuffer, bufferStartIdx, this.chunkBuffer, 0, this.chunkBufferLength);
                }

                var output = new BlockInfo
                {
                    PlaintextLength = bufferStartIdx,
                    OffsetInSource = this.offsetInSource,
                    Payload = outarr
                };

                this.offsetInSource += bufferStartIdx;

                return output;
            }
            catch
            {
                Tracer.Error("An error occurred in the tube while reading block starting at: " + originalOffset, this);
                throw;
            }
        }

        /// <summary>
        /// Fetches a block of data from the stream of the <paramref name="blockSize"/>.
        /// <para>
        /// Makes sure that no more than <see cref="ByteArraySplitter.MaxBlockSize"/> is read from the <see cref="Stream"/> using
        /// <see cref="StreamExtensions.ReadFull"/>
        /// </para>
        /// </summary>
        protected BlockInfo FetchBlockOfSize(int blockSize)
        {
            if (blockSize < 0)
            {
                throw new ArgumentException(nameof(blockSize));
            }

            this.chunkBufferLength += this.stream.ReadFull(this.chunkBuffer, this.chunkBufferLength, this.MaxBlockSize - this.chunkBufferLength);

            if (this.chunkBufferLength == 0)
            {
                // reached EOF on source and last block has been processed
                return null;
            }

            if (blockSize > this.chunkBufferLength)
            {
                Tracer.Info($"Fetching {this.chunkBufferLength} bytes instead of {blockSize}", this);
                blockSize = this.chunkBufferLength;
            }

            var result = new BlockInfo
            {
                Payload = new byte[blockSize],
                OffsetInSource = this.offsetInSource,
                PlaintextLength = blockSize,
                NeedsTreatment = true
            };
            Buffer.BlockCopy(this.chunkBuffer, 0, result.Payload, 0, blockSize);
            
            this.offsetInSource += blockSize;

            var remainingBytesInBuffer = this.chunkBufferLength - blockSize;
            if (remainingBytesInBuffer > 0)
            {
                Buffer.BlockCopy(this.chunkBuffer, blockSize, this.chunkBuffer, 0, remainingBytesInBuffer);
                this.chunkBufferLength = remainingBytesInBuffer;
            }
            else
            {
                this.chunkBufferLength = 0;
            }

            return result;
        }

        protected override void ProcessBlock(BlockInfo block)
        {
        }

        protected override void CloseSelf(Deadline deadline)
        {
            if (!this.leaveOpen && this.stream != null)
            {
                this.stream.Close();
            }

            this.stream = null;

            base.CloseSelf(deadline);
        }
    }
}
