using System.IO;
using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.Logging;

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
      : base(FileOp.Open(path, mode, access, share, attributes), access, DefaultBufferSize)
    {
      logger?.Trace(GetType().Name, $"Opened {path} [{mode}, {access}, share {share}]");
    }
  }
}
