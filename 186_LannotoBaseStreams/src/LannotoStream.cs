using System;
using System.IO;

namespace Lannoto.Base.Streams
{
  /// <summary>
  /// Base of the product's disk streams: they read, write and seek through their own Read, Write,
  /// Seek and Position. Data goes straight to the disk, so Flush has nothing to do; the length is
  /// the disk's own, which a derived stream reports, and it cannot be changed.
  /// </summary>
  public abstract class LannotoStream : Stream
  {
    public override bool CanRead => true;

    public override bool CanSeek => true;

    public override bool CanWrite => true;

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
