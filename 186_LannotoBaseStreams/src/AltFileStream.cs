using System.IO;
using Lannoto.Base.IO;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Base.Streams
{
  /// <summary>
  /// FileStream opened through FileOp.Open from one OpenMode, which picks the file mode, access and
  /// sharing together. StreamOptions.WriteThrough opens the file write-through.
  /// </summary>
  public class AltFileStream : FileStream
  {
    private const int DefaultBufferSize = 4096;

    public enum OpenMode
    {
      Read,
      ReadOnly,
      OpenRead,
      OpenReadShared,
      OpenForReadExisting,
      OpenForReadAfterFilterDoesOwnWrite,
      Open,
      OpenExisting,
      ReadWriteExisting,
      ReadWriteCreate,
      Create,
      CreateAlways,
      CreateNewForWrite,
      OverwriteForWrite,
      Append
    }

    public AltFileStream(string path, OpenMode mode, ILogProvider logger = null, StreamOptions options = null)
      : this(path, ToFileMode(mode), ToAccess(mode), ToShare(mode), options, logger)
    {
    }

    private AltFileStream(string path, FileMode mode, FileAccess access, FileShare share, StreamOptions options, ILogProvider logger)
      : base(FileOp.Open(path, mode, access, share, options != null && options.WriteThrough ? FileOp.FileAttrib.WriteThrough : FileOp.FileAttrib.Normal), access, DefaultBufferSize)
    {
      logger?.Trace(GetType().Name, $"Opened {path} [{mode}, {access}, share {share}]");
    }

    private static FileMode ToFileMode(OpenMode mode)
    {
      switch (mode)
      {
        case OpenMode.ReadWriteCreate: return FileMode.OpenOrCreate;
        case OpenMode.Create:
        case OpenMode.CreateAlways:
        case OpenMode.OverwriteForWrite: return FileMode.Create;
        case OpenMode.CreateNewForWrite: return FileMode.CreateNew;
        case OpenMode.Append: return FileMode.Append;
        default: return FileMode.Open;
      }
    }

    private static FileAccess ToAccess(OpenMode mode)
    {
      switch (mode)
      {
        case OpenMode.Read:
        case OpenMode.ReadOnly:
        case OpenMode.OpenRead:
        case OpenMode.OpenReadShared:
        case OpenMode.OpenForReadExisting:
        case OpenMode.OpenForReadAfterFilterDoesOwnWrite: return FileAccess.Read;
        case OpenMode.CreateNewForWrite:
        case OpenMode.OverwriteForWrite:
        case OpenMode.Append: return FileAccess.Write;
        default: return FileAccess.ReadWrite;
      }
    }

    /// <summary>
    /// Readers let others read; the shared readers and a reader behind a filter that writes the
    /// same file itself also let others write.
    /// </summary>
    private static FileShare ToShare(OpenMode mode)
    {
      switch (mode)
      {
        case OpenMode.OpenReadShared:
        case OpenMode.OpenForReadAfterFilterDoesOwnWrite: return FileShare.ReadWrite;
        case OpenMode.Read:
        case OpenMode.ReadOnly:
        case OpenMode.OpenRead:
        case OpenMode.OpenForReadExisting: return FileShare.Read;
        default: return FileShare.None;
      }
    }
  }
}
