/*
 * Collects small writes in one write-back buffer over an inner stream. It writes them out in a
 * single call when the buffer fills, the position changes, a read happens, or the stream is
 * flushed or disposed. It keeps its own logical position, and the pending bytes always form one
 * contiguous run from bufferPosition: any Seek to another position flushes first, and appends only
 * extend that run. A write of at least the buffer size into an empty buffer goes straight to the
 * inner stream. The asynchronous methods run synchronously on the calling thread.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Lannoto.Common.Utils.IO;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Base.Streams
{
  public class WriteBufferedStream : ConnectorStream
  {
    private readonly ILogProvider logger;
    private readonly byte[] buffer;
    private long bufferPosition;
    /// <summary>
    /// Count of pending bytes that belong at bufferPosition in the inner stream but have not been
    /// written there yet.
    /// </summary>
    private int bufferLength;

    private long position;

    public WriteBufferedStream(Stream innerStream, int bufferSize, ILogProvider logger, bool leaveOpen = false)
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
          newpos = this.Length + offset;
          break;
        default:
          throw new ArgumentException("Invalid origin " + origin.ToString(), paramName: nameof(origin));
      }

      if (newpos < 0)
        throw new ArgumentException("Negative position" + newpos.ToString(), paramName: nameof(offset));

      // Seeking to the current position keeps the pending bytes, so consecutive writes stay in one
      // buffer.
      if (newpos != this.position)
        FlushBuffer();

      this.position = newpos;
      return position;
    }

    private void FlushBuffer()
    {
      if (bufferLength > 0)
      {
        // Pending bytes are written at the position they were taken from, not at the inner
        // stream's current Position.
        base.Position = bufferPosition;
        base.Write(buffer, 0, count: bufferLength);
        bufferLength = 0;
      }
    }

    public override int Read(byte[] data, int offset, int count)
    {
      // Flushing first makes reads see every byte written through this stream, including pending
      // ones.
      FlushBuffer();

      base.Position = position;
      int bytesRead = base.Read(data, offset, count: count);
      position += bytesRead;

      return bytesRead;
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
      // Runs Read synchronously, so an exception is thrown from this call instead of being stored
      // in the returned task.
      return Task.FromResult<int>(Read(buffer, offset, count));
    }

    public override void Write(byte[] data, int offset, int count)
    {
      if (count < 0)
        throw new ArgumentException(nameof(count));
      if (count == 0)
        return;

      while (count > 0)
      {
        // optimize case when the buffer is empty and the amount of data
        // to write is bigger than the buffer size
        if (bufferLength == 0 && count >= buffer.Length)
        {
          // we must always ensure that inner stream is at this.position, but not
          // necessarily the inner stream's position property
          base.Position = position;

          base.Write(data, offset, count: count);
          position += count;
          count = 0;
        }
        else
        {
          // buffer has data or count < buffer.Length
          if (bufferLength == 0)
            bufferPosition = position;

          // Example with an 8-byte buffer holding 5 bytes at position 0 and a 6-byte write: delta
          // = min(3, 6) = 3 fills the buffer, which is flushed to offset 0. The loop then has 3
          // bytes left and an empty buffer, and since 3 < 8 they start a new buffer at
          // bufferPosition 8.
          int delta = Math.Min(val1: buffer.Length - bufferLength, val2: count);
          Buffer.BlockCopy(data, srcOffset: offset, dst: buffer, dstOffset: bufferLength, count: delta);
          bufferLength += delta;
          offset += delta;
          count -= delta;
          position += delta;

          if (bufferLength == buffer.Length)
            FlushBuffer();
        }
      }
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
      this.Write(buffer, offset, count);
      return Task.CompletedTask;
    }

    public override void Flush()
    {
      FlushBuffer();
      // Pending bytes reach the inner stream before the inner stream's own flush.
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

    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        // Flushing may throw while disposing; wrap this in a try/catch
        // so the shutdown can continue.
        try
        {
          // Only the buffer is written here, without calling the inner stream's Flush, and the
          // base disposal runs even if this fails.
          FlushBuffer();
        }
        catch (Exception e)
        {
          this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed to flush inner stream, SWALLOWING EXCEPTION IN DISPOSE!!", ex: e);
        }
      }
      base.Dispose(disposing);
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
      var numRead = Read(data: data, offset: offset, count: count);
      // The byte count is stored as the result's AsyncState, which EndRead casts back to int.
      var result = new AsyncResult(completedSynchronously: true, state: numRead, isWrite: true) { AsyncWaitHandle = new ManualResetEvent(initialState: true) };
      callback?.Invoke(result);
      return result;
    }
    public override int EndRead(IAsyncResult asyncResult)
    {
      this.VerifyResult(asyncResult);

      if(asyncResult is IDisposable disposable) disposable.Dispose();
      return (int)asyncResult.AsyncState;
    }
    public override IAsyncResult BeginWrite(byte[] data, int offset, int count, AsyncCallback callback, object state)
    {
      Write(data: data, offset: offset, count: count);
      // The write has already finished by this point; the result carries the caller's state and an
      // already signaled wait handle.
      var result = new AsyncResult(completedSynchronously: true, state: state, isWrite: true) { AsyncWaitHandle = new ManualResetEvent(initialState: true) };
      callback?.Invoke(result);
      return result;
    }
    public override void EndWrite(IAsyncResult asyncResult)
    {
      this.VerifyResult(asyncResult);

      if(asyncResult is IDisposable disposable) disposable.Dispose();
    }
    /// <summary>
    /// Rejects any result that is not both completed and completed synchronously.
    /// </summary>
    private void VerifyResult(IAsyncResult asyncResult)
    {
      if (!asyncResult.IsCompleted)
        throw new InvalidOperationException("Cannot end operation before it is completed");

      if (!asyncResult.CompletedSynchronously)
        throw new InvalidOperationException("Async operations are not supported");
    }
  }
}
