/*
 * Serializes access to a file across processes by holding an open handle on a separate lock file,
 * whose path comes from an IFileLockerPathProvider. Lock opens that lock file with the requested
 * access and sharing modes. While the open fails with a sharing violation it retries after
 * randomized waits, until the Deadline runs out. The open handle is kept in Stream: Unlock closes
 * it and, with AutoDelete, removes the lock file, while ReLock reopens it with the modes of the
 * last successful Lock. An instance holds at most one lock at a time, so Lock must be followed by
 * Unlock or Dispose before locking again.
 */
using System;
using System.IO;
using System.Reflection;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Resources.Strings;

namespace Lannoto.Base.Streams
{
  public class FileLocker : ILocked, IDisposable
  {
    public readonly string FilePath;
    /// <summary>
    /// When true, Lock deletes an existing lock file before its first attempt and Unlock deletes it
    /// after closing; failures of either deletion are ignored.
    /// </summary>
    public bool AutoDelete;
    public readonly IFileLockerPathProvider FileLockerPathProvider;
    public readonly string LockFilePath;
    public readonly ILogProvider Logger;
    /// <summary>
    /// Only suppresses the trace written when Lock times out; the timeout exception is still
    /// thrown.
    /// </summary>
    public bool SuppressErrorLogging;
    public bool TerseLogging;

    public Stream Stream { get; private set; }
    public DateTime LockObtainedTime { get; private set; }
    /// <summary>
    /// Set only after a successful open and not cleared by Unlock, which is what lets ReLock repeat
    /// the last lock.
    /// </summary>
    public Params LastLockParams { get; private set; }

    public static TimeSpan DefaultMinRetryInterval = TimeSpan.FromSeconds(2);
    public static TimeSpan DefaultMaxRetryInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Per-instance copies of the static defaults taken at construction, so later changes to the
    /// statics do not affect existing lockers.
    /// </summary>
    public TimeSpan MinRetryInterval = DefaultMinRetryInterval;
    public TimeSpan MaxRetryInterval = DefaultMaxRetryInterval;
    private static readonly Random Rand = new Random(); // Instance reused; not thread-safe

    public FileLocker(string filePath, bool autoDelete, IFileLockerPathProvider fileLockerPathProvider = null, ILogProvider logProvider = null)
    {
      if (string.IsNullOrEmpty(value: filePath))
      {
        throw new ArgumentNullException(nameof(filePath), message: "File path is required");
      }

      FilePath = filePath;
      AutoDelete = autoDelete;
      FileLockerPathProvider = fileLockerPathProvider ?? FileLockerPathProviderSimple.Instance;
      LockFilePath = FileLockerPathProvider.GetLockFilePath(filePath);
      Logger = logProvider ?? BlankLogProvider.Instance;
    }

    public FileLocker(string filePath, bool autoDelete, ILogProvider logProvider)
      : this(filePath, autoDelete, fileLockerPathProvider: null, logProvider: logProvider)
    {
    }

    /// <summary>
    /// Calculate retry interval using the entire range defined by MinRetryInterval and
    /// MaxRetryInterval to avoid pathological cases of too short intervals.
    /// </summary>
    private TimeSpan GetRetryInterval()
    {
      // The tick span is cast under checked, so a span beyond int.MaxValue ticks (about 214
      // seconds) throws OverflowException. With the defaults it is 3 s = 30,000,000 ticks, and
      // Next picks 0 up to range - 1, giving a wait from 2 s to just under 5 s. Equal Min and Max
      // give exactly Min.
      var range = checked((int)(MaxRetryInterval.Ticks - MinRetryInterval.Ticks));
      int rand;
      // Rand is shared by all instances, so each draw is serialized by locking on the Random
      // object itself.
      lock (Rand)
      {
        rand = Rand.Next(maxValue: range);
      }
      return TimeSpan.FromTicks(rand + MinRetryInterval.Ticks);
    }

    public Stream Lock(FileAccess fileAccess, FileShare fileShare, Deadline deadline = null)
    {
      var path = TerseLogging ? ToString() : LockFilePath;

      Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Locking: {path} [{fileAccess}]");

      // A second Lock before Unlock throws instead of opening another handle and losing the first.
      if (Stream != null) throw new InvalidOperationException(message: "Already locked: " + path);

      // Create the locks folder if it doesn't exist
      try
      {
        FolderOp.Create(Paths.GetDirectoryName(LockFilePath));
      }
      catch (Exception e) when (e.Message.StartsWith("ALTERR_BASE_FOLDEROP_001") && e.InnerException != null && e.InnerException.Message.StartsWith($"[{CommonStrings.WindowsError} 183]"))
      {
          // (AHC-133c) We need to ignore errors while creating our locks folder as on rare (unknown) conditions this may fail due to some of our other components having created that folder post this component's non-existence check -> post existence check while this component gets the error
          Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Ignoring error while creating locks folder: ", e);
      }

      // Without a deadline, Lock retries indefinitely.
      deadline = deadline ?? Deadline.Infinite;
      var startTime = DateTime.UtcNow;

      // Delete stale lock first
      if (AutoDelete && FileOp.Exists(LockFilePath))
      {
        // Runs at most once per Lock, before any open attempt; a failed delete is logged and
        // ignored, and the loop below then waits for whoever still holds the file.
        try
        {
          if (!TerseLogging)
          {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Deleting lock that is potentially stale");
          }

          FileOp.SafeDelete(LockFilePath);

          if (!TerseLogging)
          {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Deleted lock");
          }
        }
        catch (Exception e)
        {
          Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "IGNORING: Lock could not be deleted", e);
        }
      }

