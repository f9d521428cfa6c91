using System;

namespace Lannoto.Common.Tracing.Observers
{
    /// <summary>
    /// Process-wide observers that any source can subscribe, built once on first use.
    /// </summary>
    public static class DefaultObservers
    {
        private static Lazy<ConsoleWriterObserver> lazyConsole = new Lazy<ConsoleWriterObserver>(() => new ConsoleWriterObserver());

        /// <summary>
        /// Shared by every subscriber, so all console output goes through one writer.
        /// </summary>
        public static ConsoleWriterObserver Console => lazyConsole.Value;
    }
}
