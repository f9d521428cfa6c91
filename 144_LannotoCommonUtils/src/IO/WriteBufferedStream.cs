/*
 * Wraps a stream and gathers small consecutive writes into a fixed-size array, sending them to the
 * inner stream in one write at their recorded start offset. That happens when the array fills, or
 * on a non-contiguous write, a seek from the end, Flush, SetLength or Dispose. For a seekable
 * inner stream it keeps its own logical position and a cached inner position, moving the inner
 * stream only when the two differ, so seeks just update a field until the next I/O. A read that
 * overlaps pending bytes is assembled from the inner stream and the array without flushing. On a
 * non-seekable inner stream a read flushes first.
 */
using System;
using System.IO;
using System.Linq;
using Lannoto.Common.Tracing;

namespace Lannoto.Common.Utils.IO
{
    /// <summary>
    /// Stream that buffers an underlying stream, possibly significantly reducing roundtrips.
    /// and thus reducing I/O time, but may cause more I/O to ocurr overall.
    /// Only supports Read, Write, Flush, and Dispose operations.
    /// </summary>
    public class WriteBufferedStream : ConnectorStream
    {
        private readonly byte[] buffer;
        private readonly bool canSeek;
        /// <summary>
        /// Stream offset at which the pending bytes in buffer begin; meaningful only while
        /// bufferLength is above zero.
        /// </summary>
        private long bufferPosition;
        private int bufferLength;
        /// <summary>
        /// Logical position seen by callers, which can differ from the inner stream's real
        /// position.
        /// </summary>
        private long streamPosition;
        /// <summary>
        /// Cached position of the inner stream; -1 means unknown, which forces a reposition on the
        /// next seekable read.
        /// </summary>
        private long innerStreamPosition = -1;

        public WriteBufferedStream(Stream innerStream, int bufferSize, bool leaveOpen = false)
            : base(innerStream, leaveOpen)
        {
            buffer = new byte[bufferSize];
            canSeek = CanSeek;
            // The inner position is read lazily through the property, which also fills the cache.
            if (canSeek) streamPosition = InnerStreamPosition;
        }

        private long InnerStreamPosition
        {
            get
            {
                if (innerStreamPosition < 0 && canSeek) innerStreamPosition = InnerStream.Position;
                return innerStreamPosition;
            }
        }

        private int InnerStreamRead(byte[] data, int offset, int count)
        {
            int rset;
            if (canSeek)
            {
                // Moves the inner stream only when the cache disagrees; an unknown cache (-1)
                // never equals a valid position, so it always moves.
                if (innerStreamPosition != streamPosition) InnerStream.Position = streamPosition;
                rset = base.Read(data, offset, count);
                streamPosition += rset;
                innerStreamPosition = streamPosition;
            }
            else
            {
                // Non-seekable reads pass straight through and leave streamPosition untouched.
                rset = base.Read(data, offset, count);
            }
            return rset;
        }

        private int InnerStreamRead(byte[] data, int offset, long count)
        {
            return InnerStreamRead(data, offset, checked((int)count));
        }

        /// <summary>
        /// Returns the position just past the written bytes, so callers can adopt it as their new
        /// logical position.
        /// </summary>
        private long InnerStreamWrite(long position, byte[] data, int offset, int count)
        {
            if (canSeek)
            {
                if (innerStreamPosition != position) InnerStream.Position = position;
                base.Write(data, offset, count);
                innerStreamPosition = position + count;
                return innerStreamPosition;
            }
            base.Write(data, offset, count);
            return position + count;
        }

        private long InnerStreamWrite(byte[] data, int offset, int count)
        {
            return InnerStreamWrite(streamPosition, data, offset, count);
        }
        
        /// <summary>
        /// Ensure that any buffer is flushed, then set length
        /// </summary>
        /// <param name="value">New length of stream</param>
        public override void SetLength(long value)
        {
            // Pending bytes go out first so they are written before the length changes.
            Flush();
            base.SetLength(value);
            // The inner stream may have moved, so the cache is marked unknown.
            innerStreamPosition = -1;
        }

        public override long Position
        {
            get
            {
                if (!canSeek) throw new NotSupportedException("Seek not supported");
                return streamPosition;
            }
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                // Setting the current value is allowed even when seeking is unsupported; any other
                // value then throws.
                if (streamPosition != value)
                {
                    // Only the logical position changes; the inner stream is moved on the next
                    // read or write.
                    if (canSeek) streamPosition = value;
                    else throw new NotSupportedException("Seek not supported");
                }
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            long newPosition;
            switch(origin)
            {
                case SeekOrigin.Begin:
                    newPosition = offset;
                    break;
                case SeekOrigin.Current:
                    newPosition = Position + offset;
                    break;
                case SeekOrigin.End:
                    // Flushing first makes Length include bytes still held in the buffer.
                    Flush();
                    newPosition = Length + offset;
                    break;
                default:
                    throw new ArgumentException("Invalid origin " + origin.ToString(), nameof(origin));
            }
            Position = newPosition;
            return newPosition;
        }

        private void FlushBuffer()
        {
            if (bufferLength > 0)
            {
                // Writes at bufferPosition rather than streamPosition, since the caller may have
                // sought elsewhere after buffering.
                InnerStreamWrite(bufferPosition, buffer, 0, bufferLength);
                bufferLength = 0;
            }
        }

