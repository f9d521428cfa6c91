/*
 * Adds one read-ahead buffer over an inner stream and keeps its own logical position, which is
 * copied to the inner stream's Position only before an inner read or write. The buffer covers
 * bufferLength bytes starting at bufferPosition. Read serves bytes from it while the position lies
 * inside that window and otherwise refills it, and large reads bypass it. Seek only moves the
 * logical position. Writes that overlap the window, Flush and reading up to the window's end all
 * invalidate the buffer, so stale bytes are not returned after an overlapping write through this
 * stream.
 */
using System;
using System.IO;
using Lannoto.Common.Utils.IO;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Base.Streams
{
  public class ReadBufferedStream : ConnectorStream
  {
    private readonly ILogProvider logger;

    private readonly byte[] buffer;
    private long bufferPosition;
    private int bufferLength;

    /// <summary>
    /// Logical position of this stream; the inner stream's Position is set from it before each
    /// inner read or write.
    /// </summary>
    private long position;

    public ReadBufferedStream(Stream innerStream, int bufferSize, ILogProvider logger, bool leaveOpen = false)
      : base(innerStream, leaveOpen: leaveOpen)
    {
      this.logger = logger;
      buffer = new byte[bufferSize];
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
      long newpos;

      switch (origin)
      {
        case SeekOrigin.Begin:
          newpos = offset;
          break;
        case SeekOrigin.Current:
          newpos = this.position + offset;
          break;
        case SeekOrigin.End:
          // Length is not overridden here, so End is measured from the base class's Length.
          newpos = this.Length + offset;
          break;
        default:
          throw new ArgumentException("Invalid origin " + origin.ToString(), paramName: nameof(origin));
      }

      // Only negative targets are rejected; positions past the end are accepted, and the buffer is
      // left alone because Read checks the window itself.
      if (newpos < 0)
        throw new ArgumentException("Negative position" + newpos.ToString(), paramName: nameof(offset));

      this.position = newpos;
      return position;
    }

    public override int Read(byte[] data, int offset, int count)
    {
      if (count < 0)
        throw new ArgumentException(nameof(count));
      if (count == 0)
        return 0;

      int bytesRead = 0;

      if (bufferLength > 0)
      {
        // Example with a 4096-byte buffer holding [0, 4096), position 4000 and count 200: 96 bytes
        // come from the buffer and position reaches 4096, which invalidates it. The remaining 104
        // bytes then refill the buffer from offset 4096 below.
        if (bufferPosition <= position && position < bufferPosition + bufferLength)
        {
          int srcOffset = checked((int)(position - bufferPosition));
          int fromBuf = Math.Min(val1: count, val2: bufferLength - srcOffset);
          Buffer.BlockCopy(src: buffer, srcOffset: srcOffset, dst: data, dstOffset: offset, count: fromBuf);
          position += fromBuf;
          offset += fromBuf;
          count -= fromBuf;
          bytesRead = fromBuf;

          if (position == bufferPosition + bufferLength)
            this.bufferLength = 0; // invalidate buffer
        }
        else
        {
          // invalidate buffer
          this.bufferLength = 0;
        }
      }

      if (count >= buffer.Length)
      {
        // by now we've already updated the buffer, so this leaves the case where
        // the buffer is empty and count >= buffer.Length 
        base.Position = position;
        var fromStream = base.Read(data, offset, count: count);
        bytesRead += fromStream;
        position += fromStream;
      }
      else if (count > 0)
      {
        // read to buffer
        bufferPosition = position;
        base.Position = position;
        // There is only one inner read here, so a short read, or 0 at end of stream, makes this
        // call return fewer bytes than requested.
        bufferLength = base.Read(buffer, 0, count: buffer.Length);
        var toBuf = Math.Min(val1: count, val2: bufferLength);
        Buffer.BlockCopy(src: buffer, srcOffset: 0, dst: data, dstOffset: offset, count: toBuf);
        bytesRead += toBuf;
        position += toBuf;
      }

      return bytesRead;
    }

    /// <summary>
    /// The intervals are half-open: [0,10) and [10,15) give an overlap of 10 - 10 = 0 and do not
    /// intersect, and a zero length never intersects.
    /// </summary>
    public static bool IntervalsIntersect(long pos1, long length1, long pos2, long length2)
    {
      long maxStart = Math.Max(val1: pos1, val2: pos2);
      long minEnd = Math.Min(val1: pos1 + length1, val2: pos2 + length2);
      long overlap = minEnd - maxStart;
      bool result = overlap > 0;
      return result;
    }

    public override void Write(byte[] data, int offset, int count)
    {
      if (count < 0)
        throw new ArgumentException(nameof(count));
      if (count == 0)
        return;
      // Writes are not buffered: the read buffer is dropped only when the written range overlaps
      // it, and the data then goes straight through at the logical position.
      if (bufferLength > 0 && IntervalsIntersect(pos1: position, length1: count, pos2: bufferPosition, length2: bufferLength))
      {
        // invalidate buffer
        this.bufferLength = 0;
      }

      base.Position = position;
      base.Write(data, offset, count: count);
      position += count;
    }

    public override void Flush()
    {
      // Discarding the buffer forces the next Read to fetch fresh data from the inner stream.
      bufferLength = 0;
      base.Flush();
    }

    public override long Position
    {
      get
      {
        return position;
      }
      set
      {
        Seek(offset: value, origin: SeekOrigin.Begin);
      }
    }

    public override int ReadByte()
    {
      var b = new byte[1];
      if (Read(data: b, offset: 0, count: 1) == 0) return -1;
      return b[0];
    }

    public override void WriteByte(byte value)
    {
      var b = new byte[1] { value };
      Write(data: b, offset: 0, count: 1);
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
