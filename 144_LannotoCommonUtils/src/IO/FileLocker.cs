using System;
using System.IO;
using Lannoto.Common.Tracing;
using Lannoto.Common.Core;
using System.Threading;

namespace Lannoto.Common.Utils.IO
{
    /// <summary>
    /// Performs robust (potentially) inter process file locking. 
    /// </summary>
    public class FileLocker : Releasable
    {
        /// <summary>
        /// If True, this instance will delete the LockFileName file if it exists,
        /// before taking the lock.
        /// </summary>
        public bool AutoDelete;

        /// <summary>
        /// The full path of a lock file.
        /// </summary>
        public readonly string LockFilePath;

        /// <summary>
        /// The filename of the LockFilePath.  Set in constructor.
        /// </summary>
        public readonly string LockFileName;

        /// <summary>
        /// If true, when attempting to lock and it fails, we quiet error logging.
        /// This is set when we aren't sure if the lock will succeeded and so a backup lock will
        /// be attempted.
        /// </summary>
        public bool SuppressErrorLogging;

        /// <summary>
        /// The actual lock object
        /// </summary>
        public Stream Stream { get; protected set; }

        /// <summary>
        /// When a lock fails, we back off for a random amount of time, from this minimum value.
        /// </summary>
        public static TimeSpan DefaultMinRetryInterval = TimeSpan.FromSeconds(2);

        /// <summary>
        /// When a lock fails, we back off for a random amount of time, up to this maximum value.
        /// </summary>
        public static TimeSpan DefaultMaxRetryInterval = TimeSpan.FromSeconds(5);

        /// <summary>
        /// When a lock fails, we back off for a random amount of (time) in this interval.
        /// This may be set by callers.
        /// </summary>
        public TimeSpan MinRetryInterval = DefaultMinRetryInterval;

        /// <summary>
        /// When a lock fails, we back off for a random amount of (time) in this interval.
        /// This may be set by callers.
        /// </summary>
        public TimeSpan MaxRetryInterval = DefaultMaxRetryInterval;

        /// <summary>
        /// Shared by all instances and locked in GetRetryInterval, since Random is not safe for
        /// concurrent use. The random back-off keeps competing processes from retrying in step.
        /// </summary>
        private static readonly Random Rand = new Random();

        /// <summary>
        /// Constructor with the path to the lock file.
        /// </summary>
        /// <param name="lockfilePath">The full path to a lock file.</param>
        /// <param name="autoDelete"></param>
        public FileLocker(string lockfilePath, bool autoDelete)
        {
            // An empty path is rejected as well, also with ArgumentNullException.
            if (string.IsNullOrEmpty(lockfilePath))
            {
                throw new ArgumentNullException("lockfilePath", "File path is required");
            }
            AutoDelete = autoDelete;
            LockFilePath = lockfilePath;
            // LockFileName is only used as the ToString text, which appears in log messages.
            LockFileName = Path.GetFileName(LockFilePath);
        }

        /// <summary>
        /// Releases the lock if it still exists.
        /// </summary>
        public override void Release()
        {
            // Calling Release when not locked skips the close but still applies AutoDelete below.
            if (Stream != null)
            {
                try
                {
                    Tracer.Info("Unlocking: " + this);
                    // Closing the stream is what drops the sharing lock; clearing Stream lets this
                    // instance call Lock again.
                    Stream.Close();
                    Stream = null;
                    Tracer.Info( $"Unlocked: {this} (Lock duration: {DateTime.UtcNow - LockObtainedTime})");
                    //Sleep briefly to reduce chance of dead locks exponentiating
                    Thread.Sleep(100);
                }
                catch (Exception ex)
                {
                    Tracer.Fatal("Failed to unlock: " + LockFilePath, ex);
                    throw;
                }
            }
            // This runs even when no stream was open, so a Release on an unlocked instance can
            // still remove the file.
            if (AutoDelete && File.Exists(LockFilePath))
            {
                //on the take we deleted the existing file because we wanted this specific lock to succeed.
                //try to delete the lock file, but ignore errors since it might be in use or others might be interested in taking the lock
                //The next lock attempt will try again to cleanup the file.
                try { File.Delete(LockFilePath); }
                catch (Exception) { }
            }
        }

        public override string ToString()
        {
            return LockFileName;
        }

        public DateTime LockObtainedTime { get; private set; }

        public Params LastLockParams { get; private set; }

