using System;
using System.IO;

namespace Lannoto.Base.Streams
{
  /// <summary>
  /// Base of the product's disk streams: a derived stream says in its constructor whether it
  /// reads, writes and seeks (all off until then) and does so through its own Read, Write, Seek
  /// and Position. Data goes straight to the disk, so Flush has nothing to do; the length is the
  /// disk's own, which a derived stream reports, and it cannot be changed.
  /// </summary>
  public abstract class LannotoStream : Stream
  {
    protected bool InternalCanRead { get; set; }

    protected bool InternalCanSeek { get; set; }

    protected bool InternalCanWrite { get; set; }

    public override bool CanRead => InternalCanRead;

    public override bool CanSeek => InternalCanSeek;

    public override bool CanWrite => InternalCanWrite;

    public override long Length => throw new NotSupportedException();

    public override void Flush()
    {
    }

    public override void SetLength(long value)
    {
      throw new NotSupportedException();
    }
  }
}
