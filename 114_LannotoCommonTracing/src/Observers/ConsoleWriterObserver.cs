/*
 * Writes each trace item to standard output as one formatted line, coloured by its level. OnNext
 * formats the item with a leased formatter and looks up its level in the colour map chosen at
 * construction. It then calls the plain or the coloured WriteLine, and both lock on the captured
 * writer.
 */
using System;
using System.Collections.Generic;

using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Tracing.Factories;

namespace Lannoto.Common.Tracing.Observers
{
    public class ConsoleWriterObserver : IObserver<TraceItem>, IDisposable
    {
        /// <summary>
        /// Leased from the shared factory when the observer is created; Dispose releases it.
        /// </summary>
        ILease<Formatters.ITraceTextFormatter> Formatter = FactoryManager.Instance.TraceTextFormatterFactory.Create();

        readonly System.IO.TextWriter writer;
        /// <summary>
        /// When true, each line is flushed while the lock is still held.
        /// </summary>
        public bool FlushOnWrite;

        /// <summary>
        /// A map passed to the constructor replaces this one whole, so any level missing from it is
        /// written without colour.
        /// </summary>
        public static readonly IDictionary<TraceLevel, LevelColors> DefaultConsoleColorScheme = new Dictionary<TraceLevel, LevelColors>
        {
            { TraceLevel.Fatal, new LevelColors { ForegroundColor = ConsoleColor.Red } },
            { TraceLevel.Error, new LevelColors { ForegroundColor = ConsoleColor.DarkMagenta } },
            { TraceLevel.Warn, new LevelColors { ForegroundColor = ConsoleColor.Yellow } },
            { TraceLevel.Info, new LevelColors { ForegroundColor = ConsoleColor.Cyan } },
            { TraceLevel.Debug, new LevelColors { ForegroundColor = ConsoleColor.DarkGreen } },
            { TraceLevel.Trace, new LevelColors { ForegroundColor = ConsoleColor.Gray } },
            { TraceLevel.Verbose, new LevelColors { ForegroundColor = ConsoleColor.DarkCyan } }
        };

        readonly IDictionary<TraceLevel, LevelColors> traceColorPair;

        public ConsoleWriterObserver(IDictionary<TraceLevel, LevelColors> traceColorPair = null)
        {
            // Console.Out is captured once, and the locks below are on that object.
            this.writer = Console.Out;
            this.traceColorPair = traceColorPair ?? DefaultConsoleColorScheme;
        }

        private void WriteLine(string line)
        {
            // Keeps lines from concurrent OnNext calls from interleaving.
            lock (writer)
            {
                writer.WriteLine(line);
                if (FlushOnWrite) { writer.Flush(); }
            }
        }

        private void WriteLine(string line, LevelColors levelColor)
        {
            lock (writer)
            {
                // Both colours are set for every coloured line. An entry that never sets
                // BackgroundColor gives Black, the enum's zero value, not the console's current
                // background.
                Console.ForegroundColor = levelColor.ForegroundColor;
                Console.BackgroundColor = levelColor.BackgroundColor;
                writer.WriteLine(line);
                // Reset right after the line so that later console output is not tinted.
                Console.ResetColor();
                if (FlushOnWrite) { writer.Flush(); }
            }
        }

        public void OnNext(TraceItem item)
        {
            var text = Formatter.Instance.FormatItem(item);

            if (traceColorPair.TryGetValue(item.Level, out var color))
            {
                WriteLine(text, color);
            }
            else
            {
                WriteLine(text);
            }
        }

        public void OnCompleted()
        {
        }

        public void OnError(Exception error)
        {
            // Sequence errors are reported to the meta trace source, not thrown.
            DefaultSources.MetaTrace.Error("TraceWriter error", error, this);
        }

        public void Dispose()
        {
            this.Formatter.Dispose();
        }
    }

    public class LevelColors
    {
        public ConsoleColor ForegroundColor { get; set; } = ConsoleColor.White;

        public ConsoleColor BackgroundColor { get; set; }
    }
}