        public override int Read(byte[] data, int offset, int count)
        {
            if (!canSeek)
            {
                FlushBuffer();
                return InnerStreamRead(data, offset, count);
            }

            // No pending bytes, or the requested range lies wholly before or after them, so the
            // inner stream alone is enough.
            if (bufferLength == 0 || streamPosition + count <= bufferPosition || streamPosition >= bufferPosition + bufferLength)
            {
                return InnerStreamRead(data, offset, count);
            }
            else
            {
                int rset;
                // Splits the request into up to three parts: before the buffer, inside it, and
                // after it. Example: bufferPosition 100, bufferLength 50, streamPosition 90, count
                // 80 gives 10 bytes from the inner stream, 50 copied from the buffer, then 20 more
                // from the inner stream starting at 150.
                long overlapStart = Math.Max(streamPosition, bufferPosition);
                long overlapEnd = Math.Min(streamPosition + count, bufferPosition + bufferLength);
                long preOverlapCount = overlapStart - streamPosition;

                if (preOverlapCount > 0)
                {
                    rset = InnerStreamRead(data, offset, preOverlapCount);
                    // A short read before the overlap returns at once, since the buffered bytes
                    // would not follow contiguously.
                    if (rset != preOverlapCount) return rset;
                    offset += rset;
                    count -= rset;
                }
                else
                {
                    rset = 0;
                }

                // These checks throw rather than continue if the overlap arithmetic leaves nothing
                // to copy.
                if (count <= 0)
                {
                    throw new NotSupportedException($"Expected data count > 0, but it was {count}");
                }

                long overlapCount = overlapEnd - overlapStart;
                if (overlapCount <= 0)
                {
                    throw new NotSupportedException($"Expected overlap count > 0, but it was {overlapCount}");
                }

                checked
                {
                    // After any pre-read, streamPosition equals overlapStart, so this is the
                    // overlap's index within the buffer.
                    Buffer.BlockCopy(buffer, (int)(streamPosition - bufferPosition), data, offset, (int)overlapCount);
                }
                streamPosition = checked(streamPosition + overlapCount);
                rset = checked((int)(rset + overlapCount));
                offset = checked((int)(offset + overlapCount));
                count = checked((int)(count - overlapCount));

                if (count > 0)
                {
                    int postInnerReadCount = InnerStreamRead(data, offset, count);
                    rset += postInnerReadCount;
                    // A short trailing read ends the call and returns the bytes gathered so far.
                    if (postInnerReadCount != count) return rset;
                    count -= postInnerReadCount;
                }

                if (count != 0)
                {
                    throw new NotSupportedException($"Expected data count = 0, but it was {count}");
                }
                return rset;
            }
        }
            
        public override void Write(byte[] data, int offset, int count)
        {
            if (count < 0) throw new ArgumentException(nameof(count));
            if (count == 0) return;
            // Keeps the pending bytes one contiguous run: a write that does not continue exactly
            // at their end flushes them first.
            if (streamPosition != bufferPosition + bufferLength) FlushBuffer();
            while (count > 0)
            {
                // With an empty buffer, a write at least the buffer's size goes straight to the
                // inner stream without copying.
                if (bufferLength == 0  && count >= buffer.Length)
                {
                    streamPosition = InnerStreamWrite(data, offset, count);
                    return;
                }

                if (bufferLength == 0)
                {
                    bufferPosition = streamPosition;
                }

                // Copies as much as fits. Example: size 8, 5 bytes pending, 10 to write copies 3
                // and flushes the full buffer. The remaining 7 are smaller than the buffer, so
                // they are buffered from the new position.
                var writeCount = Math.Min(buffer.Length - bufferLength, count);
                Buffer.BlockCopy(data, offset, buffer, bufferLength, writeCount);
                bufferLength += writeCount;
                offset += writeCount;
                count -= writeCount;
                streamPosition += writeCount;
                
                if (bufferLength == buffer.Length)
                {
                    FlushBuffer();
                }
            }
        }

        public override void Flush()
        {
            FlushBuffer();
            // Unlike Dispose, Flush also flushes the inner stream after writing pending bytes.
            base.Flush();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    FlushBuffer();
                }
                catch(Exception ex)
                {
                    // The exception is logged and not rethrown, so base.Dispose still runs and
                    // releases the inner stream.
                    Tracer.Warn("Failed to flush inner stream, SWALLOWING EXCEPTION IN DISPOSE!!", ex);
                }
            }
            base.Dispose(disposing);
        }

        public override int ReadByte()
        {
            var one = new byte[1];
            // Goes through Read so bytes still in the buffer are seen; zero bytes read maps to -1
            // for end of stream.
            if (Read(one, 0, 1) == 0) return -1;
            return one[0];
        }

        public override void WriteByte(byte value)
        {
            var one = new byte[] { value };
            Write(one, 0, 1);
        }

        /// <summary>
        /// The asynchronous begin/end pattern is not supported and always throws.
        /// </summary>
        public override IAsyncResult BeginRead(byte[] data, int offset, int count, AsyncCallback callback, object state)
        {
            throw new NotSupportedException();
        }

        public override int EndRead(IAsyncResult asyncResult)
        {
            throw new NotSupportedException();
        }

        public override IAsyncResult BeginWrite(byte[] data, int offset, int count, AsyncCallback callback, object state)
        {
            throw new NotSupportedException();
        }

        public override void EndWrite(IAsyncResult asyncResult)
        {
            throw new NotSupportedException();
        }
    }
}
