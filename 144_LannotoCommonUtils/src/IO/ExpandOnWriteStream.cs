/*
 * Wraps a stream so that each write first grows a seekable, writable target by a fixed increment
 * whenever the write would end within a margin of the current length. Write calls ExpandIfNeeded,
 * which flushes, calls SetLength and flushes again; SetLength keeps the cached length in step.
 */
using System;
using System.IO;

namespace Lannoto.Common.Utils.IO
{
    public class ExpandOnWriteStream : ConnectorStream
    {
        private readonly long expandIncrement;
        private readonly long expandMargin;

        private readonly bool canSeek;

        /// <summary>
        /// Read from the inner stream once, at construction, and changed only through SetLength;
        /// Length reports this cached value.
        /// </summary>
        private long streamLength;


        public ExpandOnWriteStream(Stream innerStream, long expandIncrement, long expandMargin, bool leaveOpen = false) : base(innerStream, leaveOpen)
        {
            this.expandIncrement = expandIncrement;
            this.expandMargin = expandMargin;

            canSeek = CanSeek;

            if (canSeek)
            {
                streamLength = innerStream.Length;
            }
        }

        public override long Length
        {
            get
            {
                if (!canSeek)
                    throw new NotSupportedException("Seek not supported");

                return streamLength;
            }
        }

        public override void SetLength(long value)
        {
            base.SetLength(value);
            streamLength = value;
        }

        private void ExpandIfNeeded(int writeCount)
        {
            if (!canSeek)
            {
                return;
            }

            long requestedLength = Position + writeCount;

            if (!CanWrite || requestedLength + expandMargin < Length)
            {
                return;
            }

            Flush();
            // For length 1000, margin 100, increment 500, position 950 and a write of 10, 960 +
            // 100 is not below 1000, so the stream grows to 1500.
            long expandTo = Math.Max(requestedLength, Length) + expandIncrement;

            Tracing.Tracer.Info($"Pre-expanding from {Length,18:N0} to {expandTo,18:N0} (pos {Position,18:N0} + write count {writeCount,10:N0})", this);

            SetLength(expandTo);
            Flush();
        }

        public override void Write(byte[] data, int offset, int count)
        {
            ExpandIfNeeded(count);
            base.Write(data, offset, count);
        }
    }
}
