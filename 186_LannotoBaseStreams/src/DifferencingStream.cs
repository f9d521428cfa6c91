using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Lannoto.Contracts.Data.InstantBoot;

namespace Lannoto.Base.Streams
{
  /// <summary>
  /// Copy-on-write layer over a disk image that must not change (a backup being booted). Reads
  /// come from the base stream until a block is first written; that block is then copied into the
  /// diff file and read and written there. The length is the base stream's and does not change.
  ///
  /// Merge writes the disk into a restore stream set with SetRestoreStream: first the base (unless
  /// the restore stream already holds it), then every changed block, again for blocks written
  /// while the merge runs. When no change is left the restore stream becomes the disk: reads and
  /// writes go straight to it from then on, and MergeState is Finished.
  /// </summary>
  public class DifferencingStream : Stream
  {
    public const int DefaultBlockSize = 2 * 1024 * 1024;

    private readonly object sync = new object();
    private readonly Stream baseStream;
    private readonly bool leaveOpen;
    private readonly int blockSize;
    private readonly long length;
    private readonly FileStream diffStream;

    // Block index -> offset of the block's copy in the diff file.
    private readonly Dictionary<long, long> blockOffsets = new Dictionary<long, long>();
    // Blocks changed and not yet written into the restore stream by the running merge.
    private readonly HashSet<long> unmergedBlocks = new HashSet<long>();

    private long position;

    private Stream restoreStream;
    private bool leaveRestoreStreamOpen;
    private bool restoreStreamReady;
    private bool switchedToRestoreStream;

    private Thread mergeThread;
    private volatile MergeProcessState mergeState = MergeProcessState.Idle;
    private Exception mergeException;
    private long parentBytesCopied;
    private long blocksMerged;
    private long blocksToMerge;

    private bool disposed;

    /// <param name="baseStream">The disk underneath; read only, never written.</param>
    /// <param name="diffPath">The file that takes the changed blocks; made anew.</param>
    /// <param name="leaveOpen">Whether the base stream stays open when this stream is disposed.</param>
    /// <param name="blockSize">The unit in which blocks are copied on first write.</param>
    public DifferencingStream(Stream baseStream, string diffPath, bool leaveOpen, int blockSize = DefaultBlockSize)
    {
      if (baseStream == null)
      {
        throw new ArgumentNullException(nameof(baseStream));
      }

      if (diffPath == null)
      {
        throw new ArgumentNullException(nameof(diffPath));
      }

      if (blockSize <= 0)
      {
        throw new ArgumentOutOfRangeException(nameof(blockSize));
      }

      if (!baseStream.CanRead || !baseStream.CanSeek)
      {
        throw new ArgumentException("The base stream must be readable and seekable", nameof(baseStream));
      }

      this.baseStream = baseStream;
      this.leaveOpen = leaveOpen;
      this.blockSize = blockSize;
      length = baseStream.Length;
      diffStream = new FileStream(diffPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
    }

    public override bool CanRead => !disposed;

    public override bool CanSeek => !disposed;

    public override bool CanWrite => !disposed;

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
        {
          throw new ArgumentOutOfRangeException(nameof(value));
        }

        position = value;
      }
    }

    public MergeProcessState MergeState => mergeState;

    /// <summary>
    /// What stopped the merge when MergeState is Error.
    /// </summary>
    public Exception MergeException
    {
      get
      {
        lock (sync)
        {
          return mergeException;
        }
      }
    }

    /// <summary>
    /// How far the merge is, from 0 to 1: the bytes copied so far over all it has to copy (the
    /// base, unless the restore stream held it already, and each changed block once per change).
    /// </summary>
    public double MergeProgress()
    {
      lock (sync)
      {
        switch (mergeState)
        {
          case MergeProcessState.Idle:
            return 0;
          case MergeProcessState.Finished:
            return 1;
        }

        double total = (double)blocksToMerge * blockSize + (restoreStreamReady ? 0 : length);
        double done = (double)blocksMerged * blockSize + (restoreStreamReady ? 0 : parentBytesCopied);
        return total <= 0 ? 0 : Math.Min(1, done / total);
      }
    }