      while (true)
      {
        // Any failure other than the sharing-violation code caught below leaves Lock immediately,
        // without retrying.
        try
        {
          // Using FileMode.OpenOrCreate instead of FileMode.Create since if this second process
          // gets the lock, we want to ensure the locker process still finds the lock (and can
          // remove it).
          Stream = new CompatibleFileStream(LockFilePath, FileMode.OpenOrCreate, fileAccess, fileShare, default(FileOp.FileAttrib), this.Logger);

          LockObtainedTime = DateTime.UtcNow;
          var lockObtainDuration = LockObtainedTime - startTime;
          LastLockParams = new Params(fileAccess, fileShare);

          Logger.Trace(this, MethodBase.GetCurrentMethod(), TerseLogging
            ? string.Format("Locked ({0})", lockObtainDuration)
            : $"Locked {this} (Obtain lock duration: {lockObtainDuration}) [{fileAccess}]");
          return Stream;
        } 
        catch (Exception ex) when (ex.Message.StartsWith("ALTERR_BASE_FILEOP_034")) // Sharing violation => someone else locked the file
        {
          var retryInterval = GetRetryInterval();
          
          try
          {
            // Logging is guarded so that a failure while building the retry message cannot end the
            // retry loop.
            Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Retrying in <= {retryInterval}: {ex.InnerException?.Message}");
          }
          catch (Exception e)
          {
            Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Retrying lock; failed to access inner exception: ", e);
          }

          // Once SleepAtMost reports the deadline reached, the attempt ends with an
          // OperationTimeout LannotoIOException.
          if (!deadline.SleepAtMost(retryInterval))
          {
            if (!SuppressErrorLogging)
            {
              Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Timed out while attempting to lock the file", ex);
            }
            throw new LannotoIOException(LannotoIOException.Codes.OperationTimeout, new TimeoutException(),LockFilePath, FilePath);
          }

          // Keep trying ...
        }
      }
    }

    /// <summary>
    /// These wrappers only fix the FileShare mode. The caller's own access defaults to Read for the
    /// shared variants and ReadWrite for the exclusive one.
    /// </summary>
    public Stream LockAllowSharedRead(Deadline deadline = null, FileAccess fileAccess = FileAccess.Read)
    {
      return Lock(fileAccess, FileShare.Read, deadline);
    }

    public Stream LockAllowSharedReadWrite(Deadline deadline = null, FileAccess fileAccess = FileAccess.Read)
    {
      return Lock(fileAccess, FileShare.ReadWrite, deadline);
    }

    public Stream LockExclusive(Deadline deadline = null, FileAccess fileAccess = FileAccess.ReadWrite)
    {
      return Lock(fileAccess, FileShare.None, deadline);
    }
    
    public void Unlock()
    {
      if (Stream != null)
      {
        try
        {
          Logger.Trace(this, MethodBase.GetCurrentMethod(), TerseLogging ? "Unlocking" : $"Unlocking: {this}");
  
          Stream.Close();
          // Cleared only after Close succeeds; if Close throws, Stream stays set, the AutoDelete
          // step is skipped and the exception is rethrown after logging.
          Stream = null;
  
          Logger.Trace(this, MethodBase.GetCurrentMethod(), TerseLogging ? "Unlocked" : $"Unlocked: {this} (Lock duration: {DateTime.UtcNow - LockObtainedTime})");
          // Waits 100 ms after closing, before the lock-file deletion below.
          System.Threading.Thread.Sleep(0x64);
        }
        catch (Exception e)
        {
          Logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed to unlock: " + LockFilePath, e);
          throw;
        }
      }

      if (AutoDelete && FileOp.Exists(LockFilePath))
      {
        try
        {
          FileOp.SafeDelete(LockFilePath);
        }
        catch (Exception)
        {
        }
      }
    }

    /// <summary>
    /// Returns the current stream if the lock is still held; otherwise it locks again with the last
    /// successful FileAccess and FileShare, under the new deadline.
    /// </summary>
    public Stream ReLock(Deadline deadline = null)
    {
      if (LastLockParams == null) throw new InvalidOperationException(message: "Did not find previous successful lock parameters " + this);
      if (Stream == null) return Lock(LastLockParams.FileAccess, LastLockParams.FileShare, deadline);
      return Stream;
    }

    public void Dispose()
    {
      try
      {
        // Every error from Unlock, including a failed Close, is swallowed here.
        Unlock();
      }
      catch (Exception)
      {
      }
    }

    public class Params
    {
      public readonly FileAccess FileAccess;
      public readonly FileShare FileShare;

      public Params(FileAccess fileAccess, FileShare fileShare)
      {
        FileAccess = fileAccess;
        FileShare = fileShare;
      }
    }
    
    public override string ToString()
    {
      return Paths.GetFileName(LockFilePath);
    }
  }
}
