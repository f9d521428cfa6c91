using System.IO;
using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.Logging;
using Microsoft.Win32.SafeHandles;

namespace Lannoto.Base.Streams
{
  /// <summary>
  /// FileStream opened through FileOp.Open, so open failures carry the FileOp error codes; a
  /// sharing violation is ALTERR_BASE_FILEOP_034, which lockers retry on.
  /// </summary>
  public class CompatibleFileStream : FileStream
  {
    private const int DefaultBufferSize = 4096;

    public CompatibleFileStream(string path, FileMode mode, FileAccess access, FileShare share)
      : this(path, mode, access, share, FileOp.FileAttrib.Normal, null)
    {
    }

    public CompatibleFileStream(string path, FileMode mode, FileAccess access, FileShare share, ILogProvider logger)
      : this(path, mode, access, share, FileOp.FileAttrib.Normal, logger)
    {
    }

    public CompatibleFileStream(string path, FileMode mode, FileAccess access, FileShare share, FileOp.FileAttrib attributes, ILogProvider logger = null)
      : this(FileOp.OpenStream(path, mode, access, share, attributes), access)
    {
      logger?.Trace(GetType().Name, $"Opened {path} [{mode}, {access}, share {share}]");
    }

    private readonly FileStream opened;

    private CompatibleFileStream(FileStream opened, FileAccess access)
      : base(new SafeFileHandle(opened.SafeFileHandle.DangerousGetHandle(), false), access, DefaultBufferSize)
    {
      this.opened = opened;
    }

    // Mono's FileStream leaves open a handle it was given, so the stream that opened the file
    // closes it here (and releases its sharing); this stream only borrows the handle.
    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);
      if (disposing)
      {
        opened.Dispose();
      }
    }
  }
}
