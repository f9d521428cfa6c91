/*
 * Copies a file between a shared location and a working location, and marks the shared file as
 * taken by renaming it to its full path plus ".locked". CopyAndLockSourceFile copies the original
 * out and then renames it. CopySourceLockedFile reads it out whether or not it has been renamed.
 * CopyAndUnlockDestinationFile writes a copy back under the plain name and moves the ".locked"
 * file aside as a ".bck" backup. UnlockFile undoes the rename without copying. The ".locked" name
 * is the only shared state, so every caller that tests for it must build exactly the same name.
 */
using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Logging;
using System;
using System.IO;
using System.Reflection;
namespace Lannoto.Providers.BackupData.Helpers
{
    public class FileTransferLocker : IFileTransferLocker
    {
        private readonly ILogProvider _logger;

        public FileTransferLocker(ILogProvider logger)
        {
            // A null logger is replaced by a BlankLogProvider, so every method below can call
            // Trace without checking for null.
            this._logger = logger ?? new BlankLogProvider();
        }

        public void CopyAndLockSourceFile(string sourceFileLocation, string destinationFileLocation, bool lockAfterTransfer = true)
        {
            string lockedFilePath = this.GetLockedFilePath(sourceFileLocation);
            // A missing source gets one of three messages. A ".locked" sibling means the file is
            // checked out. An existing folder means only the file is gone. Otherwise the default
            // not-found text stays, which covers a missing folder. The locked check runs first, so
            // it wins even when the folder is also missing.
            if (!FileOp.Exists(sourceFileLocation))
            {
                string message = $"The source file could not be found at {sourceFileLocation}";
                if (FileOp.Exists(lockedFilePath))
                {
                    message = $"The source file is locked: {sourceFileLocation}";
                }
                else if (FolderOp.Exists(Paths.GetDirectoryName(sourceFileLocation)))
                {
                    message = $"The source file is currently unavailable: {sourceFileLocation}";
                }
                this._logger.Trace(MethodBase.GetCurrentMethod().Name, message);
                throw new FileNotFoundException(message);
            }
            // This is reached only when the source exists. Having both the plain and the ".locked"
            // name present is treated as a conflict and raised as an IOException before anything
            // is copied.
            if (FileOp.Exists(lockedFilePath))
            {
                string message = $"The source file is currently locked: {lockedFilePath}";
                this._logger.Trace(MethodBase.GetCurrentMethod().Name, message);
                throw new IOException(message);
            }
            // A failure to create the destination folder is only logged, and the copy below still
            // runs.
            try
            {
                string directoryName = Paths.GetDirectoryName(destinationFileLocation);
                if (!FolderOp.Exists(directoryName))
                {
                    FolderOp.Create(directoryName);
                }
            }
            catch (Exception exception)
            {
                this._logger.Trace(MethodBase.GetCurrentMethod().Name, "Unable to create directory", exception);
            }
            // The copy runs before the rename, so if SafeCopy throws, the source keeps its plain
            // name and no lock is left behind.
            FileOp.SafeCopy(sourceFileLocation, destinationFileLocation, true);
            if (lockAfterTransfer)
            {
                FileOp.SafeMove(sourceFileLocation, lockedFilePath, true, true);
            }
        }

        public void CopySourceLockedFile(string sourceFileLocation, string destinationFileLocation)
        {
            string lockedFilePath = this.GetLockedFilePath(sourceFileLocation);
            bool sourceFileExists = FileOp.Exists(sourceFileLocation);
            bool lockedFileExists = FileOp.Exists(lockedFilePath);
            // Either name is enough. The method throws only when both the plain file and the
            // ".locked" file are absent, and first logs whether the folder itself is missing.
            if (!sourceFileExists && !lockedFileExists)
            {
                this._logger.Trace(MethodBase.GetCurrentMethod().Name, "The source file could not be found at " + sourceFileLocation);
                this._logger.Trace(MethodBase.GetCurrentMethod().Name, "The source locked file could not be found at: " + sourceFileLocation);
                if (!FolderOp.Exists(Paths.GetDirectoryName(sourceFileLocation)))
                {
                    this._logger.Trace(MethodBase.GetCurrentMethod().Name, "The source folder is currently unavailable: " + sourceFileLocation);
                }
                throw new FileNotFoundException("Could not find " + sourceFileLocation + " or " + lockedFilePath);
            }
            try
            {
                string directoryName = Paths.GetDirectoryName(destinationFileLocation);
                if (!FolderOp.Exists(directoryName))
                {
                    FolderOp.Create(directoryName);
                }
            }
            catch (Exception exception)
            {
                this._logger.Trace(MethodBase.GetCurrentMethod().Name, "Unable to create directory", exception);
            }
            // The plain original is preferred when both exist, so the ".locked" file is read only
            // when no plain file is present.
            if (sourceFileExists)
            {
                this._logger.Trace(MethodBase.GetCurrentMethod().Name, "Copying original file: " + sourceFileLocation);
                FileOp.SafeCopy(sourceFileLocation, destinationFileLocation, true);
            }
            else
            {
                this._logger.Trace(MethodBase.GetCurrentMethod().Name, "Copying locked file: " + lockedFilePath);
                FileOp.SafeCopy(lockedFilePath, destinationFileLocation, true);
            }
        }

