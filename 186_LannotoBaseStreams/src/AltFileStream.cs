using System;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using Lannoto.Base.IO;
using Microsoft.Win32.SafeHandles;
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
      Append,
      CreateIfMissingAndPreserveExisting,
      // Backup reads of a source file that its owner (a running VM) keeps open for writing;
      // the Windows backup semantics have no counterpart here, so they read the file shared.
      OpenTrueSystemBackupRead,
      OpenSemanticIncrementalRead,
      OpenSemanticSystemBackupRead
    }

    private readonly int bufferSize = DefaultBufferSize;
    private bool writeRetries;
    private bool resumeRequired;
    private long bytesWritten;

    public AltFileStream(string path, OpenMode mode, ILogProvider logger = null, StreamOptions options = null)
      : this(path, ToFileMode(mode), ToAccess(mode), ToShare(mode), options, logger)
    {
    }

    private AltFileStream(string path, FileMode mode, FileAccess access, FileShare share, StreamOptions options, ILogProvider logger)
      : base(FileOp.Open(path, mode, access, share, options != null && options.WriteThrough ? FileOp.FileAttrib.WriteThrough : FileOp.FileAttrib.Normal), access, DefaultBufferSize)
    {
      // With NetworkWriteRetries a failed write does not throw: it marks the stream as needing a
      // resume (see ResumeRequired), and the writer replays from ResumeOffset after Resume.
      writeRetries = options != null && options.NetworkWriteRetries;
      logger?.Trace(GetType().Name, $"Opened {path} [{mode}, {access}, share {share}]");
    }

    /// <summary>
    /// Plain FileStream open, without options or write retries.
    /// </summary>
    public AltFileStream(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize)
      : base(FileOp.Open(path, mode, access, share, FileOp.FileAttrib.Normal), access, bufferSize)
    {
      this.bufferSize = bufferSize;
    }

    /// <summary>
    /// Stream position after the last write that succeeded; it stays put once a write has failed,
    /// until Resume.
    /// </summary>
    protected long FlushPosition { get; private set; }

    public override void Write(byte[] array, int offset, int count)
    {
      // While a resume is pending, writes are dropped: they are replayed after Resume.
      if (resumeRequired)
      {
        return;
      }
      try
      {
        base.Write(array, offset, count);
        bytesWritten += count;
        FlushPosition = Position;
      }
      catch (IOException) when (writeRetries)
      {
        resumeRequired = true;
      }
    }

    /// <summary>
    /// True after a write failed with write retries on; cleared by Resume.
    /// </summary>
    public bool ResumeRequired()
    {
      return resumeRequired;
    }

    /// <summary>
    /// Offset from which the writer must replay its data after a failed write.
    /// </summary>
    public virtual long ResumeOffset()
    {
      return FlushPosition;
    }

    /// <summary>
    /// Goes back to the end of the data written successfully, so writing can go on from there.
    /// </summary>
    public void Resume()
    {
      resumeRequired = false;
      Seek(FlushPosition, SeekOrigin.Begin);
    }

    /// <summary>
    /// From now on failed writes throw again; used once all data has arrived.
    /// </summary>
    public void DisableWriteRetries()
    {
      writeRetries = false;
    }

    public SafeFileHandle GetStreamHandle()
    {
      // Reading the handle flushes the stream's buffer first, so the handle sees all writes.
      return SafeFileHandle;
    }

    public int GetBufferSize()
    {
      return bufferSize;
    }

    /// <summary>
    /// Bytes written through this stream since it was opened.
    /// </summary>
    public long GetBytesWritten()
    {
      return bytesWritten;
    }

    /// <summary>
    /// Sets the file's last write time; call it after the last write, which would change it again.
    /// </summary>
    public void SetWriteFileTime(FILETIME fileTime)
    {
      Flush();
      File.SetLastWriteTime(Name, FileTime.FileTime2DateTime(fileTime));
    }

    private static FileMode ToFileMode(OpenMode mode)
    {
      switch (mode)
      {
        case OpenMode.ReadWriteCreate:
        case OpenMode.CreateIfMissingAndPreserveExisting: return FileMode.OpenOrCreate;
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
        case OpenMode.OpenForReadAfterFilterDoesOwnWrite:
        case OpenMode.OpenTrueSystemBackupRead:
        case OpenMode.OpenSemanticIncrementalRead:
        case OpenMode.OpenSemanticSystemBackupRead: return FileAccess.Read;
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
        case OpenMode.OpenForReadAfterFilterDoesOwnWrite:
        case OpenMode.OpenTrueSystemBackupRead:
        case OpenMode.OpenSemanticIncrementalRead:
        case OpenMode.OpenSemanticSystemBackupRead: return FileShare.ReadWrite;
        case OpenMode.Read:
        case OpenMode.ReadOnly:
        case OpenMode.OpenRead:
        case OpenMode.OpenForReadExisting: return FileShare.Read;
        default: return FileShare.None;
      }
    }
  }
}
