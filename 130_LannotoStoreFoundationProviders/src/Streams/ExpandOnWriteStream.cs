using System;
using System.IO;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.IO;

namespace Lannoto.Store.Foundation.Providers.Streams
{
    /// <summary>
    /// Stream that expands the underlying stream if needed
    /// </summary>
    public class ExpandOnWriteStream : ConnectorStream
    {
        private readonly long expandIncrement; // 1G
        private readonly long expandMargin; // about 30M

        private const long DefaultIncrement = 1024 * 1024 * 1024; // 1G
        private const long DefaultMargin = 1024 * 1024 * 30; // 30M

        public ExpandOnWriteStream(Stream innerStream, long expandIncrement = DefaultIncrement, long expandMargin = DefaultMargin, bool leaveOpen = false)
            : base(innerStream, leaveOpen)
        {
            this.expandIncrement = expandIncrement;
            this.expandMargin = expandMargin;
        }

        private void ExpandIfNeeded()
        {
            // If can write & close to the end then expand
            if (CanWrite && Position + expandMargin >= Length)
            {
                // Buffered data is flushed before the resize and again after it, so pending writes
                // and the new length reach the inner stream in order.
                Flush();
                // New length is measured from the larger of position and length, so a seek past
                // the end still leaves a full increment of room ahead. Example: position 2,000,
                // length 1,500, increment 1,000 gives 3,000.
                var newLen = Math.Max(Position, Length) + expandIncrement;
                Tracer.Info($"Pre-expanding from {Length,18:N0} to {newLen,18:N0}, pos {Position,18:N0}");
                SetLength(newLen);
                Flush();
            }
        }

        /// <summary>
        /// After seek, check if next write will need to expand
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            var newPos = base.Seek(offset, origin);
            ExpandIfNeeded();
            return newPos;
        }

        /// <summary>
        /// Check if we need to expand before next write
        /// </summary>
        public override void Write(byte[] data, int offset, int count)
        {
            // The check runs after each write, so a single write larger than the margin can still
            // extend the file by itself before the next expansion.
            base.Write(data, offset, count);
            ExpandIfNeeded();
        }
    }
}
