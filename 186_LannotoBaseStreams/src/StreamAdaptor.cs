using System;
using System.IO;
using System.Threading;

namespace Lannoto.Base.Streams
{
  // Stream that provides producer-consumer functionality built on top
  // of a stream-like interface. A given method provides a bytestream
  // (via Write method) that is, in turn, exposed as a Stream (via 
  // Read method). A thread is created for the bytestream-producing 
  // method and bounded-sized buffer abstracts away waits and blocking.
  public class StreamAdaptor : Stream, IDisposable
  {
    /// <summary>
    /// Single-producer, single-consumer ring buffer: only the writer thread advances head, and only
    /// Read advances tail. One slot always stays empty so head == tail means empty, giving a
    /// capacity of size - 1 bytes.
    /// </summary>
    private volatile byte[] buf;

    /// <summary>
    /// head and tail are volatile, so a reader that sees a new head also sees the bytes copied
    /// before it was published, and likewise for the writer and tail.
    /// </summary>
    private volatile int head;
    private volatile int tail;

    private readonly int mask;
    private readonly int size;

    private volatile bool finished;

    private Action writeMethod;
    private volatile Exception ex;

    private volatile bool threadStarted;
    private Thread t;

    public void SetWriteMethod(Action writeMethod)
    {
      if (this.writeMethod != null)
        throw new Exception(message: "write method already set");
      if (writeMethod == null)
        throw new ArgumentNullException(nameof(writeMethod));
      this.writeMethod = writeMethod;
    }

    /// <summary>
    /// bufferLog is capped at 30 because 1 &lt;&lt; 31 overflows int. The default 21 gives size
    /// 2,097,152 and mask 0x1FFFFF, so index &amp; mask wraps past the end.
    /// </summary>
    public StreamAdaptor(int bufferLog = 21)
    {
      if (bufferLog < 1 || bufferLog > 30)
        throw new ArgumentOutOfRangeException(nameof(bufferLog));

      size = 1 << bufferLog;
      mask = size - 1;

      buf = new byte[size];
      // The thread is only created here and starts on the first Read, so SetWriteMethod must be
      // called before that.
      t = new Thread(() =>
        {
          try
          {
            this.writeMethod();
          }
          catch (Exception ex)
          {
            // An exception raised after finished is already set, as when Dispose makes Write
            // throw, is not reported to the reader.
            if (!finished)
              this.ex = ex;
          }
          finally
          {
            // Setting finished lets Read return once the buffer is drained.
            finished = true;
          }
        }
      );
    }

    /// <summary>
    /// Setting finished makes the next Write throw, which is how the producer is expected to unwind
    /// before Join. Join is skipped for a thread never started, where it would throw.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        this.finished = true;
        if (threadStarted)
          t?.Join(); // NOTE: assumes the writeMethod is well-behaved (i.e. will exit when finished is true)
      }
    }

    private void StartThread()
    {
      if (writeMethod == null)
        throw new Exception(message: "write method not set");
      t.Start();
      threadStarted = true;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
      if (buffer == null)
        throw new ArgumentNullException(nameof(buffer));
      if (offset < 0 || offset >= buffer.Length)
        throw new ArgumentOutOfRangeException(nameof(offset));
      if (count < 0)
        throw new ArgumentOutOfRangeException(nameof(count));
      if (offset + count > buffer.Length)
        throw new ArgumentOutOfRangeException(nameof(count));

      if (!threadStarted)
        StartThread();

      int bytes = 0;

      // Blocks, polling every 1 ms, until count bytes are copied or the producer has finished and
      // the buffer is empty, so a short count means end of data.
      while (count != 0 && (!finished || head != tail))
      {
        // buffer head and tail are locals so we can avoid volatile reads
        int lhead = this.head;
        int ltail = this.tail;

        // number of bytes available between tail and head
        int n = (ltail <= lhead) ? lhead - ltail : size - ltail + lhead;

        if (n == 0)
          // busy wait
          Thread.Sleep(millisecondsTimeout: 1);
        else
        {
          if (n > count)
            n = count;

          // k is the number of bytes before the physical end. When n exceeds it, the copy splits
          // into two.
          int k = size - ltail;
          if (k >= n)
          {
            // read a contiguous block contained in buffer
            Buffer.BlockCopy(src: this.buf, srcOffset: ltail, dst: buffer, dstOffset: offset, count: n);
            bytes += n;
            this.tail = (ltail + n) & mask;
            offset += n;
            count -= n;
          }
          else
          {
            // read a contiguous block straddling the transition between high-end buf
            // and low-end of buf
            Buffer.BlockCopy(src: this.buf, srcOffset: ltail, dst: buffer, dstOffset: offset, count: k);
            bytes += k;
            offset += k;
            count -= k;
            n -= k;
            this.tail = 0;
            Buffer.BlockCopy(src: this.buf, srcOffset: 0, dst: buffer, dstOffset: offset, count: n);
            bytes += n;
            offset += n;
            count -= n;
            this.tail = n;
          }
        }
      }

      // A writer exception is reported only after the loop ends, wrapped in a generic Exception.
      if (ex != null)
        throw new Exception(message: "write thread threw an exception", innerException: this.ex);

      return bytes;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
      if (buffer == null)
        throw new ArgumentNullException(nameof(buffer));
      if (offset < 0 || offset > buffer.Length)
        throw new ArgumentOutOfRangeException(nameof(offset));
      if (count < 0)
        throw new ArgumentOutOfRangeException(nameof(count));
      if (offset + count > buffer.Length)
        throw new ArgumentOutOfRangeException(nameof(count));

      // Blocks until every byte is buffered, and throws ObjectDisposedException once finished is
      // set, even partway through.
      while (count != 0)
      {
        if (finished)
          throw new ObjectDisposedException(typeof(StreamAdaptor).Name);

        // buffer head and tail are locals so we can avoid volatile reads
        int lhead = this.head;
        int ltail = this.tail;

        // write until the end of the available buffer or until tail - 1 (inclusive)
        int n = ((lhead < ltail) ? ltail - lhead : size - lhead + ltail) - 1;

        if (n == 0)
          // busy wait
          Thread.Sleep(millisecondsTimeout: 1);
        else
        {
          if (n > count)
            n = count;

          int k = size - lhead;
          if (k >= n)
          {
            // buffer a contiguous block contained inside buf
            Buffer.BlockCopy(src: buffer, srcOffset: offset, dst: this.buf, dstOffset: lhead, count: n);
            this.head = (lhead + n) & mask;
            offset += n;
            count -= n;
          }
          else
          {
            // buffer a contiguous block straddling the transition between high-end buf
            // and low-end of buf
            Buffer.BlockCopy(src: buffer, srcOffset: offset, dst: this.buf, dstOffset: lhead, count: k);
            offset += k;
            count -= k;
            n -= k;
            this.head = 0;
            Buffer.BlockCopy(src: buffer, srcOffset: offset, dst: this.buf, dstOffset: 0, count: n);
            offset += n;
            count -= n;
            this.head = n;
          }
        }
      }
    }

    // Nothing should be done here since it doesn't follow the semantics that the caller of Stream expects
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
    public override bool CanRead
    {
      get
      {
        return true;
      }
    }
    public override bool CanSeek
    {
      get
      {
        return false;
      }
    }
    public override bool CanWrite
    {
      get
      {
        return true;
      }
    }
    public override long Length
    {
      get
      {
        throw new NotSupportedException();
      }
    }
    public override long Position
    {
      get;
      set;
    }
  }
}
