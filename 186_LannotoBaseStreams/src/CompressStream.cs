/*
 * Wraps a stream so that one block of data is compressed into, or expanded from, a single frame on
 * it. Writes collect in a MemoryStream, and Dispose compresses that buffer with deflate or LZ4 and
 * writes both lengths and the compressed bytes. Reads load and decode one whole frame on the first
 * call and serve every later read from the decoded buffer. Once that buffer is drained, Read
 * returns 0 and never reads a following frame. Flush writes nothing, so nothing reaches the inner
 * stream before Dispose.
 */
using System;
using System.IO;
using System.IO.Compression;
using K4os.Compression.LZ4;

namespace Lannoto.Base.Streams
{
  /// <summary>
  /// Compresses or expands one block as a frame on the inner stream: the compressed length and
  /// the plain length as Int32 values, then the compressed bytes. In a compress mode the bytes
  /// written are collected and the frame is written on Dispose; in a decompress mode the first
  /// read takes exactly one frame from the inner stream, so the next frame can follow it.
  /// Compress/Decompress use deflate, LZ4Compress/LZ4Decompress use LZ4.
  /// </summary>
  public class CompressStream : Stream
  {
    public enum CompMode
    {
      Compress,
      Decompress,
      LZ4Compress,
      LZ4Decompress
    }

    /// <summary>
    /// Eight bytes: compressed length, then plain length, both from BitConverter and so in the
    /// machine's byte order; a frame with 100 compressed bytes takes 108 bytes on the inner stream.
    /// </summary>
    private const int HeaderLength = 2 * sizeof(int);

    private readonly Stream inner;
    private readonly CompMode mode;
    private readonly bool leaveOpen;
    /// <summary>
    /// In compress modes it is made by the constructor and takes every write. In decompress modes
    /// it stays null until the first Read, so null means the frame has not been read yet.
    /// </summary>
    private MemoryStream plain;
    /// <summary>
    /// Set once by Dispose. It turns CanRead and CanWrite off, so Read or Write after disposal
    /// throws NotSupportedException.
    /// </summary>
    private bool disposed;

    public CompressStream(Stream inner, CompMode mode, bool leaveOpen)
    {
      this.inner = inner ?? throw new ArgumentNullException(nameof(inner));
      this.mode = mode;
      this.leaveOpen = leaveOpen;
      if (Compressing)
      {
        plain = new MemoryStream();
      }
    }

    private bool Compressing
    {
      get { return mode == CompMode.Compress || mode == CompMode.LZ4Compress; }
    }

    public override bool CanRead { get { return !Compressing && !disposed; } }
    public override bool CanSeek { get { return false; } }
    public override bool CanWrite { get { return Compressing && !disposed; } }
    public override long Length { get { throw new NotSupportedException(); } }

    public override long Position
    {
      get { throw new NotSupportedException(); }
      set { throw new NotSupportedException(); }
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
      if (!CanWrite)
      {
        throw new NotSupportedException();
      }
      plain.Write(buffer, offset, count);
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
      if (!CanRead)
      {
        throw new NotSupportedException();
      }
      if (plain == null)
      {
        plain = new MemoryStream(ReadFrame(), false);
      }
      return plain.Read(buffer, offset, count);
    }

    private byte[] ReadFrame()
    {
      byte[] header = ReadExactly(HeaderLength);
      int compressedLength = BitConverter.ToInt32(header, 0);
      int plainLength = BitConverter.ToInt32(header, sizeof(int));
      byte[] compressed = ReadExactly(compressedLength);
      byte[] result = new byte[plainLength];
      if (mode == CompMode.LZ4Decompress)
      {
        // Any decoded count other than the header's plain length raises InvalidDataException, so a
        // frame that does not decode to exactly that size is never returned.
        int decoded = LZ4Codec.Decode(compressed, 0, compressed.Length, result, 0, plainLength);
        if (decoded != plainLength)
        {
          throw new InvalidDataException("LZ4 block expands to " + decoded + " bytes, header says " + plainLength);
        }
      }
      else
      {
        using (var deflate = new DeflateStream(new MemoryStream(compressed), CompressionMode.Decompress))
        {
          int read = 0;
          int n;
          // DeflateStream may return fewer bytes per call, so this loops until plainLength bytes
          // are in or the data ends. Bytes beyond plainLength are not read.
          while (read < plainLength && (n = deflate.Read(result, read, plainLength - read)) > 0)
          {
            read += n;
          }
          if (read != plainLength)
          {
            throw new InvalidDataException("Deflate block expands to " + read + " bytes, header says " + plainLength);
          }
        }
      }
      return result;
    }

    private byte[] ReadExactly(int count)
    {
      byte[] data = new byte[count];
      int read = 0;
      while (read < count)
      {
        int n = inner.Read(data, read, count - read);
        if (n <= 0)
        {
          // The inner stream ending inside a header or body is an error, not a short read, so a
          // truncated frame is never decoded.
          throw new EndOfStreamException("Compressed frame ends after " + read + " of " + count + " bytes");
        }
        read += n;
      }
      return data;
    }

    private void WriteFrame()
    {
      byte[] data = plain.ToArray();
      byte[] compressed;
      if (mode == CompMode.LZ4Compress)
      {
        // Sized with MaximumOutputSize so Encode has room even when the data does not shrink; the
        // result is then cut to the length actually encoded.
        byte[] target = new byte[LZ4Codec.MaximumOutputSize(data.Length)];
        int length = LZ4Codec.Encode(data, 0, data.Length, target, 0, target.Length);
        compressed = new byte[length];
        Buffer.BlockCopy(target, 0, compressed, 0, length);
      }
      else
      {
        using (var output = new MemoryStream())
        {
          // Leaving output open lets disposing the DeflateStream write its last compressed bytes
          // into output, which is read only after this block ends.
          using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, true))
          {
            deflate.Write(data, 0, data.Length);
          }
          compressed = output.ToArray();
        }
      }
      // Compressed length first and plain length second, matching the order ReadFrame takes them.
      inner.Write(BitConverter.GetBytes(compressed.Length), 0, sizeof(int));
      inner.Write(BitConverter.GetBytes(data.Length), 0, sizeof(int));
      inner.Write(compressed, 0, compressed.Length);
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

    protected override void Dispose(bool disposing)
    {
      if (disposing && !disposed)
      {
        disposed = true;
        if (Compressing)
        {
          // The frame is written once, on the first Dispose. With no writes at all it still
          // carries a plain length of 0, and reading it back gives a first Read of 0.
          WriteFrame();
        }
        if (!leaveOpen)
        {
          // The inner stream is closed only after the frame is on it; with leaveOpen it stays
          // usable for a following frame.
          inner.Dispose();
        }
      }
      base.Dispose(disposing);
    }
  }
}
