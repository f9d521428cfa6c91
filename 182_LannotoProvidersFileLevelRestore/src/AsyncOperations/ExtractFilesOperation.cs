/*
 * Copies a list of files out of the file-level-restore file system into one local folder on a
 * background thread, streaming each file through a 2 MiB buffer. Each destination path is added to
 * Results only after its file is fully written. An abort between chunks stops the whole run.
 * Status fields are touched only under StatusLock, and IsComplete is set in finally however the
 * run ends.
 */
using System;
using System.IO;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Logging;
using System.Reflection;

namespace Lannoto.Providers.FileLevelRestore.AsyncOperations
{
    class ExtractFilesOperation : Operation
    {
        private readonly string[] filenames;
        private readonly string destination;

        public ExtractFilesOperation(ILogProvider logger, FileLevelRestoreFileSystem fileSystem, string[] filenames, string destination)
            : base(logger, fileSystem)
        {
            this.filenames = filenames;
            this.destination = destination;
        }

        public override void Run()
        {
            Action action = () =>
            {
                bool complete = false;
                bool skipped = false;
                try
                {
                    byte[] buffer = new byte[2 * 1024 * 1024];
                    foreach (string filename in filenames)
                    {
                        lock (this.StatusLock)
                        {
                            if (Aborted)
                            {
                                skipped = true;
                                break;
                            }
                        }
                        // Null or empty names are skipped without an error and add nothing to
                        // Results.
                        if (string.IsNullOrEmpty(filename))
                        {
                            continue;
                        }
                        // Only the file name is kept, so "a\x.txt" and "b\x.txt" both go to
                        // destination\x.txt. Because FileMode.Create truncates, the later file
                        // replaces the earlier one and the same path appears twice in Results.
                        string destinationFilename = global::System.IO.Path.Combine(this.destination, global::System.IO.Path.GetFileName(filename));
                        Stream sourceFile = FileSystem.OpenFile(filename);
                        // A null stream from OpenFile skips the file with no error and no Results
                        // entry.
                        if (sourceFile != null)
                        {
                            try
                            {
                                using (sourceFile)
                                {
                                    using (FileStream destinationFile = global::System.IO.File.Open(destinationFilename, FileMode.Create))
                                    {
                                        int amount;
                                        while ((amount = sourceFile.Read(buffer, 0, buffer.Length)) > 0)
                                        {
                                            destinationFile.Write(buffer, 0, amount);
                                            // Abort is checked after each written chunk. The break
                                            // leaves only the read loop, so skipped is checked
                                            // again below to leave the file loop as well, without
                                            // adding the partial file to Results.
                                            lock (this.StatusLock)
                                            {
                                                if (Aborted)
                                                {
                                                    skipped = true;
                                                    break;
                                                }
                                            }
                                        }
                                        if (skipped)
                                        {
                                            break;
                                        }
                                        lock (this.StatusLock)
                                        {
                                            Results.AddLast(destinationFilename);
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // Wrapping the failure with the file name after the "|^|"
                                // separator lets the outer catch record which file failed. Because
                                // complete stays false, the finally block then replaces that
                                // message with the "002" error.
                                throw new Exception("ALTERR_FLREXTRACTFILESOPERATION_001|^|" + filename, e);
                            }
                        }
                    }
                    complete = true;
                }
                catch (Exception e)
                {
                    this.ErrorMessage = new ErrorMessage();
                    this.ErrorMessage.BuildFromException(DateTime.Now, e,"");
                    this.Log("ExtractFilesOperation: WorkerThread Run Method ERROR: " + e.Message, MethodBase.GetCurrentMethod().Name, e);
                }
                finally
                {
                    lock (this.StatusLock)
                    {
                        if (!complete && !skipped)
                        {
                            this.ErrorMessage = new ErrorMessage();
                            this.ErrorMessage.BuildFromException(DateTime.Now, new Exception("ALTERR_FLREXTRACTFILESOPERATION_002"),"");
                        }
                        IsComplete = true;
                    }
                }
            };
            action.BeginInvoke(action.EndInvoke, null);
        }
    }
}
