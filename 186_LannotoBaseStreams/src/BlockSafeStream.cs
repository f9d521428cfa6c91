using System;
using System.IO;

namespace Lannoto.Base.Streams
{
  /// <summary>
  /// Lets a stream that only takes whole blocks (a virtual disk opened through VDDK, whose reads
  /// and writes must be sector aligned) be read and written at any offset and length. Reads
  /// fetch the whole blocks around the range; a write that covers part of a block reads that
  /// block first and writes it back whole. The length is fixed at the one given.
  /// </summary>
  public class BlockSafeStream : Stream
  {
    private readonly Stream inner;
    private readonly long blockSize;
    private readonly long length;
    private readonly bool leaveOpen;
    private readonly bool allowActuallyUnsafeStreams;
    private long position;
    private bool disposed;

    /// <param name="inner">The block stream; it must be seekable.</param>
    /// <param name="blockSize">The unit the inner stream is read and written in.</param>
    /// <param name="length">The length of the data, which need not be a whole number of blocks.</param>
    /// <param name="leaveOpen">Whether the inner stream stays open when this stream is disposed.</param>
    /// <param name="allowActuallyUnsafeStreams">Whether an inner stream that cannot be read may
    /// still take writes that cover part of a block; the rest of such a block is then written as
    /// zeros.</param>
    public BlockSafeStream(Stream inner, ulong blockSize, long length, bool leaveOpen = false, bool allowActuallyUnsafeStreams = false)
    {
      this.inner = inner ?? throw new ArgumentNullException(nameof(inner));
      if (blockSize == 0 || blockSize > int.MaxValue)
        throw new ArgumentOutOfRangeException(nameof(blockSize));
      if (length < 0)
        throw new ArgumentOutOfRangeException(nameof(length));
      if (!inner.CanSeek)
        throw new ArgumentException("the inner stream must be seekable", nameof(inner));
      this.blockSize = (long)blockSize;
      this.length = length;
      this.leaveOpen = leaveOpen;
      this.allowActuallyUnsafeStreams = allowActuallyUnsafeStreams;
    }

    public override bool CanRead => !disposed && inner.CanRead;

    public override bool CanSeek => !disposed;

    public override bool CanWrite => !disposed && inner.CanWrite;

    public override long Length
    {
      get
      {
        CheckDisposed();
        return length;
      }
    }

    public override long Position
    {
      get
      {
        CheckDisposed();
        return position;
      }
      set
      {
        CheckDisposed();
        if (value < 0)
          throw new ArgumentOutOfRangeException(nameof(value));
        position = value;
      }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
      CheckDisposed();
      CheckArguments(buffer, offset, count);
      if (position >= length || count == 0)
        return 0;
      count = (int)Math.Min(count, length - position);

      long start = AlignDown(position);
      long end = AlignUp(position + count);
      var blocks = new byte[end - start];
      ReadBlocks(start, blocks);
      Buffer.BlockCopy(blocks, (int)(position - start), buffer, offset, count);
      position += count;
      return count;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
      CheckDisposed();
      CheckArguments(buffer, offset, count);
      if (count == 0)
        return;
      if (position + count > length)
        throw new IOException("write past the end of the stream");

      long start = AlignDown(position);
      long end = AlignUp(position + count);
      if (start == position && end == position + count)
      {
        inner.Position = start;
        inner.Write(buffer, offset, count);
      }
      else
      {
        var blocks = new byte[end - start];
        // Only the first and the last block can be partly covered; their old contents are kept.
        if (start < position)
          ReadPartialBlock(start, blocks, 0);
        if (end > position + count && (end - blockSize > start || start == position))
          ReadPartialBlock(end - blockSize, blocks, (int)(end - blockSize - start));
        Buffer.BlockCopy(buffer, offset, blocks, (int)(position - start), count);
        inner.Position = start;
        inner.Write(blocks, 0, blocks.Length);
      }
      position += count;
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
      CheckDisposed();
      switch (origin)
      {
        case SeekOrigin.Begin:
          Position = offset;
          break;
        case SeekOrigin.Current:
          Position = position + offset;
          break;
        case SeekOrigin.End:
          Position = length + offset;
          break;
        default:
          throw new ArgumentOutOfRangeException(nameof(origin));
      }
      return position;
    }

    public override void SetLength(long value)
    {
      throw new NotSupportedException();
    }

    public override void Flush()
    {
      CheckDisposed();
      inner.Flush();
    }

    private void ReadPartialBlock(long blockStart, byte[] blocks, int at)
    {
      if (!inner.CanRead)
      {
        if (!allowActuallyUnsafeStreams)
          throw new NotSupportedException("a write that covers part of a block needs a readable stream");
        return;
      }
      var block = new byte[blockSize];
      ReadBlocks(blockStart, block);
      Buffer.BlockCopy(block, 0, blocks, at, block.Length);
    }

    // Reads whole blocks from blockStart; past the inner stream's end the buffer stays zero.
    private void ReadBlocks(long blockStart, byte[] blocks)
    {
      inner.Position = blockStart;
      int done = 0;
      while (done < blocks.Length)
      {
        int n = inner.Read(blocks, done, blocks.Length - done);
        if (n <= 0)
          break;
        done += n;
      }
    }

    private long AlignDown(long value) => value - value % blockSize;

    private long AlignUp(long value) => AlignDown(value + blockSize - 1);

    private static void CheckArguments(byte[] buffer, int offset, int count)
    {
      if (buffer == null)
        throw new ArgumentNullException(nameof(buffer));
      if (offset < 0 || count < 0 || buffer.Length - offset < count)
        throw new ArgumentOutOfRangeException(nameof(count));
    }

    private void CheckDisposed()
    {
      if (disposed)
        throw new ObjectDisposedException(nameof(BlockSafeStream));
    }

    protected override void Dispose(bool disposing)
    {
      if (!disposed)
      {
        disposed = true;
        if (disposing && !leaveOpen)
          inner.Dispose();
      }
      base.Dispose(disposing);
    }
  }
}
