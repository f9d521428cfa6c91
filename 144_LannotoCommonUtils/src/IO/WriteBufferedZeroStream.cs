using System;
using System.IO;
using Lannoto.Common.Tracing;

namespace Lannoto.Common.Utils.IO
{
    /// <summary>
    /// Parallels WriteBufferedStream, but has an adjacent buffer that keeps previous buffers around, 
    /// is tuned towards backwards writes instead of forward writes
    /// 
    /// ZeroStream can do backward writes efficiently but since the buffer is backwards, flushing it forwards
    /// is a cost.  This buffer continues to be available after flush, since a subsequent read *could* perform
    /// a forward read.
    /// </summary>
    public class WriteBufferedZeroStream : ConnectorStream
    {
        public readonly int BufferSize;
        public readonly int BufferThreshold;
        public readonly int HalfBufferSize;

        /// <summary>
        /// The buffer is a window of BufferSize bytes starting at bufferPosition. Bytes inside it
        /// may be written in any order, and bufferLength is the furthest offset written. Only [0,
        /// bufferLength) is written out, so unwritten gaps go out as the buffer's bytes, which are
        /// zero after each clear.
        /// </summary>
        private readonly byte[] buffer;
        private long bufferPosition;
        private int bufferLength;
        private long position;

        /// <summary>
        /// Count of write calls that wrote backwards
        /// </summary>
        public int StatBackWrites { get; private set; }

        /// <summary>
        /// Count of write calls that wrote forwards entirely out of the expanding buffer.
        /// </summary>
        public int StatForwardWrites { get; private set; }

        /// <summary>
        /// Count of write calls that wrote some amount inside the buffer
        /// </summary>
        public int StatInBufferWrites { get; private set; }

        /// <summary>
        /// Count of times the buffer was dumped to disk
        /// </summary>
        public int StatHalfBufferWrites { get; private set; }
        
        /// <summary>
        /// Count of times the buffer was flushed
        /// </summary>
        public int StatFlushes { get; private set; }

        public WriteBufferedZeroStream(Stream innerStream, int bufferSize, bool leaveOpen = false) 
            : base(innerStream, leaveOpen)
        {
            BufferSize = bufferSize;

            // We allow our buffer to get to about three quarters full and then flush half the buffer to disk.
            BufferThreshold = (BufferSize * 3) / 4;
            // Example: BufferSize 4096 gives BufferThreshold 3072 and HalfBufferSize 2048.
            HalfBufferSize = BufferSize / 2;

            buffer = new byte[bufferSize];
        }

        /// <summary>
        /// Without clearBuffer, the window keeps its contents and length, so later writes still
        /// merge into it and the next flush rewrites it.
        /// </summary>
        private void FlushBuffer(bool clearBuffer = false)
        {
            if (bufferLength > 0)
            {
                base.Position = bufferPosition;
                base.Write(buffer, 0, bufferLength);
                // Clear the buffer when requested, once its content has been written
                if (clearBuffer)
                {
                    Array.Clear(buffer, 0, bufferLength);
                    bufferLength = 0;
                }
                ++StatFlushes;
            }
        }

        /// <summary>
        /// Seek only moves position; there is no inner I/O.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            long newPosition;
            switch(origin)
            {
                case SeekOrigin.Begin:
                    newPosition = offset;
                    break;
                case SeekOrigin.Current:
                    newPosition = position + offset;
                    break;
                case SeekOrigin.End:
                    newPosition = Length + offset;
                    break;
                default:
                    throw new ArgumentException("Invalid origin " + origin.ToString(), nameof(origin));
            }

            if (newPosition < 0) throw new ArgumentException("Negative position" + newPosition.ToString(), nameof(offset));
            position = newPosition;
            return position;
        }

        public override int Read(byte[] data, int offset, int count)
        {
            // The flush does not clear, so the inner stream holds the buffered bytes before
            // reading and the window stays usable for later writes.
            FlushBuffer();
            base.Position = position;
            int rset = base.Read(data, offset, count);
            position += rset;
            return rset;
        }

        public override void Write(byte[] data, int offset, int count)
        {
            if (count < 0) throw new ArgumentException(nameof(count));
            if (count == 0) return;

            // Bytes before the window are written directly and never buffered. Only the part up to
            // bufferPosition goes out here.
            if (position < bufferPosition)
            {
                var backCount = (int)Math.Min(bufferPosition - position, count);
                base.Position = position;
                base.Write(data, offset, backCount);
                offset += backCount;
                count -= backCount;
                position += backCount;
                ++StatBackWrites;
            }

            while (count > 0)
            {
                // Any write inside the window is copied in and can extend bufferLength.
                if (position < bufferPosition + BufferSize)
                {
                    var bufferCount = (int)Math.Min((bufferPosition + BufferSize) - position, count);
                    Buffer.BlockCopy(data, offset, buffer, (int)(position - bufferPosition), bufferCount);
                    offset += bufferCount;
                    count -= bufferCount;
                    position += bufferCount;
                    bufferLength = Math.Max(bufferLength, (int)(position - bufferPosition));
                    ++StatInBufferWrites;
                }

                // Data past the window end flushes and clears the window, which then restarts at
                // the current position, so a forward jump relocates it.
                if (count > 0)
                {
                    FlushBuffer(clearBuffer: true);
                    bufferPosition = position;
                    ++StatForwardWrites;
                }
                else if (bufferLength > BufferThreshold)
                {
                    // move half the buffer to disk and clear the back half 
                    base.Position = bufferPosition;
                    base.Write(buffer, 0, HalfBufferSize);
                    // copy the tail
                    Buffer.BlockCopy(buffer, HalfBufferSize, buffer, 0, BufferSize - HalfBufferSize);
                    // clear out the tail
                    Array.Clear(buffer, BufferSize - HalfBufferSize, HalfBufferSize);
                    
                    // Example: with BufferSize 4096 and bufferLength 3500, bytes [bufferPosition,
                    // bufferPosition + 2048) go out, the window moves up 2048, and bufferLength
                    // becomes 1452.
                    bufferLength = bufferLength - HalfBufferSize;
                    bufferPosition += HalfBufferSize;
                    ++StatHalfBufferWrites;
                }
            }
        }

        public override void Flush()
        {
            FlushBuffer();
            base.Flush();
        }

        public override long Position
        {
            get => position;
            set => Seek(value, SeekOrigin.Begin);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    // The flush does not clear the buffer. Errors are logged and swallowed so
                    // base.Dispose still runs.
                    FlushBuffer();
                }
                catch (Exception ex)
                {
                    Tracer.Warn("Failed to flush inner stream, SWALLOWING EXCEPTION IN DISPOSE!!", ex);
                }
            }
            base.Dispose(disposing);
        }

        public override int ReadByte()
        {
            var one = new byte[1];
            if (Read(one, 0, 1) == 0) return -1;
            return one[0];
        }

        public override void WriteByte(byte value)
        {
            var one = new byte[] { value };
            Write(one, 0, 1);
        }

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
