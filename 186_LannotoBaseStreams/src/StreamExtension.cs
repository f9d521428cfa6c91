/*
 * Extension helpers that keep calling Read until the requested byte count arrives or the source
 * ends. An optional overall timeout is spread over the reads through the stream's ReadTimeout. A
 * plain copy loop with one reusable buffer is also provided.
 */
using System;
using System.IO;

namespace Lannoto.Base.Streams
{
  public static class StreamExtension
  {
    private const int DefaultCopyBufferSize = 81920;

    /// <summary>
    /// Returns fewer than count bytes only when a Read returns 0; a negative count means the rest
    /// of the buffer after offset.
    /// </summary>
    public static int ReadFull(this Stream stream, byte[] buffer, int offset, int count, TimeSpan timeout)
    {
      // To be threadsafe we need to make sure all values that depends on a
      // stream resource are captured before the stream is used for read
      // and restored afterwards
      int read_timeout = 0;
      var deadline = DateTime.MinValue;
      if (stream.CanTimeout)
      {
        read_timeout = stream.ReadTimeout;
        // The timeout applies only when the stream supports timeouts and is otherwise ignored.
        // TimeSpan.MaxValue maps to DateTime.MaxValue, meaning no limit and avoiding an
        // overflowing addition.
        deadline = timeout == TimeSpan.MaxValue ? DateTime.MaxValue : DateTime.Now + timeout;
      }

      try
      {
        if (count < 0)
          count = buffer.Length - offset;
        var totalBytesRead = 0;
        int bytesRead;
        do
        {
          if (stream.CanTimeout)
          {
            // Each Read gets what remains of the overall budget. With a 5 s timeout and 4.2 s
            // already spent, ReadTimeout becomes 800 ms; once past the deadline it stays at 1 ms,
            // and -1 means wait without limit.
            var currentTimeout = deadline == DateTime.MaxValue ? -1 : Math.Max((int)(deadline - DateTime.Now).TotalMilliseconds, val2: 1);
            stream.ReadTimeout = currentTimeout;
          }
          bytesRead = stream.Read(buffer, offset, count - totalBytesRead);
          totalBytesRead += bytesRead;
          offset += bytesRead;
        } while (bytesRead > 0 && totalBytesRead < count);
        return totalBytesRead;
      }
      finally
      {
        try
        {
          if (stream.CanTimeout)
          {
            // Puts back the caller's ReadTimeout even when a read throws; failures while restoring
            // it are ignored.
            stream.ReadTimeout = read_timeout;
          }
        }
        catch
        {
          // ignore
        }
      }
    }

    public static int ReadFull(this Stream stream, byte[] buffer, int offset = 0, int count = -1)
    {
      return ReadFull(stream, buffer, offset, count, timeout: TimeSpan.MaxValue);
    }

    /// <summary>
    /// Same loop as the Stream overload, but reads go through the reader while the timeouts are set
    /// on its BaseStream.
    /// </summary>
    public static int ReadFull(this BinaryReader reader, byte[] buffer, int offset, int count, TimeSpan timeout)
    {
      // To be threadsafe we need to make sure all values that depends on a
      // stream resource are captured before the stream is used for read
      // and restored afterwards
      int read_timeout = 0;
      var deadline = DateTime.MinValue;
      if (reader.BaseStream.CanTimeout)
      {
        read_timeout = reader.BaseStream.ReadTimeout;
        deadline = timeout == TimeSpan.MaxValue ? DateTime.MaxValue : DateTime.Now + timeout;
      }

      try
      {
        if (count < 0)
          count = buffer.Length - offset;
        var totalBytesRead = 0;
        int bytesRead;
        do
        {
          if (reader.BaseStream.CanTimeout)
          {
            var currentTimeout = deadline == DateTime.MaxValue ? -1 : Math.Max((int)(deadline - DateTime.Now).TotalMilliseconds, val2: 1);
            reader.BaseStream.ReadTimeout = currentTimeout;
          }
          bytesRead = reader.Read(buffer, offset, count - totalBytesRead);
          totalBytesRead += bytesRead;
          offset += bytesRead;
        } while (bytesRead > 0 && totalBytesRead < count);
        return totalBytesRead;
      }
      finally
      {
        try
        {
          if (reader.BaseStream.CanTimeout)
          {
            reader.BaseStream.ReadTimeout = read_timeout;
          }
        }
        catch
        {
          // ignore
        }
      }
    }

    public static int ReadFull(this BinaryReader reader, byte[] buffer, int offset, int count)
    {
      return ReadFull(reader, buffer, offset, count, timeout: TimeSpan.MaxValue);
    }

    /// <summary>
    /// Copies until source.Read returns 0. Positions aren't reset and destination isn't flushed.
    /// </summary>
    public static void LannotoCopyTo(this Stream source, Stream destination, int bufferSize = DefaultCopyBufferSize)
    {
      if (source == null) throw new ArgumentNullException(nameof(source));
      if (destination == null) throw new ArgumentNullException(nameof(destination));
      if (bufferSize <= 0) throw new ArgumentOutOfRangeException(nameof(bufferSize), message: "Invalid buffer size");

      byte[] buffer = new byte[bufferSize];
      int read;
      while ((read = source.Read(buffer, offset: 0, count: buffer.Length)) != 0)
      {
        destination.Write(buffer, offset: 0, count: read);
      }
    }
  }
}
