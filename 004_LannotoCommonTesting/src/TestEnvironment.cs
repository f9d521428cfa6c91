/*
 * Gives each test class its own folders under a shared root and file-backed tracing, and releases
 * the tracing resources on disposal. Paths are built lazily: the base folder mirrors the test
 * class's full name, and App and Logs sit beneath it unless overridden before first read.
 * ClearFolder deletes and recreates a folder within a ten-second polling budget.
 * SetupDefaultTracing opens append-mode log files through RobustlyCreateWriter, subscribes them to
 * trace sources and pushes what it creates onto a stack that Dispose pops in reverse order.
 */
namespace Lannoto.Common.Testing
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Threading;
    using Lannoto.Common.Testing.Properties;
    using Lannoto.Common.Tracing;
    using Lannoto.Common.Tracing.Contexts;
    using Lannoto.Common.Tracing.Observers;
    using Lannoto.Common.Tracing.Sources;

    public class TestEnvironment : IDisposable
    {
        private readonly Type testClass;
        /// <summary>
        /// Static, so every instance shares the one cached Settings.Default once CommonSettings has
        /// first loaded it.
        /// </summary>
        private static Settings settings;

        private string baseFolder;
        private string appFolder;
        private string logFolder;

        /// <summary>
        /// Null until AlsoDispose first pushes onto it; Dispose sets it back to null, so a later
        /// setup starts a fresh stack.
        /// </summary>
        private Stack<IDisposable> disposables;

        public TestEnvironment(Type testClass)
        {
            this.testClass = testClass;
        }

        internal static Settings CommonSettings
        {
            get
            {
                if (settings == null)
                {
                    settings = Settings.Default;
                }

                return settings;
            }
        }

        public static string GetTestFolder(string relativePath)
        {
            return Path.Combine(CommonSettings.TestRootFolder, relativePath);
        }

        public static string GetTestFolder(Type testClass)
        {
            // For a class Foo.Tests.BarTests and root R, this yields R/Foo/Tests/BarTests, so
            // classes with the same short name in different namespaces do not share a folder.
            string fullName = testClass.FullName.Replace('.', Path.DirectorySeparatorChar);
            return Path.Combine(CommonSettings.TestRootFolder, fullName);
        }

        public string BaseFolder
        {
            get
            {
                // A value assigned through the setter wins; assigning null makes the next read
                // derive the path again.
                if (baseFolder == null)
                {
                    baseFolder = GetTestFolder(testClass);
                }

                return baseFolder;
            }
            set
            {
                baseFolder = value;
            }
        }

        public string AppFolder
        {
            get
            {
                if (appFolder == null)
                {
                    // Derived from BaseFolder only on its first read, so a BaseFolder changed
                    // later does not move an already computed AppFolder; LogFolder behaves the
                    // same.
                    appFolder = Path.Combine(BaseFolder, "App");
                }

                return appFolder;
            }
            set
            {
                appFolder = value;
            }
        }

        public string LogFolder
        {
            get
            {
                if (logFolder == null)
                {
                    logFolder = Path.Combine(BaseFolder, "Logs");
                }

                return logFolder;
            }
            set
            {
                logFolder = value;
            }
        }

        public static void ClearFolder(string folder)
        {
            DateTimeOffset startTime = DateTimeOffset.Now;
            // One deadline covers both the delete wait and the create wait, so creation only gets
            // whatever time deletion left over.
            DateTimeOffset deadline = startTime + TimeSpan.FromSeconds(10);

            // Delete folder, ignoring a missing folder
            //   Use delete's built-in support for recursively deleting contents.
            try 
            {
                // Only a missing folder is ignored; any other exception from the recursive delete
                // reaches the caller.
                Directory.Delete(folder, true);
            }
            catch (DirectoryNotFoundException)
            { }

            // Wait for completion of the deletion, delay if necessary.
            bool delayed = false;
            // Polls every 100 ms, because the folder can still be visible for a while after Delete
            // returns.
            while (DateTimeOffset.Now < deadline && Directory.Exists(folder))
            {
                delayed = true;
                Thread.Sleep(100);
            }

            // Check for errors
            if (Directory.Exists(folder))
            {
                throw new InvalidOperationException("Failed to delete folder: " + folder);
            }

            // Create folder
            Directory.CreateDirectory(folder);

            // Wait for completion of the creation, delay if necessary.
            while (DateTimeOffset.Now < deadline && !Directory.Exists(folder))
            {
                delayed = true;
                Thread.Sleep(100);
            }

            // Check for errors
            if (!Directory.Exists(folder))
            {
                throw new InvalidOperationException("Failed to create folder: " + folder);
            }

            // Performance Info
            if (delayed)
            {
                TimeSpan duration = DateTimeOffset.Now - startTime;
                // Logged only when at least one wait loop actually slept.
                Tracer.Warn(string.Format("Clearing and creating folder took {0}", duration), "TestEnvironment", "ClearFolder");
            }
        }

        public void ClearAppFolder()
        {
            ClearFolder(AppFolder);
        }

        public string GetTestTraceFilePath(string fileName = null)
        {
            if (fileName == null)
            {
                // With no name given, the log for class BarTests is BarTests.log inside LogFolder;
                // GetFullPath makes the result absolute.
                fileName = testClass.Name + ".log";
            }

            return Path.GetFullPath(Path.Combine(LogFolder, fileName));
        }

        public StreamWriter RobustlyCreateWriter(string path)
        {
            StreamWriter writer = null;

            // Retries with no attempt limit: access denied waits 500 ms before the next try, while
            // a missing directory is created and the open is retried at once. Other exceptions
            // reach the caller. The writer appends to any existing file.
            do
            {
                try
                {
                    Tracer.Info("Creating: " + path, this, "RobustlyCreateWriter");

                    writer = new StreamWriter(path, true, Encoding.UTF8);
                }
                catch (UnauthorizedAccessException ex)
                {
                    Tracer.Warn("Error creating trace file", ex, null);

                    Thread.Sleep(500);
                }
                catch (DirectoryNotFoundException ex)
                {
                    Tracer.Debug("Directory not found: " + ex.Message, this, "RobustlyCreateWriter");

                    // Create the relevant directory and try again.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                }
            }
            while (writer == null);

            return writer;
        }

        private void AlsoDispose(IDisposable disposable)
        {
            if (disposables == null)
            {
                disposables = new Stack<IDisposable>();
            }

            disposables.Push(disposable);
        }

        public void SetupDefaultTracing()
        {
            // Log all trace messages from the main trace message loggers to a file.
            string fileName = this.GetTestTraceFilePath(testClass.Name + "_Main.log");
            // FlushOnWrite pushes each trace item to disk as it is written, so the log is complete
            // even if the test process stops abruptly.
            var mainSourceTextWriter = new TextWriterObserver(this.RobustlyCreateWriter(fileName), false)
            {
                FlushOnWrite = true
            };

            this.AlsoDispose(mainSourceTextWriter);

            // Log all trace messages from the default main and meta trace sources to the main text writer.
            this.AlsoDispose(DefaultSources.Main.TraceItems.Subscribe(mainSourceTextWriter));
            // The smallest value the underlying int can hold is used as the threshold, so that no
            // defined level falls below it.
            DefaultSources.Main.Threshold = unchecked((TraceLevel)int.MinValue);

            this.AlsoDispose(DefaultSources.MetaTrace.TraceItems.Subscribe(mainSourceTextWriter));
            DefaultSources.MetaTrace.Threshold = unchecked((TraceLevel)int.MinValue);

            // Create trace file
            string path = this.GetTestTraceFilePath();
            // A second file named after the class alone, kept apart from the _Main.log file.
            var observer = new TextWriterObserver(this.RobustlyCreateWriter(path), false) { FlushOnWrite = true };

            this.AlsoDispose(observer);

            // Create logging trace source
            var traceSource = new TraceSource("Test", true);
            this.AlsoDispose(traceSource);

            // Create tracing source
            var tracer = new ScopedTraceSource(traceSource);
            this.AlsoDispose(tracer);

            // Log source trace messages to the appropriate file.
            IDisposable logged = traceSource.TraceItems.Subscribe(observer);
            // This subscription is registered with the trace source's own AlsoDispose rather than
            // this environment's stack.
            traceSource.AlsoDispose(logged);
        }

        public void Dispose()
        {
            if (disposables != null)
            {
                while (disposables.Count > 0)
                {
                    // Last in, first out: the tracer goes before its trace source, and both
                    // subscriptions to the main writer are removed before that writer is disposed.
                    // Null entries are skipped.
                    disposables.Pop()?.Dispose();
                }

                disposables = null;
            }
        }
    }
}
