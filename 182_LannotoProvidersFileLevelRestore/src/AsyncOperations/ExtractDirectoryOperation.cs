/*
 * Copies a directory tree from the restore file system into a local destination folder on a
 * background delegate and reports progress in bytes. Run first walks the tree to total the file
 * lengths and sets that total as MaxProgress. It then walks the tree again, copying each file
 * through one shared 2 MB buffer. Every step checks Aborted under StatusLock, and the same lock
 * guards progress, Results, ErrorMessage and IsComplete. An abort ends the run without an error,
 * while an exception or an unfinished copy leaves an ErrorMessage before IsComplete is set.
 */
using System;
using System.IO;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Logging;
using System.Reflection;
using Lannoto.Common.Tracing;

namespace Lannoto.Providers.FileLevelRestore.AsyncOperations
{
    class ExtractDirectoryOperation : Operation
    {
        private readonly string directory;
        private readonly string destination;

        /// <summary>
        /// Sum of the file lengths found by CalculateDirectorySize; its catch sets this to -1.
        /// </summary>
        private long totalSize;
        /// <summary>
        /// Index where the source directory's own name starts, so each path's substring from here
        /// keeps that name. For example, "C:\a\b" gives 6 - 1 = 5, and "C:\a\b\c" maps to
        /// destination\b\c.
        /// </summary>
        private int cutoffPoint;
        private int amount;
        private readonly byte[] buffer;

        public ExtractDirectoryOperation(ILogProvider logger, FileLevelRestoreFileSystem fileSystem, string directory, string destination)
            : base(logger, fileSystem)
        {
            this.directory = directory;
            this.destination = destination;

            // One 2 MB buffer reused for every file, since files are copied one after another.
            buffer = new byte[2 * 1024 * 1024];
        }

        public override void Run()
        {
            Action action = () =>
            {
                bool complete = false;
                bool skipped = false;
                try
                {
                    // Set before both walks, because ExtractDirectory maps every path through it.
                    this.cutoffPoint = directory.Length - Path.GetFileName(directory).Length;

                    CalculateDirectorySize(directory);

                    lock (this.StatusLock)
                    {
                        if (Aborted)
                        {
                            skipped = true;
                            return;
                        }
                        // A total of -1 returns with complete and skipped both false, so the
                        // finally block records the generic error.
                        if (totalSize == -1)
                        {
                            return;
                        }
                        MaxProgress = totalSize;
                        CurrentProgress = 0;
                    }
                    ExtractDirectory(directory);

                    lock (this.StatusLock)
                    {
                        if (Aborted)
                        {
                            skipped = true;
                            return;
                        }
                    }
                    complete = true;

                    
                }
                catch (Exception e)
                {
                    this.ErrorMessage = new ErrorMessage();
                    this.ErrorMessage.BuildFromException(DateTime.Now, e,"");
                    this.Log("ExtractDirectorytOperation: WorkerThread Run Method ERROR: " + e.Message, MethodBase.GetCurrentMethod().Name, e);
                }
                finally
                {
                    lock (this.StatusLock)
                    {
                        // This also runs after the catch above, so an ErrorMessage built from an
                        // exception is replaced by this generic one.
                        if (!complete && !skipped)
                        {
                            this.ErrorMessage = new ErrorMessage();
                            this.ErrorMessage.BuildFromException(DateTime.Now, new Exception("ALTERR_FLREXTRACTFIRECTORYOPERATION_002"),"");
                        }
                        // Set in every path, including aborts and failures, after ErrorMessage has
                        // been settled under the same lock.
                        IsComplete = true;
                    }
                }

            };
            // Runs the lambda asynchronously through delegate BeginInvoke, with EndInvoke as the
            // callback that completes the call. Run itself returns at once.
            action.BeginInvoke(action.EndInvoke, null);
        }

        /// <summary>
        /// Recurses into subfolders before adding this folder's file lengths. An abort returns only
        /// from the current level, and each caller stops at its own next check.
        /// </summary>
        private void CalculateDirectorySize(string path)
        {
            //Add on the file size when transferring a directory.
            try
            {
                foreach (string folder in FileSystem.ListDirectories(path))
                {
                    lock (this.StatusLock)
                    {
                        if (Aborted)
                        {
                            return;
                        }
                    }
                    CalculateDirectorySize(folder);
                }
                foreach (string file in FileSystem.ListFiles(path))
                {
                    lock (this.StatusLock)
                    {
                        if (Aborted)
                        {
                            return;
                        }
                    }
                    totalSize += FileSystem.FileLength(file);
                }
            }
            catch (Exception)
            {
                this.totalSize = -1;
            }
        }

        private void ExtractDirectory(string path)
        {
            // Mirrors path under destination and creates the folder even when it holds no files.
            string destinationPath = global::System.IO.Path.Combine(this.destination, path.Substring(this.cutoffPoint));
            if (!global::System.IO.Directory.Exists(destinationPath))
            {
                global::System.IO.Directory.CreateDirectory(destinationPath);
            }
            foreach (string folder in FileSystem.ListDirectories(path))
            {
                lock (this.StatusLock)
                {
                    if (Aborted)
                    {
                        return;
                    }
                }
                ExtractDirectory(folder);
            }
            foreach (string file in FileSystem.ListFiles(path))
            {
                lock (this.StatusLock)
                {
                    if (Aborted)
                    {
                        // Skips the remaining files in this folder, and Run then sees Aborted and
                        // marks the run as skipped.
                        break;
                    }
                }
                string filename = global::System.IO.Path.GetFileName(file);
                Stream sourceFile = FileSystem.OpenFile(file);
                if (sourceFile == null)
                {
                    this.Log("Failed to open file: " + file, MethodBase.GetCurrentMethod().Name, null);
                    // Ends the whole extraction, and Run's catch handles this exception.
                    throw new Exception("ALTERR_FLREXTRACTDIRECTORYOPERATION_001|^|" + file);
                }
                using (sourceFile)
                {
                    if (filename == null)
                    {
                        continue;
                    }
                    using (FileStream destinationFile = global::System.IO.File.Open(global::System.IO.Path.Combine(destinationPath, filename), FileMode.Create))
                    {
                        // Copies until Read returns 0. An abort mid-file returns with the
                        // destination file partly written, and that file is not added to Results.
                        while ((amount = sourceFile.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            lock (this.StatusLock)
                            {
                                if (Aborted)
                                {
                                    return;
                                }
                            }
                            destinationFile.Write(buffer, 0, amount);
                            lock (this.StatusLock)
                            {
                                // Advances once per chunk, so a 5 MB file moves progress by 2, 2
                                // and 1 MB.
                                CurrentProgress += amount;
                            }
                        }
                    }
                    lock (this.StatusLock)
                    {
                        // Records the source path only after its copy has finished.
                        Results.AddLast(file);
                    }
                }
            }
        }
    }
}
