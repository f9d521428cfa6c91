/*
 * Presents a sequence of leased byte blocks as one forward-only, read-only stream of a fixed
 * declared length. A null entry in the sequence reads as 4096 zero bytes. Read copies across block
 * boundaries and releases each lease once its last byte has been copied. It stops at the declared
 * length or when the sequence ends, whichever comes first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lannoto.Common.Utils;
using Lannoto.Common.Utils.IO;
using Lannoto.Providers.CoreStuff;

namespace Lannoto.Providers.Proxmox.Vma
{
    internal class VmaDeviceInputStream : Stream
    {
        private static readonly byte[] ZeroBlock = new byte[4096];

        private readonly long _streamSize;
        private IEnumerator<IReleasableLease<byte[]>> _sourceBlocks;
        private long _position;
        /// <summary>
        /// Read offset within the current block; -1 means there is no current block, either before
        /// the first move or after the sequence is exhausted.
        /// </summary>
        private int _currentBlockOffset = -1;

        public VmaDeviceInputStream(ulong streamSize, IEnumerable<IReleasableLease<byte[]>> sourceBlocks)
        {
            _streamSize = checked((long)streamSize);
            _sourceBlocks = sourceBlocks.GetEnumerator();
            // Positions on the first block so Read can start copying at once.
            MoveNextBlock();
        }

        private void MoveNextBlock()
        {
            // Release current block if any.
            if (_currentBlockOffset >= 0)
                (_sourceBlocks.Current as IReleasable)?.Release();
            _currentBlockOffset = _sourceBlocks.MoveNext() ? 0 : -1;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => _streamSize;
        public override long Position
        {
            get => _position;
            set => throw new NotSupportedException();
        }

        public override void Flush() { }

        public override int Read(byte[] buffer, int bufferOffset, int bufferCount)
        {
            var remaining = _streamSize - _position;
            // Example: Length 10000 with 4096-byte blocks gives 4096, 4096, then 1808 bytes from
            // the third block, after which reads return 0.
            if (bufferCount > remaining) bufferCount = checked((int)remaining);
            var count = 0;
            while (_currentBlockOffset >= 0 && count < bufferCount)
            {
                var block = _sourceBlocks.Current is null ? ZeroBlock : _sourceBlocks.Current.Instance;
                var n = Math.Min(block.Length - _currentBlockOffset, bufferCount - count);
                Buffer.BlockCopy(block, _currentBlockOffset, buffer, bufferOffset + count, n);
                _currentBlockOffset += n;
                count += n;
                // Moving on releases the finished lease before the enumerator advances.
                if (_currentBlockOffset == block.Length) MoveNextBlock();
            }

            _position += count;
            // Returns less than requested, or 0, once the sequence runs out, even when Position is
            // still below Length.
            return count;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException(nameof(SetLength));
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException(nameof(SetLength));
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException(nameof(Write));
        }

        public override void Close()
        {
            CoreUtil.PerformMandatoryActions(() =>
            {
                var sourceBlocks = _sourceBlocks;
                // The field is cleared before Dispose, so a repeated Close finds null and disposes
                // nothing again.
                _sourceBlocks = null;
                sourceBlocks?.Dispose();
            }, () => base.Close());
        }
    }
}