    /// <summary>
    /// Sets the stream that Merge writes the disk into.
    /// </summary>
    /// <param name="leaveOpen">Whether the restore stream stays open when it is cleared or this stream is disposed.</param>
    /// <param name="providedStreamReady">Whether the restore stream holds the base disk already, so only the changes are merged.</param>
    public void SetRestoreStream(Stream stream, bool leaveOpen, bool providedStreamReady)
    {
      if (stream == null)
      {
        throw new ArgumentNullException(nameof(stream));
      }

      if (!stream.CanWrite || !stream.CanSeek || !stream.CanRead)
      {
        throw new ArgumentException("The restore stream must be readable, writable and seekable", nameof(stream));
      }

      lock (sync)
      {
        CheckDisposed();
        ReleaseRestoreStream();
        restoreStream = stream;
        leaveRestoreStreamOpen = leaveOpen;
        restoreStreamReady = providedStreamReady;
        mergeState = MergeProcessState.Idle;
      }
    }

    /// <summary>
    /// Lets go of the restore stream (after a failed merge, before another try). Not while a
    /// merge runs, nor once the restore stream has become the disk.
    /// </summary>
    public void ClearRestoreStream()
    {
      lock (sync)
      {
        CheckDisposed();
        ReleaseRestoreStream();
        mergeState = MergeProcessState.Idle;
      }
    }

    /// <summary>
    /// Starts the merge into the restore stream in the background; MergeState, MergeProgress()
    /// and MergeException tell how it goes.
    /// </summary>
    public void Merge()
    {
      lock (sync)
      {
        CheckDisposed();
        if (restoreStream == null)
        {
          throw new InvalidOperationException("No restore stream to merge into");
        }

        if (IsMerging || switchedToRestoreStream)
        {
          throw new InvalidOperationException("The merge has already started");
        }

        unmergedBlocks.Clear();
        unmergedBlocks.UnionWith(blockOffsets.Keys);
        blocksToMerge = unmergedBlocks.Count;
        blocksMerged = 0;
        parentBytesCopied = 0;
        mergeException = null;
        mergeState = restoreStreamReady ? MergeProcessState.MergingChanges : MergeProcessState.CopyingParent;

        mergeThread = new Thread(MergeWorker) { IsBackground = true, Name = "DifferencingStream merge" };
        mergeThread.Start();
      }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
      CheckArguments(buffer, offset, count);
      lock (sync)
      {
        CheckDisposed();
        if (switchedToRestoreStream)
        {
          restoreStream.Position = position;
          int read = ReadFully(restoreStream, buffer, offset, (int)Math.Max(0, Math.Min(count, length - position)));
          position += read;
          return read;
        }

        int total = (int)Math.Max(0, Math.Min(count, length - position));
        int done = 0;
        while (done < total)
        {
          long block = position / blockSize;
          int inBlock = (int)(position % blockSize);
          int chunk = Math.Min(total - done, blockSize - inBlock);

          long blockOffset;
          if (blockOffsets.TryGetValue(block, out blockOffset))
          {
            diffStream.Position = blockOffset + inBlock;
            ReadFully(diffStream, buffer, offset + done, chunk);
          }
          else
          {
            ReadBase(position, buffer, offset + done, chunk);
          }

          position += chunk;
          done += chunk;
        }

        return total;
      }
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
      CheckArguments(buffer, offset, count);
      lock (sync)
      {
        CheckDisposed();
        if (position + count > length)
        {
          throw new IOException("Attempted to write past the end of the disk");
        }

        if (switchedToRestoreStream)
        {
          restoreStream.Position = position;
          restoreStream.Write(buffer, offset, count);
          position += count;
          return;
        }

        int done = 0;
        while (done < count)
        {
          long block = position / blockSize;
          int inBlock = (int)(position % blockSize);
          int chunk = Math.Min(count - done, blockSize - inBlock);

          long blockOffset;
          if (!blockOffsets.TryGetValue(block, out blockOffset))
          {
            blockOffset = CopyBlockToDiff(block);
          }

          diffStream.Position = blockOffset + inBlock;
          diffStream.Write(buffer, offset + done, chunk);

          // A block written while the merge runs is merged (again) before it finishes.
          if (IsMerging && unmergedBlocks.Add(block))
          {
            blocksToMerge++;
          }

          position += chunk;
          done += chunk;
        }
      }
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
      CheckDisposed();
      long newPosition;
      switch (origin)
      {
        case SeekOrigin.Begin:
          newPosition = offset;
          break;
        case SeekOrigin.Current:
          newPosition = position + offset;
          break;
        case SeekOrigin.End:
          newPosition = length + offset;
          break;
        default:
          throw new ArgumentOutOfRangeException(nameof(origin));
      }

      if (newPosition < 0)
      {
        throw new IOException("Attempted to seek before the beginning of the stream");
      }

      position = newPosition;
      return position;
    }

    public override void Flush()
    {
      lock (sync)
      {
        CheckDisposed();
        diffStream.Flush();
        if (switchedToRestoreStream)
        {
          restoreStream.Flush();
        }
      }
    }

