/*
 * Keeps one read-ahead window of the inner stream in memory: bufferLength bytes starting at
 * bufferPosition, plus its own logical position. Seek only moves that position. Read serves what
 * it can from the window, then either passes large requests straight to the inner stream or
 * refills the window at the current position. Write goes straight through after dropping any
 * window it overlaps, and the inner stream is repositioned before each inner read or write.
 */
using System;
using System.IO;
using System.Linq;

namespace Lannoto.Common.Utils.IO
{
    /// <summary>
    /// Stream that buffers an underlying read stream, possibly significantly reducing roundtrips.
    /// and thus reducing I/O time, but may cause more I/O to ocurr overall.
    /// Only supports Read, Write, Flush and Dispose operations.
    /// </summary>
    public class ReadBufferedStream : ConnectorStream
    {
        private readonly byte[] buffer;
        /// <summary>
        /// Stream offset of buffer[0]; it has meaning only while bufferLength is above zero, which
        /// marks the window as valid.
        /// </summary>
        private long bufferPosition;
        private int bufferLength;
        private long position;

        public ReadBufferedStream(Stream innerStream, int bufferSize, bool leaveOpen = false)
            : base(innerStream, leaveOpen)
        {
            buffer = new byte[bufferSize];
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
                    newPosition = position + offset;
                    break;
                case SeekOrigin.End:
                    // Seeking past the end is allowed; only negative results are rejected.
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
            if (count < 0) throw new ArgumentException(nameof(count));
            if (count == 0) return 0;

            int rset = 0;
            if (bufferLength > 0)
            {
                // A hit needs the position inside the half-open window. For example, with the
                // window at 0..4095, position 4000 and count 200, it copies 96 bytes, clears the
                // used-up window and leaves 104 bytes to fetch.
                if (bufferPosition <= position && position < bufferPosition + bufferLength)
                {
                    int rcacheoffset = checked((int)(position - bufferPosition));
                    int rcount = Math.Min(count, bufferLength - rcacheoffset);
                    Buffer.BlockCopy(buffer, rcacheoffset, data, offset, rcount);
                    position = position + rcount;
                    offset = offset + rcount;
                    count = count - rcount;
                    rset = rcount;
                    if (position == bufferPosition + bufferLength)
                    {
                        bufferLength = 0;
                    }
                }
                else
                {
                    // A position outside the window discards it, so the code below fetches from
                    // the inner stream again.
                    bufferLength = 0;
                }
            }

            // Any count still left means the window was used up or discarded. A request at least
            // as large as the buffer skips the window and reads directly, without refilling it.
            if (count >= buffer.Length)
            {
                base.Position = position;
                int innerRead = base.Read(data, offset, count);
                rset = rset + innerRead;
                position = position + innerRead;
            }
            else if (count > 0)
            {
                bufferPosition = position;
                base.Position = position;
                bufferLength = base.Read(buffer, 0, buffer.Length);
                // Near the end of the stream the refill can return fewer bytes than asked, so
                // rcount is capped by what arrived. A zero-byte refill returns only the bytes
                // already copied.
                int rcount = Math.Min(count, bufferLength);
                Buffer.BlockCopy(buffer, 0, data, offset, rcount);
                rset = rset + rcount;
                position= position + rcount;
            }
            return rset;
        }

        /// <summary>
        /// Half-open ranges overlap when the later start comes before the earlier end. For example,
        /// (10,5) and (12,10) share 12..14, while the adjacent (0,5) and (5,5) do not.
        /// </summary>
        public static bool IntervalsIntersect(long pos1, long length1, long pos2, long length2)
        {
            long start = Math.Max(pos1, pos2);
            long end = Math.Min(pos1 + length1, pos2 + length2);
            return (end - start > 0);
        }
    
        public override void Write(byte[] data, int offset, int count)
        {
            if (count < 0) throw new ArgumentException(nameof(count));
            if (count == 0) return;
            // Written bytes are not copied into the window; an overlapping window is dropped, so
            // later reads fetch the new data.
            if (bufferLength > 0 && IntervalsIntersect(position, count, bufferPosition, bufferLength))
            {
                bufferLength = 0;
            }
            base.Position = position;
            base.Write(data, offset, count);
            position += count;
        }

        public override void Flush()
        {
            // Flush also discards the window, so the next read goes back to the inner stream.
            bufferLength = 0;
            base.Flush();
        }

        /// <summary>
        /// Position in the stream.
        /// This setter will perform a <see cref="Seek(long, SeekOrigin)"/> from the start of the file.
        /// </summary>
        public override long Position
        {
            get
            {
                return position;
            }
            set
            {
                Seek(value, SeekOrigin.Begin);
            }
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
            Write(one,0,1);
        }

        /// <summary>
        /// The async begin/end pattern is not supported; callers must use the synchronous Read and
        /// Write.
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
