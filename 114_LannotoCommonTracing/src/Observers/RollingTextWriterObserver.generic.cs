/*
 * Appends formatted trace items as lines to a file and switches to a new file whenever a roll
 * callback says so. OnNext formats the item, and WriteLine, under a lock on the observer, asks the
 * roll callback, opens a file if needed, writes, and adds to the size count. Opening a file first
 * closes the old one through DisposeWriter, which restores the creation time and passes the old
 * and new paths to the optional close action. One RollArgs instance carries State, CreationTime
 * and Size through every callback.
 */
using System;
using System.IO;
using System.Text;

using Lannoto.Common.Tracing.Sources;

namespace Lannoto.Common.Tracing.Observers
{
    public class RollingTextWriterObserver<TState> : IObserver<TraceItem>, IDisposable
    {
        readonly Func<RollArgs, string> _filenameCallback;
        readonly Func<RollArgs, bool> _rollCallback;
        readonly Action<RollArgs, string, string> _closeAction;
        /// <summary>
        /// Reused for every callback, so State set by one roll check is seen by the next.
        /// </summary>
        readonly RollArgs _rollArgs;

        string _filePath;
        TextWriter _writer;

        Lannoto.Common.Tracing.Factories.ILease<Formatters.ITraceTextFormatter> Formatter = Factories.FactoryManager.Instance.TraceTextFormatterFactory.Create();

        public RollingTextWriterObserver(
            Func<RollArgs, bool> rollCallback, Func<RollArgs, string> filenameCallback, Action<RollArgs, string, string> closeAction, TState state = default)
        {
            // The roll and file-name callbacks are required; the close action may be null.
            _rollCallback = rollCallback ?? throw new ArgumentNullException(nameof(rollCallback));
            _filenameCallback = filenameCallback ?? throw new ArgumentNullException(nameof(filenameCallback));
            _closeAction = closeAction;

            _rollArgs = new RollArgs
            {
                State = state
            };
        }

        public RollingTextWriterObserver(
            Func<RollArgs, bool> rollCallback, Func<RollArgs, string> filenameCallback, TState state = default)
            : this(rollCallback, filenameCallback, null, state)
        {
        }

        private void WriteLine(string line)
        {
            lock (this)
            {
                // Asked before every line, including the first, when no file is open yet.
                bool needRoll = _rollCallback(_rollArgs);
                EnsureStreamWriterIsInitialized(needRoll);
                _writer.WriteLine(line);
                // Adds the line's characters plus two for the line break, so Size tracks roughly
                // what was written for size-based roll checks.
                _rollArgs.Size += line.Length + 2;
            }
        }

        private void EnsureStreamWriterIsInitialized(bool needRoll)
        {
            // A file is opened on the first write and after each roll or failed close.
            if (needRoll || _writer == null)
            {
                string filename = _filenameCallback(_rollArgs);
                if (string.IsNullOrWhiteSpace(filename)) { throw new InvalidOperationException("Filename is empty"); }

                // The old file is closed before the new one is opened. If the close throws, the
                // writer is still cleared and the exception reaches OnNext.
                DisposeWriter(suppressErrors: false, newFilePath: filename);

                // Appends, so a roll that returns the same name keeps writing to the existing
                // file.
                _writer = new StreamWriter(filename, append: true, encoding: Encoding.UTF8) { AutoFlush = true };
                _filePath = filename;

                var fileInfo = new FileInfo(filename);
                // Size starts from the file's current length, not from zero, when an existing file
                // is reopened.
                _rollArgs.Size = fileInfo.Length;
                _rollArgs.CreationTime = DateTimeOffset.Now;
            }
        }

        public void OnNext(TraceItem item)
        {
            try
            {
                var text = Formatter.Instance.FormatItem(item);
                WriteLine(text);
            }
            catch (Exception ex)
            {
                // A failure while writing a meta trace item is not reported to the meta trace
                // again, which avoids a second item from the same failure.
                if (!ReferenceEquals(item.Source, Sources.DefaultSources.MetaTrace))
                {
                    Sources.DefaultSources.MetaTrace.Error($"OnNext failed. Filename: {_filePath}", ex, this);
                }
                // The exception still reaches the caller after it is reported.
                throw;
            }
        }

        public void OnCompleted()
        {
        }

        public void OnError(Exception error)
        {
            Sources.DefaultSources.MetaTrace.Error($"OnError called. Filename: {_filePath}", error, this);
        }