    public override void SetLength(long value)
    {
      throw new NotSupportedException("The disk's length is fixed");
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        Thread runningMerge;
        lock (sync)
        {
          if (disposed)
          {
            return;
          }

          // The merge worker stops at its next step once it sees this.
          disposed = true;
          runningMerge = mergeThread;
        }

        runningMerge?.Join();

        lock (sync)
        {
          diffStream.Dispose();
          if (restoreStream != null && !leaveRestoreStreamOpen)
          {
            restoreStream.Dispose();
          }

          restoreStream = null;
          if (!leaveOpen)
          {
            baseStream.Dispose();
          }
        }
      }

      base.Dispose(disposing);
    }

    private bool IsMerging =>
      mergeState == MergeProcessState.CopyingParent || mergeState == MergeProcessState.MergingChanges;

    private void MergeWorker()
    {
      try
      {
        if (mergeState == MergeProcessState.CopyingParent)
        {
          var buffer = new byte[blockSize];
          for (long blockStart = 0; blockStart < length; blockStart += blockSize)
          {
            lock (sync)
            {
              CheckDisposed();
              int size = (int)Math.Min(blockSize, length - blockStart);
              ReadBase(blockStart, buffer, 0, size);
              restoreStream.Position = blockStart;
              restoreStream.Write(buffer, 0, size);
              parentBytesCopied += size;
            }
          }

          lock (sync)
          {
            mergeState = MergeProcessState.MergingChanges;
          }
        }

        var blockBuffer = new byte[blockSize];
        while (true)
        {
          lock (sync)
          {
            CheckDisposed();
            if (unmergedBlocks.Count == 0)
            {
              // Nothing is left unmerged and writes wait on this lock, so the restore stream
              // holds the whole disk from here on.
              restoreStream.Flush();
              switchedToRestoreStream = true;
              mergeState = MergeProcessState.Finished;
              return;
            }

            long block = unmergedBlocks.First();
            int size = BlockLength(block);
            diffStream.Position = blockOffsets[block];
            ReadFully(diffStream, blockBuffer, 0, size);
            restoreStream.Position = block * blockSize;
            restoreStream.Write(blockBuffer, 0, size);
            unmergedBlocks.Remove(block);
            blocksMerged++;
          }
        }
      }
      catch (Exception ex)
      {
        lock (sync)
        {
          mergeException = ex;
          mergeState = MergeProcessState.Error;
        }
      }
    }

    private void ReleaseRestoreStream()
    {
      if (IsMerging)
      {
        throw new InvalidOperationException("The merge is running");
      }

      if (switchedToRestoreStream)
      {
        throw new InvalidOperationException("The restore stream has become the disk");
      }

      if (restoreStream != null && !leaveRestoreStreamOpen)
      {
        restoreStream.Dispose();
      }

      restoreStream = null;
    }

    /// <summary>
    /// Appends a copy of the block as the base holds it to the diff file; returns its offset there.
    /// </summary>
    private long CopyBlockToDiff(long block)
    {
      int size = BlockLength(block);
      var data = new byte[size];
      ReadBase(block * blockSize, data, 0, size);

      long blockOffset = diffStream.Length;
      diffStream.Position = blockOffset;
      diffStream.Write(data, 0, size);
      blockOffsets[block] = blockOffset;
      return blockOffset;
    }

    private int BlockLength(long block)
    {
      return (int)Math.Min(blockSize, length - block * blockSize);
    }

    /// <summary>
    /// Reads from the base; what the base cannot give reads as zeros.
    /// </summary>
    private void ReadBase(long basePosition, byte[] buffer, int offset, int count)
    {
      baseStream.Position = basePosition;
      int read = ReadFully(baseStream, buffer, offset, count);
      if (read < count)
      {
        Array.Clear(buffer, offset + read, count - read);
      }
    }

    private static int ReadFully(Stream stream, byte[] buffer, int offset, int count)
    {
      int total = 0;
      while (total < count)
      {
        int read = stream.Read(buffer, offset + total, count - total);
        if (read <= 0)
        {
          break;
        }

        total += read;
      }

      return total;
    }

    private static void CheckArguments(byte[] buffer, int offset, int count)
    {
      if (buffer == null)
      {
        throw new ArgumentNullException(nameof(buffer));
      }

      if (offset < 0 || count < 0 || offset + count > buffer.Length)
      {
        throw new ArgumentOutOfRangeException(nameof(count));
      }
    }

    private void CheckDisposed()
    {
      if (disposed)
      {
        throw new ObjectDisposedException(nameof(DifferencingStream));
      }
    }
  }
}
