using System;
using System.IO;
using System.Threading;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Base.IO {
    /// <summary>
    /// An implementation of a classic lockfile that forces allows a process to lock a shared resource using file openness.
    /// Does not refresh.
    /// </summary>
    public class LockFile {
        /// <summary>
        /// Never null; the constructor falls back to BlankLogProvider so calls need no checks.
        /// </summary>
        private readonly ILogProvider logger;

        private Microsoft.Win32.SafeHandles.SafeFileHandle lockFileHandle;

        private readonly string typeName;

        #region Properties

        private string LockFilePath { get; set; }

        #endregion Properties

        #region Constructors

        public LockFile(string lockFilePath, ILogProvider logger = null) {
            LockFilePath = lockFilePath;
            this.logger = logger ?? new BlankLogProvider(); ;
            typeName = GetType().FullName;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Tries to acquire a lock by opening and obtaining a handle on a predefined lock file.
        /// Exceptions triggered are suppressed and will just evaluate that the lock was unavailable in the return.
        /// Such suppressed exceptions are flagged in the logs.
        /// </summary>
        /// <returns>A boolean value evaluating if a lock was obtained.</returns>
        public bool AcquireLock() {
            try {
                logger.Trace(typeName, "Attempting to acquire lock on " + LockFilePath);
                // FileShare.None is what makes the claim exclusive: a second opener fails while
                // this handle stays open, and that failure is reported as false.
                lockFileHandle = FileOp.Open(LockFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, FileOp.FileAttrib.CompressedAndEncrypted);
                // An invalid handle without an exception still counts as not acquired and falls
                // through to false.
                if (!lockFileHandle.IsInvalid) {
                    logger.Trace(typeName, "Lock acquired succesfully on " + LockFilePath);
                    return true;
                }
            } catch (Exception e) {
                logger.Trace(typeName, "An exception was thrown while trying to acquire lock file on " + LockFilePath, e);
            }

            logger.Trace(typeName, "Unable to acquire lock file on " + LockFilePath);

            return false;
        }

        /// <summary>
        /// Releases a lock by ensuring the file handle is closed then deleting the lockfile.
        /// Exceptions triggered are suppressed and used to evaluate if the lock has been succesfully released.
        /// </summary>
        public void ReleaseLock() {
            logger.Trace(typeName, "Attempting to release lock on " + LockFilePath);

            try {
                // Skips the close when no lock was acquired, yet the delete below still runs, so a
                // release also clears a file left behind by another process.
                if (lockFileHandle != null && !lockFileHandle.IsInvalid) {
                    // The handle must be closed before the delete below, since the open handle
                    // itself blocks deletion of the file.
                    lockFileHandle.Close();
                    lockFileHandle.SetHandleAsInvalid();
                    // Gives the file system a moment after closing before the delete is attempted.
                    Thread.Sleep(100);
                }

                if (FileOp.Exists(LockFilePath)) {
                    FileOp.SafeDelete(LockFilePath);
                }
            } catch (Exception e) {
                logger.Trace(typeName, "An exception was thrown while trying to delete the LockFile: " + LockFilePath, e);
            }
        }

        /// <summary>
        /// If a lock file exists at the predefined file path: the first attempt is made to delete the file.
        /// Return value is based on succesfully deleting the file or not.
        /// In case of an existing but stale lock file, it will be deleted and the method will return False.
        /// </summary>
        /// <returns>Boolean value representing if an active (and not stale) lock exists.</returns>
        public bool IsLockActive() {
            // A leftover file that can still be deleted means no process holds it open; a failed
            // delete lands in the catch and is read as a live lock.
            try {
                if (FileOp.Exists(LockFilePath)) {
                    FileOp.SafeDelete(LockFilePath);
                    logger.Trace(typeName, "Stale lock detected; now succesfully deleted");
                    return false;
                }
                logger.Trace(typeName, "No lock was found at " + LockFilePath);
                return false;
            } catch (Exception e) {
                logger.Trace(typeName, $"An exception was encountered while checking the lock file: " + LockFilePath, e);
                //Exceptions like UnauthorizedAccess will suggest active locks
                return true;
            }
        }

        #endregion Methods
    }
}
