/*
 * Turns a push-style writer into a readable stream by running the writer on its own thread and
 * passing bytes through a fixed ring buffer. The action set once with SetWriteMethod is expected
 * to call Write on this stream, and the first Read starts its thread. Write moves only head and
 * Read moves only tail, each polling with a one-millisecond sleep while the buffer is full or
 * empty. The finished flag ends both sides: the writer thread sets it when its action returns or
 * throws, and Dispose sets it to stop a waiting Write.
 */
using System;
using System.IO;
using System.Threading;

namespace Lannoto.Store.Services.Server.Deduplication
{
    public class StreamAdaptor : Stream, IDisposable
    {
        private volatile byte[] buf;
        /// <summary>
        /// Next index the writer fills; tail is the next index the reader takes, and head equal to
        /// tail means the buffer is empty.
        /// </summary>
        private volatile int head;
        private volatile int tail;
        /// <summary>
        /// Equals size - 1; since size is a power of two, (index + n) &amp; mask wraps an index
        /// back into range, e.g. size 8: (6 + 3) &amp; 7 = 1.
        /// </summary>
        private readonly int mask;
        private readonly int size;
        private volatile bool finished;
        private Action writeMethod;
        /// <summary>
        /// Exception from the write method, kept for Read to rethrow; left unset if finished was
        /// already true, as after Dispose.
        /// </summary>
        private volatile Exception ex;
        private volatile bool threadStarted;

        public void SetWriteMethod(Action writeMethod)
        {
            if (this.writeMethod != null)
            {
                throw new Exception("write method already set");
            }

            if (writeMethod == null)
            {
                throw new ArgumentNullException("writeMethod");
            }

            this.writeMethod = writeMethod;
        }
        public StreamAdaptor(int bufferLog = 21)
        {
            if (bufferLog < 1 || bufferLog > 30)
            {
                throw new ArgumentOutOfRangeException("bufferLog");
            }

            // The default bufferLog 21 gives a 2,097,152-byte buffer; the upper bound 30 keeps 1
            // << bufferLog a positive int.
            size = 1 << bufferLog;
            mask = size - 1;
            buf = new byte[size];

            // The thread is created here but started only by the first Read; finished is set in
            // finally so Read stops waiting once the writer ends, whether it returned or threw.
            t = new Thread(() =>
            {
                try
                {
                    writeMethod();
                }
                catch (Exception e)
                {
                    // Once Dispose has set finished, an exception from the writer, such as the
                    // ObjectDisposedException thrown by Write, is dropped instead of reported.
                    if (!finished)
                    {
                        ex = e;
                    }
                }
                finally
                {
                    finished = true;
                }
            });
        }
        /// <summary>
        /// Setting finished makes a blocked Write throw, which lets the writer thread end so Join
        /// can return. Join is skipped if the thread never started.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                finished = true;
                if (threadStarted)
                {
                    t?.Join();
                }
            }
        }


        private Thread t;
        private void StartThread()
        {
            if (writeMethod == null)
            {
                throw new Exception("write method not set");
            }

            t.Start();
            threadStarted = true;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
            if (offset < 0 || offset >= buffer.Length)
            {
                throw new ArgumentOutOfRangeException("offset");
            }
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException("count");
            }
            if (offset + count > buffer.Length)
            {
                throw new ArgumentOutOfRangeException("count");
            }

            if (!threadStarted)
            {
                StartThread();
            }

            int ret = 0;
            // Keeps copying until count is met, or until the writer has finished and the buffer is
            // drained, so Read returns fewer bytes than asked only at the end of the data, and 0
            // after that.
            while (count != 0 && (!finished || head != tail))
            {
                int spaceToEnd, available, copysize;
                int spaceBefore;
                // head is read once per pass so the calculation uses one value while the writer
                // keeps moving it.
                int h = head;

                spaceToEnd = size - tail;
                spaceBefore = h - tail;
                // Bytes ready to read, allowing for wrap: size 8, tail 6, head 3 gives 3 - 6 + 8 =
                // 5.
                available = spaceBefore < 0 ? spaceBefore + size : spaceBefore;

                if (available == 0)
                {
                    Thread.Sleep(1);
                }
                else
                {
                    copysize = Math.Min(available, count);

                    // try to copy all of copysize from tail to end of buffer
                    if (spaceToEnd >= copysize)
                    {
                        Buffer.BlockCopy(buf, tail, buffer, offset, copysize);
                        ret += copysize;
                        tail = (tail + copysize) & mask;
                        offset += copysize;
                        count -= copysize;
                    }
                    // try to copy copysize from tail to end of buffer, only partially
                    else
                    {
                        // Wrapped case, continuing that example with count 10: copysize is 5 and
                        // spaceToEnd is 2, so indexes 6 and 7 are copied, then 3 bytes from index
                        // 0, leaving tail at 3.
                        Buffer.BlockCopy(buf, tail, buffer, offset, spaceToEnd);
                        ret += spaceToEnd;
                        offset += spaceToEnd;
                        count -= spaceToEnd;
                        copysize -= spaceToEnd;
                        tail = 0;

                        // now tail == 0 and we copy the remainder of copysize
                        Buffer.BlockCopy(buf, 0, buffer, offset, copysize);
                        ret += copysize;
                        offset += copysize;
                        count -= copysize;
                        tail = copysize;
                    }
                }
            }

            // Checked only after the loop, once the writer has finished and the buffer is drained
            // or count was filled; the original exception becomes the InnerException.
            if (ex != null)
            {
                throw new Exception("write thread threw an exception", ex);
            }

            return ret;
        }
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
            if (offset < 0 || offset > buffer.Length)
            {
                throw new ArgumentOutOfRangeException("offset");
            }
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException("count");
            }
            if (offset + count > buffer.Length)
            {
                throw new ArgumentOutOfRangeException("count");
            }

            while (count != 0)
            {
                int spaceToEnd, available, copysize;
                int spaceBefore;
                int t = tail;

                // Checked on each pass so a writer waiting for space stops with
                // ObjectDisposedException once Dispose sets finished.
                if (finished)
                {
                    throw new ObjectDisposedException("StreamAdaptor");
                }

                spaceToEnd = size - head;
                // One slot is kept unused so head never reaches tail from behind, since equal
                // indexes mean empty, making usable capacity size - 1; with size 8, head 5 and
                // tail 2 give 8 - 5 + 2 - 1 = 4, and head 2 with tail 5 gives 5 - 2 - 1 = 2.
                spaceBefore = (head < t ? t - head : (size - head + t)) - 1;
                available = spaceBefore;

                if (available == 0)
                {
                    Thread.Sleep(1);
                }
                else
                {
                    copysize = Math.Min(available, count);

                    if (spaceToEnd >= copysize)
                    {
                        Buffer.BlockCopy(buffer, offset, buf, head, copysize);
                        head = (head + copysize) & mask;
                        offset += copysize;
                        count -= copysize;
                    }
                    else
                    {
                        Buffer.BlockCopy(buffer, offset, buf, head, spaceToEnd);
                        offset += spaceToEnd;
                        count -= spaceToEnd;
                        copysize -= spaceToEnd;
                        head = 0;

                        Buffer.BlockCopy(buffer, offset, buf, 0, copysize);
                        offset += copysize;
                        count -= copysize;
                        head = copysize;
                    }
                }
            }
        }
        public override void Flush()
        {
        }
        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }
        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }
        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { throw new NotSupportedException(); } }
        /// <summary>
        /// Stored value only; Read and Write never update it.
        /// </summary>
        public override long Position { get; set; }
    }
}
