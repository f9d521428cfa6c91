/*
 * Supplies three shared trace sources, each created and registered on first access, with
 * thresholds Info, Warn and Off. Lazy<T> in its default mode runs each factory once, even under
 * concurrent access.
 */
using System;

namespace Lannoto.Common.Tracing.Sources {
    public static class DefaultSources {
        public const string MainKey = "[* Main *]";
        public const string MetaTraceKey = "[* MetaTrace *]";
        public const string SilentKey = "[* Silent *]";

        private static Lazy<ITraceSource> lazyMain = new Lazy<ITraceSource>(() => new TraceSource(MainKey) { Threshold = TraceLevel.Info });
        /// <summary>
        /// TraceSource reports exceptions thrown by its subscribers to this source.
        /// </summary>
        internal static Lazy<ITraceSource> lazyMetaTrace = new Lazy<ITraceSource>(() => new TraceSource(MetaTraceKey) { Threshold = TraceLevel.Warn });
        internal static Lazy<ITraceSource> lazySilent = new Lazy<ITraceSource>(() => new TraceSource(SilentKey) { Threshold = TraceLevel.Off });

        public static ITraceSource Main => lazyMain.Value;
        public static ITraceSource MetaTrace => lazyMetaTrace.Value;
        public static ITraceSource Silent => lazySilent.Value;
    }
}
