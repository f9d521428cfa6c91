namespace Lannoto.Common.Tracing.Observers
{
    using Lannoto.Common.Tracing.Factories;
    using Lannoto.Common.Tracing.Formatters;
    using Lannoto.Common.Tracing.Sources;
    using System;
    using System.IO;
    using System.Text;

    /// <summary>
    /// Observer of <see cref="TraceItem"/>s that renders 
    /// text-based trace lines to the given <see cref="TextWriter"/>.
    /// </summary>
    public class TextWriterObserver : IObserver<TraceItem>, IDisposable
    {
        /// <summary>
        /// Initializes an instance of the <see cref="TextWriterObserver"/> class using 
        /// the specified text writer and leave-open flag.
        /// </summary>
        /// <param name="writer">The text output writer to which to render the traces.</param>
        /// <param name="leaveOpen">In case the text output writer will be disposed of when this observer is disposed of.
        /// If set to true the responsibility for releasing it lies with the creator.
        /// If set to false the writer will be disposed of when this observer is disposed.</param>
        public TextWriterObserver(TextWriter writer, bool leaveOpen = false)
        {
            // The writer must be non-null before the first trace, because WriteLine locks on it.
            this.writer = writer;
            this.leaveOpen = leaveOpen;
        }

        /// <summary>
        /// Initializes an instance of the <see cref="TextWriterObserver"/> class using 
        /// the specified trace file path. The <see cref="StreamWriter"/> will be opened in auto-flush mode.
        /// </summary>
        /// <param name="traceFilePath">The text output file path to which to render the traces.</param>
        public TextWriterObserver(string traceFilePath)
            : this(

            // Create a text writer.
                new StreamWriter(

                // Using the specified file.
                    traceFilePath,

                // Appending in case the file exists.
                    true,

                // Encoding the trace using UTF8.
                    Encoding.UTF8)
                    {
                        // Flush the trace after every write.
                        AutoFlush = true
                    },

                // Close the writer when the observer is closed.
                    false)
        {
        }

        /// <summary>
        /// Concurrently writes a line of text to the output writer.
        /// </summary>
        private void WriteLine(string line)
        {
            // Locking on the writer stops concurrent OnNext calls from interleaving partial lines.
            // Once Dispose has set the writer to null, a further trace makes lock throw
            // ArgumentNullException.
            lock (writer)
            {
                writer.WriteLine(line);
                // This flush is in addition to AutoFlush. The file-path constructor already
                // auto-flushes, so the flag mostly matters for writers the caller supplies.
                if (FlushOnWrite) writer.Flush();
            }
        }

        /// <summary>
        /// Observer interface. Writes information from the given trace item.
        /// </summary>
        /// <param name="item">The trace item with the trace contents.</param>
        public void OnNext(TraceItem item)
        {
            // Formatting runs outside the lock, so only the write itself is serialized. The
            // formatted line has no trailing newline; WriteLine adds exactly one.
            string line = Formatter.Instance.FormatItem(item);
            WriteLine(line);
        }

        /// <summary>
        /// Observer interface. No operation.
        /// </summary>
        public void OnCompleted() { }

        /// <summary>
        /// Observer interface. Traces the given error.
        /// </summary>
        /// <param name="error">The error to trace.</param>
        public void OnError(Exception error)
        {
            // Source errors go to the meta-trace, not to this writer, and the observer remains
            // subscribed-capable.
            DefaultSources.MetaTrace.Error("TraceWriter error", error, caller: this);
        }

        /// <summary>
        /// <see cref="IDisposable"/> interface. Disposed of the text output writer if it was not provided by the creator.
        /// </summary>
        public void Dispose()
        {
            // If
            //  - we are responsible for disposing of (not leaving open) and
            //  - there's a writer (we may be disposed more than once) then
            if (!leaveOpen && writer != null)
            {
                // close the writer and
                writer.Dispose();

                // forget about it.
                writer = null;
            }

            // Release the reference to the formatter.
            this.Formatter.Dispose();
        }

        /// <summary>
        /// The output writer to which the trace lines are written.
        /// </summary>
        private TextWriter writer;

        /// <summary>
        /// The leave-open flag describing who's in charge of disposing of the writer.
        /// </summary>
        private readonly bool leaveOpen;

        /// <summary>
        /// Get or set a flag indicating if the writer will be flushed after every trace.
        /// </summary>
        public bool FlushOnWrite;

        /// <summary>
        /// Get or set a formatter to format the traces with for writing the line to the <see cref="writer"/> .
        /// </summary>
        public ILease<ITraceTextFormatter> Formatter = FactoryManager.Instance.TraceTextFormatterFactory.Create();
    }
}