        private void DisposeWriter(bool suppressErrors, string newFilePath)
        {
            if (_writer != null)
            {
                try
                {
                    _writer.Dispose();

                    // Persist last creation time
                    if (_rollArgs.CreationTime != DateTimeOffset.MinValue)
                    {
                        try
                        {
                            var fi = new FileInfo(_filePath);
                            // Writes the in-memory open time onto the file. A failure here is
                            // ignored so that the close action still runs.
                            fi.CreationTimeUtc = _rollArgs.CreationTime.UtcDateTime;
                        }
                        catch { }
                    }

                    // Runs only after the file is closed, so the action can move or rename it.
                    _closeAction?.Invoke(_rollArgs, _filePath, newFilePath);
                }
                catch (Exception ex)
                {
                    // Only Dispose suppresses errors, turning them into a warning.
                    if (suppressErrors)
                    {
                        Tracer.Warn("Failed to close writer", ex, this);
                    }
                    else
                    {
                        throw;
                    }
                }
                finally
                {
                    // Cleared even on failure, so the next line opens a new file.
                    _writer = null;
                }
            }
        }

        /// <summary>
        /// Closes the open file when it is due to roll (or when forced), so the next line opens a
        /// new one; without an open file there is nothing to roll.
        /// </summary>
        public void RollIfRequired(bool force)
        {
            lock (this)
            {
                if (_writer == null || !(force || _rollCallback(_rollArgs))) { return; }
                // Asks for the next file name only to tell the close action. The new file is
                // opened on the next line, and the name callback is asked again then.
                DisposeWriter(suppressErrors: false, newFilePath: _filenameCallback(_rollArgs));
            }
        }

        public void Dispose()
        {
            // A null next path tells the close action that no file follows.
            DisposeWriter(suppressErrors: true, newFilePath: null);
            this.Formatter.Dispose();
        }

        public class RollArgs
        {
            /// <summary>
            /// Set only by the caller or by roll checks; the observer itself never changes it.
            /// </summary>
            public TState State;
            public DateTimeOffset CreationTime { get; internal set; }
            public long Size { get; internal set; }
        }
    }

    /// <summary>
    /// Non-generic variant whose State is an object, starting as null.
    /// </summary>
    public class RollingTextWriterObserver : RollingTextWriterObserver<object>
    {
        public RollingTextWriterObserver(Func<RollArgs, bool> rollCallback, Func<RollArgs, string> filenameCallback)
            : base(rollCallback, filenameCallback, null, null)
        {
        }

        public RollingTextWriterObserver(Func<RollArgs, bool> rollCallback, Func<RollArgs, string> filenameCallback, Action<RollArgs, string, string> closeAction)
            : base(rollCallback, filenameCallback, closeAction, null)
        {
        }

        /// <summary>
        /// For a file name that does not depend on the roll arguments.
        /// </summary>
        public RollingTextWriterObserver(Func<RollArgs, bool> rollCallback, Func<string> filenameCallback)
            : base(rollCallback, _ => filenameCallback(), null, null)
        {
        }

        /// <summary>
        /// closeAction gets the closed file's path and the next one's (null on Dispose).
        /// </summary>
        public RollingTextWriterObserver(Func<RollArgs, bool> rollCallback, Func<string> filenameCallback, Action<string, string> closeAction)
            : base(rollCallback, _ => filenameCallback(), closeAction == null ? null : (Action<RollArgs, string, string>)((_, closed, next) => closeAction(closed, next)), null)
        {
        }

        /// <summary>
        /// Moves a closed log into the archive folder under its name plus a time stamp. Nothing is
        /// moved when no file follows (the observer is being disposed, not rolled).
        /// </summary>
        public static void MoveFileToDirectory(string currentFilePath, string newFilePath, string directory)
        {
            // On Dispose the path is null, so the final log stays in place.
            if (newFilePath == null || !File.Exists(currentFilePath)) { return; }
            Directory.CreateDirectory(directory);
            // Example: "app.log" becomes "app_" plus a "yyyy-MM-dd HH-mm-ss" stamp plus ".log",
            // using local time.
            string archivedName = Path.GetFileNameWithoutExtension(currentFilePath) + "_" + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + Path.GetExtension(currentFilePath);
            // File.Move throws if a file of that name already exists in the directory, for example
            // after two rolls in the same second.
            File.Move(currentFilePath, Path.Combine(directory, archivedName));
        }
    }
}