        /// <summary>
        /// This is generic locking method.  Callers can provide derived instances of FileLocker to provide Lock and Release behavior.
        /// 
        /// Opens a FileStream on the lock file with the requested access and sharing, retrying
        /// until the deadline in the case that another process holds the lock.
        /// </summary>
        /// <param name="deadline">A deadline of now + TimeSpan.FromSeconds(1) times out in 1 second.</param>
        /// <returns>A FileStream lock object to use when accessing the File.</returns>
        public virtual Stream Lock(FileAccess fileAccess, FileShare fileShare, Deadline deadline = null)
        {
            Tracer.Info($"Locking: {LockFilePath} [{fileAccess}]");
            // One lock per instance: Release must run before Lock is called again, even with the
            // same parameters.
            if (Stream != null)
            {
                throw new InvalidOperationException("Already locked: " + LockFilePath);
            }

            //Create directory if does not exist
            var directory = Path.GetDirectoryName(LockFilePath);
            // This does nothing when the folder exists. It is needed so the lock file can be
            // created in a folder that does not exist yet.
            Directory.CreateDirectory(directory);

            deadline = deadline ?? Deadline.Infinite;
            var startLockTime = DateTime.UtcNow;

            // A failed delete is only logged. The retry loop below still waits for whoever holds
            // the file.
            if (AutoDelete && File.Exists(LockFilePath))
            {
                //on the take we deleted the existing file because we wanted this specific lock to succeed.
                //try to delete the lock file, but ignore errors since it might be in use or others might be interested in taking the lock
                //The next lock attempt will try again to cleanup the file.
                try
                {
                    Tracer.Debug("Deleting lock that is potentially stale");
                    File.Delete(LockFilePath);
                    Tracer.Debug("Deleted lock");
                }
                catch (Exception ex)
                {
                    Tracer.Warn("IGNORING: Lock could not be deleted", ex);
                }
            }

            while (true)
            {
                try
                {
                    // OpenOrCreate means the file's contents never matter; exclusion comes only
                    // from the FileShare of each open handle. For example, an exclusive lock
                    // (FileShare.None) fails while any other handle is open, while several Read
                    // locks with FileShare.Read can be held at once.
                    Stream = new FileStream(LockFilePath, FileMode.OpenOrCreate, fileAccess, fileShare, 4096, FileOptions.None);
                    LockObtainedTime = DateTime.UtcNow;
                    var lockDuration = LockObtainedTime - startLockTime;
                    // This is recorded only after a successful open, so ReLock always repeats a
                    // combination that once worked.
                    LastLockParams = new Params(fileAccess, fileShare);
                    Tracer.Info($"Locked {this} (Obtain lock duration: {lockDuration}) [{fileAccess}]");
                    break;
                }
                catch (IOException ex)
                {
                    //Sharing Violation (either because of another read/writer maybe a server talking to the db too)
                    //We want to retry for several seconds to see if the lock frees up.
                    //We sleep a bit between attempts.
                    if (ex.HResult == -2147024864 || ex.HResult == 11)
                    {
                        // Only the two HResult values tested above are retried. Any other
                        // IOException is rethrown at once, without waiting.
                        TimeSpan lockRetryInterval = GetRetryInterval();
                        Tracer.Warn($"Retrying in <= {lockRetryInterval}: {ex.Message}");
                        // When SleepAtMost returns false, retrying ends with a TimeoutException.
                        // SuppressErrorLogging hides only the fatal log, never the exception.
                        if (!deadline.SleepAtMost(lockRetryInterval))
                        {
                            if (!SuppressErrorLogging)
                            {
                                Tracer.Fatal("Timed out while attempting to lock the file", ex);
                            }
                            throw new TimeoutException();
                        }
                        continue;
                    }
                    throw;
                }
            }

            return Stream;
        }

        /// <summary>
        /// Immutable snapshot of the access and sharing used by the last successful Lock.
        /// </summary>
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

        /// <summary>
        /// FileShare.Read admits other readers, but any other open that asks for write access fails
        /// until Release.
        /// </summary>
        public virtual Stream LockAllowSharedRead
            (Deadline deadline = null, FileAccess fileAccess = FileAccess.Read)
        {
            return Lock(fileAccess, FileShare.Read, deadline);
        }

        /// <summary>
        /// Other handles may read and write the file while this lock is held.
        /// </summary>
        public virtual Stream LockAllowSharedReadWrite(Deadline deadline = null, FileAccess fileAccess = FileAccess.Read)
        {
            return Lock(fileAccess, FileShare.ReadWrite, deadline);
        }

        /// <summary>
        /// Obtains an exclusive lock on the lock file,
        /// which locks out all other readers and writers.
        /// </summary>
        /// <param name="deadline"></param>
        /// <returns></returns>
        public virtual Stream LockExclusive(Deadline deadline = null, FileAccess fileAccess = FileAccess.ReadWrite)
        {
            return Lock(fileAccess, FileShare.None, deadline);
        }

        /// <summary>
        /// This locks using the previously successful lock params.
        /// If the lock is still held, this is a no-op.
        /// </summary>
        public virtual Stream ReLock(Deadline deadline = null)
        {
            // This fails if no Lock has ever succeeded on this instance. If the lock is still
            // held, the open stream is returned unchanged.
            if (LastLockParams == null)
            {
                throw new InvalidOperationException("Did not find previous successful lock parameters " + this);
            }
            if (Stream == null)
            {
                return Lock(LastLockParams.FileAccess, LastLockParams.FileShare, deadline);
            }
            return Stream;
        }

        private TimeSpan GetRetryInterval()
        {
            //Convert ticks to an integer to pick a random value in the interval.
            int range = checked((int)(MaxRetryInterval.Ticks - MinRetryInterval.Ticks));
            var r = 0;
            lock (Rand)
            {
                r = Rand.Next(range);
            }
            
            // The result lies in [Min, Max). With the defaults this is 2 s plus up to 30,000,000
            // ticks, so 2 s to just under 5 s.
            return TimeSpan.FromTicks(r + MinRetryInterval.Ticks);
        }
    }
}