        public void CopyAndUnlockDestinationFile(string sourceFileLocation, string destinationFileLocation, bool deleteSourceFile = false)
        {
            if (!FileOp.Exists(sourceFileLocation))
            {
                string message = $"The source file could not be found at {sourceFileLocation}";
                this._logger.Trace(MethodBase.GetCurrentMethod().Name, message);
                throw new FileNotFoundException(message);
            }
            string lockedFilePath = this.GetLockedFilePath(destinationFileLocation);
            // The destination must currently be renamed to ".locked", as a locking
            // CopyAndLockSourceFile leaves it. Without that rename, this throws before anything is
            // written.
            if (!FileOp.Exists(lockedFilePath))
            {
                string message = $"Could not find the locked file: {lockedFilePath}";
                this._logger.Trace(MethodBase.GetCurrentMethod().Name, message);
                throw new FileNotFoundException(message);
            }
            try
            {
                string directoryName = Paths.GetDirectoryName(destinationFileLocation);
                if (!FolderOp.Exists(directoryName))
                {
                    FolderOp.Create(directoryName);
                }
            }
            catch (Exception exception)
            {
                this._logger.Trace(MethodBase.GetCurrentMethod().Name, "Unable to create directory", exception);
            }
            // The new data is written under the plain destination name first, and the old
            // ".locked" file is moved away afterwards. For a destination "map.db", map.db receives
            // the new content and map.db.locked is moved to a backup name built from "map.db.bck"
            // and the destination's folder.
            FileOp.SafeCopy(sourceFileLocation, destinationFileLocation, true, true);
            string backupFilePath = GetBackupFilePath(destinationFileLocation);
            string destinationFileName = Paths.Combine(Paths.GetDirectoryName(destinationFileLocation), backupFilePath);
            FileOp.SafeMove(lockedFilePath, destinationFileName, true, true);
            // Deleting the source copy is best effort: a failure is logged and the method still
            // returns normally.
            if (deleteSourceFile)
            {
                try
                {
                    this._logger.Trace(MethodBase.GetCurrentMethod().Name, $"Deleting the source file: {sourceFileLocation}");
                    FileOp.SafeDelete(sourceFileLocation);
                }
                catch (Exception)
                {
                    this._logger.Trace(MethodBase.GetCurrentMethod().Name, $"Unable to delete the source file: {sourceFileLocation}");
                }
            }
        }

        public void UnlockFile(string fileLocation)
        {
            string lockedFilePath = this.GetLockedFilePath(fileLocation);
            if (!FileOp.Exists(lockedFilePath))
            {
                string message = $"No locked version of the file could be found at {lockedFilePath}";
                this._logger.Trace(MethodBase.GetCurrentMethod().Name, message);
                throw new FileNotFoundException(message);
            }
            // Restores the plain name by moving "<path>.locked" back to the path with no copy. The
            // check above makes this throw when there is nothing to restore.
            FileOp.SafeMove(lockedFilePath, fileLocation, true);
        }

        public bool DoesLockedFileExist(string filepath)
        {
            return FileOp.Exists(this.GetLockedFilePath(filepath));
        }

        /// <summary>
        /// Appends the suffix to the whole path, so "C:\data\map.db" becomes
        /// "C:\data\map.db.locked". DirectoryMappingsManager builds the same name with its own
        /// helper, so the two must change together.
        /// </summary>
        public string GetLockedFilePath(string filepath)
        {
            return $"{filepath}.locked";
        }

        private static string GetBackupFilePath(string filepath)
        {
            return $"{filepath}.bck";
        }
    }
}
