namespace Lannoto.Providers.FileLevelRestore.AsyncOperations
{
    using System;
    using System.Reflection;
    using Lannoto.Contracts.Data.Messages;
    using Lannoto.Contracts.Interfaces.Logging;

    /// <summary>
    /// Lists files in the specified filesystem.
    /// </summary>
    internal class ListFilesOperation : Operation
    {
        /// <summary>
        /// Path to files.
        /// </summary>
        private readonly string path;

        /// <summary>
        /// Initializes a new instance of the ListFilesOperation class.
        /// </summary>
        /// <param name="logger">Logger to trace back any error.</param>
        /// <param name="fileSystem">Source filesystem.</param>
        /// <param name="path">Path to files.</param>
        public ListFilesOperation(ILogProvider logger, FileLevelRestoreFileSystem fileSystem, string path) : base(logger, fileSystem)
        {
            this.path = path;
        }

        /// <summary>
        /// This is where the work is being done
        /// </summary>
        public override void Run()
        {
            Action action = () =>
            {
                try
                {
                    // Listing runs outside the lock; only adding results and marking completion
                    // are guarded.
                    string[] files = this.FileSystem.ListFiles(this.path);

                    lock (this.StatusLock)
                    {
                        foreach (string file in files)
                        {
                            this.Results.AddLast(file);
                        }

                        // A listing has no measurable steps, so progress jumps straight from -1/-1
                        // to 1/1.
                        this.CurrentProgress = 1;
                        this.MaxProgress = 1;
                        // Set after the results are added, in the same lock, so a poller that sees
                        // completion also sees every entry.
                        this.IsComplete = true;
                    }
                }
                catch (Exception ex)
                {
                    this.Logger.Trace(MethodBase.GetCurrentMethod().Name, "An exception occured while asyncronously listing the files in: " + this.path, ex);
                    // On failure the flags are set under the lock; Results stay empty and
                    // ErrorMessage carries the exception.
                    lock (this.StatusLock)
                    {
                        this.ErrorMessage = new ErrorMessage();
                        this.ErrorMessage.BuildFromException(DateTime.Now, ex);
                        this.IsComplete = true;
                    }
                }
            };

            action.BeginInvoke(action.EndInvoke, null);
        }
    }
}
